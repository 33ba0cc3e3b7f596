/*
 * Runs the game inside this process through RunningGame and plays page actions through the
 * renderer's FromPage members, then checks the address the view loads, the window's state and what
 * the game does outside the window. Browser launches are checked through scripts registered under
 * App Paths that append to a log file. The second-instance handoff is checked through the named
 * pipe, and the status endpoint through raw HTTP over TCP. Every read or call on the window goes
 * through Ui, so it runs on the game's own UI thread.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Xunit;

public class GameWindowTests
{
    /// <summary>
    /// Tickets are 64 lowercase characters. The tests append one character or upper-case the ticket
    /// to make it malformed.
    /// </summary>
    private static readonly string Ticket = new string('a', 64);
    private static readonly string OtherTicket = new string('b', 64);

    [Fact]
    public void StartsFromLinkWithTicketOnlyWhenWellFormed()
    {
        // A well-formed ticket turns the launcher address into the handoff address, with the
        // ticket in the fragment. An upper-cased ticket is dropped, and the plain launcher loads.
        using (var game = new RunningGame("petpetwalk://play?browser=edge&ticket=" + Ticket))
        {
            Assert.Equal(RunningGame.Root + "index.html?pc=1&launcher=windows&native-auth=1&native-drive=1&handoff=1#desktop-ticket=" + Ticket,
                game.Ui(() => game.View.Source.OriginalString));
        }
        using (var game = new RunningGame("petpetwalk://play?browser=edge&ticket=" + Ticket.ToUpperInvariant()))
        {
            Assert.Equal(RunningGame.Launcher, game.Ui(() => game.View.Source.OriginalString));
        }
    }

    [Fact]
    public void PageMessagesOpenTheChosenBrowserOnlyFromTheLauncher()
    {
        var log = RegisterBrowsers();
        // The link names edge, so each line the game logs is expected to start with msedge.
        using (var game = new RunningGame("petpetwalk://play?browser=edge"))
        {
            var launcher = game.Ui(() => game.View.Source.OriginalString);
            game.Ui(() => game.View.CoreWebView2.PostMessageFromPage(launcher, "petwalk-browser-login"));
            // Waiting for the first line here fixes the log order before the next messages are
            // sent.
            RunningGame.Wait(() => File.Exists(log));
            // This login message comes from a page other than the launcher and is expected to be
            // ignored. So is the next drive message, whose ticket is 65 characters long. Only the
            // well-formed drive message adds the second line.
            game.Ui(() => game.View.CoreWebView2.PostMessageFromPage(RunningGame.Root + "home.html", "petwalk-browser-login"));
            game.Ui(() => game.View.CoreWebView2.PostMessageFromPage(launcher, "petwalk-browser-drive:" + Ticket + "0"));
            game.Ui(() => game.View.CoreWebView2.PostMessageFromPage(launcher, "petwalk-browser-drive:" + Ticket));
            RunningGame.Wait(() => File.ReadAllLines(log).Length == 2);
            Assert.Equal(new[] { "msedge " + RunningGame.Root + "home.html#pc-login", "msedge " + RunningGame.Root + "drive-pc.html#account=" + Ticket },
                File.ReadAllLines(log));
        }
    }

    [Fact]
    public void PopupOpensInChildFormAndClosesOnRequest()
    {
        using (var game = new RunningGame("petpetwalk://play"))
        {
            game.Ui(() => game.View.CoreWebView2.OpenWindowFromPage(RunningGame.Root + "share.html"));
            // The game is expected to show the popup as the one form owned by the main window.
            var popup = game.Ui(() => game.Window.OwnedForms.Single());
            var view = game.Ui(() => popup.Controls.OfType<WebView2>().Single());
            // The popup's view loads only after the host settles the new-window request, which may
            // be deferred. So the test waits for Source instead of reading it at once.
            RunningGame.Wait(() => game.Ui(() => view.Source != null));
            Assert.Equal(RunningGame.Root + "share.html", game.Ui(() => view.Source.OriginalString));
            game.Ui(() => view.CoreWebView2.CloseFromPage());
            // Close is expected to finish inside the Ui call, so the form is already disposed
            // here.
            Assert.True(popup.IsDisposed);
        }
    }

    [Fact]
    public void FullScreenCoversTheScreenAndComesBack()
    {
        using (var game = new RunningGame("petpetwalk://play"))
        {
            // Border and bounds are saved so leaving full screen can be checked against the exact
            // values from before.
            var border = game.Ui(() => game.Window.FormBorderStyle);
            var bounds = game.Ui(() => game.Window.Bounds);
            game.Ui(() => game.View.CoreWebView2.SetFullScreenFromPage(true));
            Assert.Equal(FormBorderStyle.None, game.Ui(() => game.Window.FormBorderStyle));
            Assert.Equal(game.Ui(() => Screen.FromControl(game.Window).Bounds), game.Ui(() => game.Window.Bounds));
            game.Ui(() => game.View.CoreWebView2.SetFullScreenFromPage(false));
            Assert.Equal(border, game.Ui(() => game.Window.FormBorderStyle));
            Assert.Equal(bounds, game.Ui(() => game.Window.Bounds));
        }
    }

    [Fact]
    public void GeolocationIsDeniedAndOtherPermissionsLeftAlone()
    {
        using (var game = new RunningGame("petpetwalk://play"))
        {
            // Geolocation comes back Deny. For Camera the game's handler leaves State untouched,
            // so Default remains.
            Assert.Equal(CoreWebView2PermissionState.Deny, game.Ui(() => game.View.CoreWebView2.RequestPermissionFromPage(CoreWebView2PermissionKind.Geolocation)));
            Assert.Equal(CoreWebView2PermissionState.Default, game.Ui(() => game.View.CoreWebView2.RequestPermissionFromPage(CoreWebView2PermissionKind.Camera)));
        }
    }

    [Fact]
    public void CloseRequestEndsTheGameAndFirstFailedLoadShowsError()
    {
        using (var game = new RunningGame("petpetwalk://play"))
        {
            game.Ui(() => game.View.CoreWebView2.CloseFromPage());
            // Closing the main view ends Main, so the STA thread that ran it finishes.
            RunningGame.Wait(() => game.Ended);
        }
        // NavigationsFail is static and applies to every later Navigate, so finally resets it
        // before other tests run.
        CoreWebView2.NavigationsFail = true;
        try
        {
            // loaded is false because the view never becomes visible after a failed load, and the
            // constructor would otherwise time out waiting for it.
            using (var game = new RunningGame("petpetwalk://play", false))
            {
                RunningGame.Wait(() => game.Ui(() => game.Loading.Text) == "게임을 열 수 없어요. 인터넷 연결을 확인한 뒤 다시 실행해 주세요.");
                Assert.False(game.Ui(() => game.View.Visible));
            }
        }
        finally
        {
            CoreWebView2.NavigationsFail = false;
        }
    }

    [Fact]
    public void DesktopStatusAnswersKnownOriginsOnItsPath()
    {
        using (new RunningGame("petpetwalk://play"))
        {
            // Loopback port 43318 answers only GET and OPTIONS on /pet-desktop/ready from a known
            // origin, and echoes that origin in the CORS header.
            var ready = Ask("GET /pet-desktop/ready", "https://games.example");
            Assert.StartsWith("HTTP/1.1 200 OK\r\n", ready);
            Assert.Contains("\r\nAccess-Control-Allow-Origin: https://games.example\r\n", ready);
            Assert.EndsWith("\r\n\r\npetpetwalk-desktop", ready);
            Assert.StartsWith("HTTP/1.1 204 No Content\r\n", Ask("OPTIONS /pet-desktop/ready", "https://games.example"));
            // An unknown origin or path gets an empty reply: the connection closes without sending
            // any bytes.
            Assert.Equal("", Ask("GET /pet-desktop/ready", "https://other.example"));
            Assert.Equal("", Ask("GET /other", "https://games.example"));
        }
    }

    [Fact]
    public void SecondLaunchHandsTicketAndBrowserToTheRunningWindow()
    {
        var log = RegisterBrowsers();
        using (var game = new RunningGame("petpetwalk://play?browser=edge&ticket=" + Ticket))
        {
            // Messages are taken in order: once the well-formed one has reloaded the launcher, the
            // malformed one before it has been dropped. Naming no browser keeps edge.
            SendToPipe("chrome|" + OtherTicket + "0\n");
            SendToPipe("default|" + OtherTicket + "\n");
            // The address ending with the new ticket shows that the pipe message reached the
            // running window.
            RunningGame.Wait(() => game.Ui(() => game.View.Source.OriginalString).EndsWith(OtherTicket));
            game.Ui(() => game.View.CoreWebView2.PostMessageFromPage(game.View.Source.OriginalString, "petwalk-browser-login"));
            RunningGame.Wait(() => File.Exists(log));

            // A second Main on the test thread is expected to hand the ticket and chrome to the
            // running window and return, instead of opening another window.
            RunningGame.RunMain("petpetwalk://play?browser=chrome&ticket=" + Ticket);
            RunningGame.Wait(() => game.Ui(() => game.View.Source.OriginalString).EndsWith(Ticket));
            game.Ui(() => game.View.CoreWebView2.PostMessageFromPage(game.View.Source.OriginalString, "petwalk-browser-login"));
            RunningGame.Wait(() => File.ReadAllLines(log).Length == 2);
            Assert.Equal(new[] { "msedge " + RunningGame.Root + "home.html#pc-login", "chrome " + RunningGame.Root + "home.html#pc-login" },
                File.ReadAllLines(log));
        }
    }

    private static void SendToPipe(string message)
    {
        // The pipe name ends with the current user name, matching the pipe the running game
        // serves.
        using (var pipe = new NamedPipeClientStream(".", "PetPetWalk.Desktop." + Environment.UserName, PipeDirection.Out))
        {
            // Connect waits up to two seconds for the game's pipe and throws if the pipe never
            // appears.
            pipe.Connect(2000);
            var bytes = Encoding.ASCII.GetBytes(message);
            pipe.Write(bytes, 0, bytes.Length);
        }
    }

    /// <summary>
    /// Registers stand-in browsers under App Paths that write down their name and argument.
    /// </summary>
    private static string RegisterBrowsers()
    {
        // Registry and file writes go into the temporary HOME only once this check passes.
        RunningGame.AssertSandboxed();
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        var log = Path.Combine(folder, "opened.txt");
        foreach (var browser in new[] { "chrome", "msedge" })
        {
            var script = Path.Combine(folder, browser);
            // Each script appends its browser name and its first argument to the log, one line per
            // launch.
            File.WriteAllText(script, "#!/bin/sh\necho \"" + browser + " $1\" >> '" + log + "'\n");
            // chmod marks the script executable so it can be started as a program.
            System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + browser + ".exe"))
            {
                // The key's default value holds the program path, which is where an App Paths
                // lookup reads it.
                key.SetValue("", script);
            }
        }
        return log;
    }

    private static string Ask(string request, string origin)
    {
        // The reply is read to the end, so this returns only once the server closes the
        // connection.
        using (var client = new TcpClient("127.0.0.1", 43318))
        {
            var stream = client.GetStream();
            // A minimal HTTP/1.1 request that carries only the Host and Origin headers.
            var bytes = Encoding.ASCII.GetBytes(request + " HTTP/1.1\r\nHost: 127.0.0.1\r\nOrigin: " + origin + "\r\n\r\n");
            stream.Write(bytes, 0, bytes.Length);
            using (var reader = new StreamReader(stream, Encoding.ASCII))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
