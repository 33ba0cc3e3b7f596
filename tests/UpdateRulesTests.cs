/*
 * Calls two private static methods of DesktopUpdater by reflection: the manifest check and the
 * size-limited asset read. ReadAsset gets an HttpClient whose handler answers every request with
 * prepared content, so no request leaves the process.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

public class UpdateRulesTests
{
    private static readonly Type Updater = RunningGame.Game.GetType("DesktopUpdater");

    [Fact]
    public void ManifestIsRefusedUnlessEveryFieldIsWellFormedAndSigned()
    {
        var hash = new string('0', 64);
        var signature = Convert.ToBase64String(new byte[384]);
        // Each refused case breaks one field: a missing signature, a version with a plus sign, an
        // upper-case hash and a signature that is not base64. The last case is well-formed
        // throughout, so only signature verification can refuse it.
        Assert.False(Verify("6", hash));
        Assert.False(Verify("+6", hash, signature));
        Assert.False(Verify("6", hash.ToUpperInvariant().Replace('0', 'A'), signature));
        Assert.False(Verify("6", hash, "not base64"));
        Assert.False(Verify("6", hash, signature));
    }

    [Fact]
    public async Task AssetIsRefusedPastItsDeclaredOrCountedLimit()
    {
        // A body exactly at the limit is accepted. A declared Content-Length of 11 is refused, and
        // so is an 11-byte body with no declared length, which must be counted while it is read.
        Assert.Equal(new byte[10], await Read(new ByteArrayContent(new byte[10]), 10));
        var declared = new ByteArrayContent(new byte[10]);
        declared.Headers.ContentLength = 11;
        Assert.Equal("Update response too large.", (await Assert.ThrowsAsync<IOException>(() => Read(declared, 10))).Message);
        Assert.Equal("Update response too large.", (await Assert.ThrowsAsync<IOException>(() => Read(new UncountedContent(11), 10))).Message);
    }

    private static bool Verify(params string[] fields)
    {
        // VerifyManifest receives the field array and 0 as its second argument.
        return (bool)Updater.GetMethod("VerifyManifest", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { fields, 0 });
    }

    private static Task<byte[]> Read(HttpContent content, int maximum)
    {
        var client = new HttpClient(new Answering(content));
        return (Task<byte[]>)Updater.GetMethod("ReadAsset", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { client, "windows-update.txt", maximum });
    }

    /// <summary>
    /// Answers every request with the given content, as the download server would.
    /// </summary>
    private sealed class Answering : HttpMessageHandler
    {
        private readonly HttpContent content;

        internal Answering(HttpContent content)
        {
            this.content = content;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
        {
            // The same content object is handed back for every request.
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
        }
    }

    /// <summary>
    /// A body sent without a declared length.
    /// </summary>
    private sealed class UncountedContent : HttpContent
    {
        private readonly int length;

        internal UncountedContent(int length)
        {
            this.length = length;
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            return stream.WriteAsync(new byte[length], 0, length);
        }

        /// <summary>
        /// Returning false leaves the content with no computed length, so the response declares no
        /// Content-Length.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = 0;
            return false;
        }
    }
}
