/*
 * Downloads, verifies and installs a newer Windows build of the game, then relaunches it.
 * CheckBeforeGame runs in the installed executable and reads a signed manifest. It checks the
 * manifest's RSA signature and version, downloads the matching executable, compares its SHA-256
 * with the manifest, saves it under the updates folder and starts it with ApplyFlag, its own
 * process id, the browser and the ticket. ApplyIfRequested then runs in that saved copy: it waits
 * for the parent to exit, swaps itself in over the installed file keeping a .previous backup, and
 * relaunches the game through the petpetwalk URI.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

internal static class DesktopUpdater
{
    /// <summary>
    /// Asset names are appended directly to this base, so it must end with a slash.
    /// </summary>
    private const string Downloads = "https://downloads.example/games/pet-app/downloads/";
    /// <summary>
    /// ApplyIfRequested acts only when this is the first argument.
    /// </summary>
    private const string ApplyFlag = "--apply-petpetwalk-update";
    /// <summary>
    /// Added to the relaunch command only when the file swap failed.
    /// </summary>
    internal const string SkipFlag = "--skip-petpetwalk-update";

    private static string AppFolder { get { return WindowsInstallation.AppFolder; } }

    internal static async Task<bool> CheckBeforeGame(string browser, string ticket)
    {
        // Updates run only from the installed executable; any other copy returns false without
        // contacting the server.
        if (!SamePath(Application.ExecutablePath, Path.Combine(AppFolder, WindowsInstallation.Executable)))
        {
            return false;
        }
        try
        {
            // With redirects off, a 3xx answer fails EnsureSuccessStatusCode instead of being
            // followed. The 5 second timeout covers each request.
            using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
            using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) })
            {
                var manifest = await ReadAsset(client, "windows-update.txt", 4096);
                // The manifest is three lines: version, lowercase hex hash, base64 signature.
                // Trimming the final newline keeps a trailing line break from producing a fourth,
                // empty field.
                var fields = Encoding.ASCII.GetString(manifest).TrimEnd('\r', '\n').Split('\n');
                int version;
                // A manifest version equal to or below the built-in one means no update; e.g. 5
                // against WindowsVersion 5 returns false.
                if (!VerifyManifest(fields, out version) || version <= PetPetWalkBuild.WindowsVersion)
                {
                    return false;
                }
                // The executable download is capped at 2 MiB (2 × 1024 × 1024 bytes).
                var executable = await ReadAsset(client, "PetPetWalk-Update-" + version.ToString(CultureInfo.InvariantCulture) + ".exe", 2097152);
                // Both sides are lowercase hex: VerifyManifest demands it and Sha256Hex produces
                // it.
                if (!string.Equals(Sha256Hex(executable), fields[1], StringComparison.Ordinal))
                {
                    return false;
                }
                var directory = Path.Combine(AppFolder, "updates");
                Directory.CreateDirectory(directory);
                // The 32 hex digit name is exactly what the file name check in ApplyIfRequested
                // requires.
                var path = Path.Combine(directory, "PetPetWalk-" + Guid.NewGuid().ToString("N") + ".exe");
                File.WriteAllBytes(path, executable);
                // Argument order is flag, parent id, browser, ticket. A null ticket becomes "-",
                // which later fails the ticket pattern and is dropped.
                var arguments = ApplyFlag + " " + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture)
                    + " " + browser + " " + (ticket == null ? "-" : ticket);
                var start = new ProcessStartInfo(path, arguments) { UseShellExecute = false, WorkingDirectory = AppFolder };
                Process.Start(start);
                // True tells the caller an update process was started.
                return true;
            }
        }
        catch (Exception)
        {
            // Network, timeout, disk and launch failures all just return false.
            return false;
        }
    }

    /// <summary>
    /// Returns true whenever the first argument is ApplyFlag, even when nothing is done, so the
    /// caller treats the run as handled.
    /// </summary>
    internal static bool ApplyIfRequested(string[] args)
    {
        if (args.Length == 0 || args[0] != ApplyFlag)
        {
            return false;
        }
        int parent;
        var running = Application.ExecutablePath;
        // Requires exactly four arguments, a positive parent id, and that this copy runs from the
        // updates folder under a generated name.
        if (args.Length != 4 || !int.TryParse(args[1], out parent) || parent <= 0 || !SamePath(Path.GetDirectoryName(running), Path.Combine(AppFolder, "updates"))
            || !Regex.IsMatch(Path.GetFileName(running), @"\APetPetWalk-[a-f0-9]{32}\.exe\z"))
        {
            return true;
        }
        string target = Path.Combine(AppFolder, WindowsInstallation.Executable);
        string next = target + ".new";
        string previous = target + ".previous";
        bool updated = false;
        try
        {
            try
            {
                using (Process process = Process.GetProcessById(parent))
                {
                    // Waits up to 15 seconds only if the parent is the installed executable; if it
                    // is still running then, this copy gives up without relaunching.
                    if (SamePath(process.MainModule.FileName, target) && !process.WaitForExit(15000))
                    {
                        return true;
                    }
                }
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }

            // File.Replace needs a free backup path, so an older .previous is removed first.
            if (File.Exists(previous))
            {
                File.Delete(previous);
            }
            // Copying to .new beside the target keeps the Replace on one volume; Replace then
            // moves .new over the target and the old target to .previous.
            File.Copy(running, next, true);
            File.Replace(next, target, previous);
            updated = true;
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // Any browser value other than edge or chrome becomes default.
        string browser = args[2] == "edge" ? "edge" : args[2] == "chrome" ? "chrome" : "default";
        // Only a 64 digit lowercase hex ticket is forwarded; the "-" placeholder yields nothing.
        string ticket = Regex.IsMatch(args[3], @"\A[a-f0-9]{64}\z") ? "&ticket=" + args[3] : "";
        string launch = (updated ? "" : SkipFlag + " ") + "\"petpetwalk://play?browser=" + browser + ticket + "\"";
        if (File.Exists(target))
        {
            Process.Start(new ProcessStartInfo(target, launch) { UseShellExecute = false, WorkingDirectory = AppFolder });
        }
        return true;
    }

    /// <summary>
    /// Rejects a declared Content-Length above maximum early, then counts bytes while reading,
    /// since that header may be absent. The body read has its own 5 second deadline.
    /// </summary>
    private static async Task<byte[]> ReadAsset(HttpClient client, string name, int maximum)
    {
        using (var response = await client.GetAsync(Downloads + name, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            if (response.Content.Headers.ContentLength > maximum)
            {
                throw new IOException("Update response too large.");
            }
            using (var source = await response.Content.ReadAsStreamAsync())
            using (var output = new MemoryStream())
            {
                var buffer = new byte[8192];
                using (var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                {
                    int count;
                    while ((count = await source.ReadAsync(buffer, 0, buffer.Length, deadline.Token)) != 0)
                    {
                        // With maximum 4096, holding 4000 bytes and reading 200 more gives 4200,
                        // which throws.
                        if (output.Length + count > maximum)
                        {
                            throw new IOException("Update response too large.");
                        }
                        output.Write(buffer, 0, count);
                    }
                }
                return output.ToArray();
            }
        }
    }

    private static bool VerifyManifest(string[] fields, out int version)
    {
        version = 0;
        // NumberStyles.None accepts digits only, with no sign, spaces or separators.
        if (fields.Length != 3 || !int.TryParse(fields[0], NumberStyles.None, CultureInfo.InvariantCulture, out version)
            || version <= 0 || !Regex.IsMatch(fields[1], @"\A[a-f0-9]{64}\z"))
        {
            return false;
        }

        try
        {
            using (var key = new RSACryptoServiceProvider())
            {
                key.FromXmlString(PetPetWalkBuild.UpdatePublicKey);
                // The signature covers a fixed prefix plus the version and hash lines, each ending
                // in a newline.
                var message = Encoding.ASCII.GetBytes("PetPetWalk-Windows\n" + fields[0] + "\n" + fields[1] + "\n");
                // Malformed base64 throws FormatException and a bad key throws
                // CryptographicException; both return false.
                return key.VerifyData(message, "SHA256", Convert.FromBase64String(fields[2]));
            }
        }
        catch (FormatException)
        {
            return false;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    private static string Sha256Hex(byte[] bytes)
    {
        using (var sha256 = SHA256.Create())
        {
            // BitConverter gives uppercase pairs like "AB-CD"; removing dashes and lowercasing
            // yields 64 lowercase hex characters.
            return BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
    }

    private static bool SamePath(string a, string b)
    {
        // Ordinal, case-insensitive comparison with no path normalization.
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
