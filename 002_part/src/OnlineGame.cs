using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
internal static class OnlineGame {
    private const string SiteOrigin = "https://games.example";
    private const string GameRoot = "https://games.example/games/dongnesanchek/pet-app/";
    private const string Launcher = GameRoot + "index.html?pc=1&launcher=windows&native-auth=1&native-drive=1";
    private const string LoginMessage = "petwalk-browser-login";
    /// <summary>
    /// \A and \z anchor the whole string, so exactly 64 lowercase hex characters match and a
    /// trailing newline is rejected.
    /// </summary>
    private static readonly Regex TicketPattern = new Regex("\\A[a-f0-9]{64}\\z", RegexOptions.CultureInvariant);

    [STAThread]
    private static void Main(string[] arguments)
    {
        // Each handler returns true when it has dealt with this run, and the process then ends
        // without opening the game.
        if (WindowsInstallation.HandleRemoval(arguments)) return;
        if (DesktopUpdater.ApplyIfRequested(arguments)) return;
        RunGame(arguments);
    }

    // Keep native WebView2 types in a method resolved after updates have run.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RunGame(string[] arguments)
    {
        // The flag counts only as the first argument. Removing it leaves the protocol URI as the
        // single argument that ReadProtocolOption requires.
        bool skipUpdate = arguments.Length > 0 && arguments[0] == DesktopUpdater.SkipFlag;
        if (skipUpdate) arguments = ArgsAfterUpdateFlag(arguments);
        string ticket = ReadTicket(arguments);
        string browser = ReadBrowser(arguments);
        SecurityIdentifier user = null;
        // Mono has no SID for the user; the user name then keeps the channel per user.
        try { user = WindowsIdentity.GetCurrent().User; } catch (NotImplementedException) { }
        // Keying the pipe name on the SID gives each Windows user a separate channel, so launches
        // reach only that user's running copy.
        string pipeName = "PetPetWalk.Desktop." + (user != null ? user.Value : Environment.UserName);
        bool firstInstance;
        // firstInstance is false when another process already holds this mutex name. Disposing the
        // mutex at the end of the block releases it.
        using (var singleInstance = new Mutex(true, WindowsInstallation.GameMutex, out firstInstance)) {
            if (!firstInstance) {
                // A later launch creates no window; it only forwards its ticket and browser
                // choice.
                SendLaunchToRunningApp(pipeName, ticket, browser);
                return;
            }
            if (WindowsInstallation.IsInstalledExecutable()) {
                // Registration failures caused by missing rights are ignored so the game still
                // starts.
                try { WindowsInstallation.Register(); }
                catch (UnauthorizedAccessException) { }
                catch (System.Security.SecurityException) { }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var window = new Form {Text = "펫펫워크 PC", ClientSize = new System.Drawing.Size(1280, 720),
                MinimumSize = new System.Drawing.Size(820, 480),
                StartPosition = FormStartPosition.CenterScreen,
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath)};
            try {
                using (var status = new DesktopStatus()) {
            var view = new WebView2 {Dock = DockStyle.Fill, Visible = false};
            var loading = new Label {Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Text = "펫펫워크를 여는 중…"};
            window.Controls.Add(view);
            window.Controls.Add(loading);
            // The pipe is assigned inside the Shown handler. Closing the form disposes it, and the
            // receiver loop leaves when a pipe call reports the stream is disposed.
            NamedPipeServerStream activePipe = null;
            window.FormClosed += delegate { if (activePipe != null) activePipe.Dispose(); };
            window.Shown += async delegate {
                try {
                    loading.Text = "최신 버전을 확인하는 중…";
                    // A true result closes the window instead of loading the game.
                    if (!skipUpdate && await DesktopUpdater.CheckBeforeGame(browser, ticket)) { window.Close(); return; }
                    // The user can close the window during any await, so each await is followed by
                    // a check before controls are touched again.
                    if (window.IsDisposed) return;
                    loading.Text = "펫펫워크를 여는 중…";
                    // A fixed profile folder keeps the site's cookies and storage between runs.
                    // Popups are created with the same environment, so they share this profile.
                    string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorroZa", "PetPetWalk", "Profile");
                    var environment = await CoreWebView2Environment.CreateAsync(null, profile);
                    if (window.IsDisposed) return;
                    await view.EnsureCoreWebView2Async(environment);
                    if (window.IsDisposed) return;
                    // The values are seeded now so leaving fullscreen has something to restore
                    // even if entering was never observed.
                    FormBorderStyle windowedBorder = window.FormBorderStyle;
                    System.Drawing.Rectangle windowedBounds = window.Bounds;
                    FormWindowState windowedState = window.WindowState;
                    view.CoreWebView2.ContainsFullScreenElementChanged += delegate {
                        if (view.CoreWebView2.ContainsFullScreenElement) {
                            windowedBorder = window.FormBorderStyle;
                            windowedState = window.WindowState;
                            // On a maximized form, Bounds covers the whole work area, so
                            // RestoreBounds supplies the normal-size rectangle to return to later.
                            windowedBounds = windowedState == FormWindowState.Normal ? window.Bounds : window.RestoreBounds;
                            System.Drawing.Rectangle displayBounds = Screen.FromControl(window).Bounds;
                            // The form is switched to Normal before the borderless bounds are
                            // applied, so the new size takes effect as the window's own size.
                            window.WindowState = FormWindowState.Normal;
                            window.FormBorderStyle = FormBorderStyle.None;
                            window.Bounds = displayBounds;
                        } else {
                            // Border and bounds are restored before the state. Re-maximizing last
                            // leaves the saved normal bounds as the restore size.
                            window.FormBorderStyle = windowedBorder;
                            window.Bounds = windowedBounds;
                            window.WindowState = windowedState;
                        }
                    };
                    view.CoreWebView2.PermissionRequested += delegate(object source, CoreWebView2PermissionRequestedEventArgs permission) {
                        // Only geolocation requests are refused; every other permission kind keeps
                        // its default handling.
                        if (permission.PermissionKind == CoreWebView2PermissionKind.Geolocation)
                            permission.State = CoreWebView2PermissionState.Deny;
                    };
                    view.CoreWebView2.WebMessageReceived += delegate(object source, CoreWebView2WebMessageReceivedEventArgs message) {
                        Uri page;
                        // GetLeftPart(Path) drops the query and fragment. For example,
                        // ".../pet-app/index.html?pc=1#x" becomes ".../pet-app/index.html" and is
                        // accepted, while messages from home.html are ignored.
                        if (!Uri.TryCreate(message.Source, UriKind.Absolute, out page) ||
                            page.GetLeftPart(UriPartial.Path) != GameRoot + "index.html") return;
                        string received;
                        // A message posted as JSON rather than a plain string throws here and is
                        // dropped.
                        try { received = message.TryGetWebMessageAsString(); }
                        catch (ArgumentException) { return; }
                        if (received == "petwalk-drive-ready") {
                            window.Activate();
                            return;
                        }
                        string destination;
                        // A drive message must end in a valid ticket. For example,
                        // "petwalk-browser-drive:" followed by 64 hex characters opens
                        // drive-pc.html#account= with those 64 characters, and any other text is
                        // ignored.
                        if (received == LoginMessage) destination = GameRoot + "home.html#pc-login";
                        else if (received != null && received.StartsWith("petwalk-browser-drive:", StringComparison.Ordinal) &&
                            TicketPattern.IsMatch(received.Substring("petwalk-browser-drive:".Length)))
                            destination = GameRoot + "drive-pc.html#account=" + received.Substring("petwalk-browser-drive:".Length);
                        else return;
                        // Win32Exception means the browser process could not be started; the user
                        // sees a message box instead of a crash.
                        try { OpenInBrowser(browser, destination); }
                        catch (System.ComponentModel.Win32Exception) {
                            MessageBox.Show(window, "브라우저를 열 수 없어요. Chrome 또는 Edge가 실행되는지 확인해 주세요.", window.Text);
                        }
                    };
                    view.CoreWebView2.NewWindowRequested += async delegate(object source, CoreWebView2NewWindowRequestedEventArgs request) {
                        // The deferral makes WebView2 wait until the popup's own core exists. The
                        // finally block completes it and marks the request handled even when
                        // creation fails.
                        CoreWebView2Deferral deferral = request.GetDeferral();
                        try {
                            Form popup = new Form();
                            popup.Text = "펫펫워크";
                            popup.Size = new System.Drawing.Size(560, 720);
                            popup.StartPosition = FormStartPosition.CenterParent;
                            var nested = new WebView2();
                            nested.Dock = DockStyle.Fill;
                            popup.Controls.Add(nested);
                            popup.Show(window);
                            await nested.EnsureCoreWebView2Async(environment);
                            nested.CoreWebView2.WindowCloseRequested += delegate { popup.Close(); };
                            // Assigning NewWindow loads the requested page inside this popup
                            // rather than in a window that WebView2 opens itself.
                            request.NewWindow = nested.CoreWebView2;
                        } catch (Exception) {
                            if (!window.IsDisposed) MessageBox.Show(window, "새 창을 열지 못했어요. 다시 시도해 주세요.", window.Text);
                        } finally {
                            request.Handled = true;
                            deferral.Complete();
                        }
                    };
                    view.CoreWebView2.WindowCloseRequested += delegate { window.Close(); };
                    view.CoreWebView2.NavigationCompleted += delegate(object source, CoreWebView2NavigationCompletedEventArgs navigation) {
                        // A failure before the page was ever shown leaves an error on the loading
                        // label. Later failures are ignored and the current page stays visible.
                        if (!navigation.IsSuccess && !view.Visible) {
                            loading.Text = "게임을 열 수 없어요. 인터넷 연결을 확인한 뒤 다시 실행해 주세요.";
                            return;
                        }
                        if (!navigation.IsSuccess) return;
                        loading.Visible = false;
                        view.Visible = true;
                        // Every successful navigation reaches this call, but Start returns early
                        // once its listener is running.
                        status.Start();
                    };
                    // A ticket from the command line goes into the URL fragment, which browsers do
                    // not include in requests.
                    view.CoreWebView2.Navigate(LauncherAddress(ticket));
                    PipeSecurity security = null;
                    // Without a SID there is no access rule to set, and Mono takes no PipeSecurity.
                    if (user != null) {
                        security = new PipeSecurity();
                        // Protection with no inherited rules leaves the current user's rule as the
                        // only entry.
                        security.SetAccessRuleProtection(true, false);
                        security.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.FullControl, AccessControlType.Allow));
                    }
                    // Only one server instance is allowed, the pipe is inbound only, and it has a
                    // 128-byte input buffer and no output buffer.
                    activePipe = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous, 128, 0, security);
                    StartLaunchReceiver(activePipe, delegate(string incoming, string preferredBrowser) {
                        if (window.IsDisposed) return;
                        // The callback runs on a thread-pool thread, so the work is marshalled to
                        // the UI thread before forms or the view are touched.
                        window.BeginInvoke((Action)delegate {
                            if (window.WindowState == FormWindowState.Minimized) window.WindowState = FormWindowState.Normal;
                            window.Activate();
                            // A second launch that asks for "default" keeps the browser chosen
                            // earlier.
                            if (preferredBrowser != "default") browser = preferredBrowser;
                            // Comparing only AbsolutePath ignores the query and fragment, so any
                            // launcher URL matches. An empty ticket only brings the window forward
                            // and never reloads the page.
                            if (!string.IsNullOrEmpty(incoming) && view.Source != null &&
                                view.Source.AbsolutePath == new Uri(Launcher).AbsolutePath) {
                                view.CoreWebView2.Navigate(LauncherAddress(incoming));
                            }
                        });
                    });
                } catch (Exception error) {
                    if (!window.IsDisposed) loading.Text = "게임 창을 시작하지 못했어요. Microsoft Edge WebView2 Runtime을 확인해 주세요.\r\n" + error.Message;
                }
            };
                // Run blocks until the window closes. The status listener is disposed next, then
                // the finally block disposes the window.
                Application.Run(window);
                }
            } finally {
                window.Dispose();
            }
        }
    }

    /// <summary>
    /// Serves a tiny HTTP response on loopback port 43318, which a page on an allowed origin can
    /// fetch to detect that the app is running.
    /// </summary>
    private sealed class DesktopStatus : IDisposable {
        private TcpListener listener;

        public void Start() {
            // Start may be called again; it does nothing once a listener is running.
            if (listener != null) return;
            TcpListener server = new TcpListener(IPAddress.Loopback, 43318);
            try {
                server.Start();
            } catch (SocketException) {
                // If the port is taken, listener stays null, so the next Start call tries again.
                return;
            }
            listener = server;
            Task.Run(() => Listen(server));
        }

        private static async Task Listen(TcpListener server) {
            while (true) {
                TcpClient client;
                // Stopping the listener makes the pending accept throw, which ends the loop.
                try { client = await server.AcceptTcpClientAsync(); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }
                using (client) {
                    // Clients are served one at a time, so each timeout bounds how long a stalled
                    // client can block the next one.
                    client.ReceiveTimeout = 1200;
                    client.SendTimeout = 1200;
                    try { Respond(client.GetStream()); } catch (IOException) { }
                }
            }
        }

        private static void Respond(NetworkStream stream) {
            var request = new StringBuilder();
            // Bytes are read one at a time until the blank line that ends the headers. Parsing
            // stops at 8192 characters, and any request body is never read.
            while (request.Length < 8192) {
                int value = stream.ReadByte();
                if (value < 0) return;
                request.Append((char)value);
                int length = request.Length;
                if (length >= 4 && request[length - 4] == '\r' && request[length - 3] == '\n' &&
                    request[length - 2] == '\r' && request[length - 1] == '\n') break;
            }
            string[] lines = request.ToString().Split(new[] {"\r\n"}, StringSplitOptions.None);
            // An allowed origin must match a whole header line, ignoring case, with exactly one
            // space after the colon. With no match the connection is closed without a reply;
            // otherwise the matched origin is echoed back.
            string origin = Array.Exists(lines, line => line.Equals("Origin: https://site.example", StringComparison.OrdinalIgnoreCase))
                ? "https://site.example" : Array.Exists(lines, line => line.Equals("Origin: " + SiteOrigin, StringComparison.OrdinalIgnoreCase)) ? SiteOrigin : null;
            if (origin == null) return;
            // The request line must name the exact path, so "GET /pet-desktop/ready?x HTTP/1.1" is
            // rejected.
            bool preflight = lines[0].StartsWith("OPTIONS /pet-desktop/ready HTTP/", StringComparison.Ordinal);
            bool ready = lines[0].StartsWith("GET /pet-desktop/ready HTTP/", StringComparison.Ordinal);
            if (!preflight && !ready) return;
            string body = ready ? "petpetwalk-desktop" : "";
            // GET returns 200 with an 18-byte body; OPTIONS returns 204 with none. Content-Length
            // can use body.Length because the text is ASCII, where one character is one byte.
            string response = (ready ? "HTTP/1.1 200 OK" : "HTTP/1.1 204 No Content") + "\r\nAccess-Control-Allow-Origin: " + origin +
                "\r\nAccess-Control-Allow-Methods: GET, OPTIONS\r\nAccess-Control-Allow-Private-Network: true" +
                "\r\nCache-Control: no-store\r\nContent-Type: text/plain\r\nConnection: close\r\nContent-Length: " +
                body.Length + "\r\n\r\n" + body;
            byte[] responseBytes = Encoding.ASCII.GetBytes(response);
            stream.Write(responseBytes, 0, responseBytes.Length);
        }

        public void Dispose() {
            // Stopping the listener ends the Listen loop.
            if (listener != null) listener.Stop();
        }
    }

    private static string LauncherAddress(string ticket) {
        // The handoff form adds handoff=1 and carries the ticket in the fragment.
        return string.IsNullOrEmpty(ticket) ? Launcher :
            GameRoot + "index.html?pc=1&launcher=windows&native-auth=1&native-drive=1&handoff=1#desktop-ticket=" + ticket;
    }
    private static string[] ArgsAfterUpdateFlag(string[] args) {
        // Callers must pass at least one element; this copies everything after the first.
        string[] rest = new string[args.Length - 1]; Array.Copy(args, 1, rest, 0, rest.Length); return rest;
    }
    private static string ReadTicket(string[] args) {
        string ticket = ReadProtocolOption(args, "ticket");
        // A missing ticket and a badly formed ticket both become null.
        return ticket != null && TicketPattern.IsMatch(ticket) ? ticket : null;
    }
    private static string ReadBrowser(string[] args) { return ValidBrowser(ReadProtocolOption(args, "browser")); }
    /// <summary>
    /// Any other value, including null, becomes "default".
    /// </summary>
    private static string ValidBrowser(string value) { return value == "chrome" || value == "edge" ? value : "default"; }
    private static string ReadProtocolOption(string[] args, string name) {
        Uri uri;
        if (args.Length != 1 || !Uri.TryCreate(args[0], UriKind.Absolute, out uri) || uri.Scheme != "petpetwalk" ||
            uri.Host != "play" || uri.AbsolutePath != "/" || uri.Query.Length > 105) return null;
        string prefix = name + "="; string query = uri.Query.TrimStart('?');
        // The first pair with the name wins. Values are not URL-decoded; the callers validate them
        // instead.
        foreach (string pair in query.Split('&')) if (pair.StartsWith(prefix, StringComparison.Ordinal)) return pair.Substring(prefix.Length);
        return null;
    }
    private static void OpenInBrowser(string browser, string url) {
        // Both "default" and "chrome" search for chrome.exe.
        string browserPath = FindBrowser(browser == "edge" ? "msedge.exe" : "chrome.exe");
        if (browserPath == null && browser == "edge") {
            // When Edge is not found, the microsoft-edge: protocol hands the URL to Edge through
            // the shell.
            Process.Start(new ProcessStartInfo("microsoft-edge:" + url) { UseShellExecute = true });
            return;
        }
        if (browserPath == null) {
            // Without a browser path, the shell opens the URL with the system's default handler.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return;
        }
        // Quoting keeps the whole URL as a single command-line argument.
        Process.Start(new ProcessStartInfo(browserPath, "\"" + url + "\"") { UseShellExecute = true });
    }
    private static string FindBrowser(string file) {
        string appPath = @"Software\Microsoft\Windows\CurrentVersion\App Paths\" + file;
        // Per-user App Paths entries are checked before machine-wide ones. The default value may
        // be quoted, so quotes are trimmed before the file check.
        foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine }) {
            using (var key = root.OpenSubKey(appPath)) {
                string value = key == null ? null : key.GetValue("") as string;
                if (!string.IsNullOrEmpty(value) && File.Exists(value.Trim('"'))) return value.Trim('"');
            }
        }
        string relative = file == "chrome.exe" ? @"Google\Chrome\Application\chrome.exe" : @"Microsoft\Edge\Application\msedge.exe";
        // The fallback checks standard install folders, with LocalApplicationData covering
        // per-user installs.
        foreach (var folder in new[] { Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.LocalApplicationData }) {
            string basePath = Environment.GetFolderPath(folder);
            // A folder the system does not provide comes back empty and is skipped.
            if (string.IsNullOrEmpty(basePath)) continue;
            string candidate = Path.Combine(basePath, relative);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    private static void SendLaunchToRunningApp(string pipeName, string ticket, string browser) {
        try {
            using (var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out)) {
            // Connecting waits up to 2150 ms. Failures are swallowed, so a second launch simply
            // exits.
            client.Connect(2150);
            // For example, "edge|" plus a 64-character ticket plus "\n" is 70 bytes, and a launch
            // without a ticket sends "default|\n".
            byte[] bytes = Encoding.ASCII.GetBytes(browser + "|" + (ticket ?? "") + "\n");
            client.Write(bytes, 0, bytes.Length);
            }
        }
        catch (IOException) { }
        catch (TimeoutException) { }
    }

    private static async Task ReceiveLaunches(NamedPipeServerStream server, Action<string, string> activate) {
        // 73 bytes fit the longest valid message: "default" (7) + "|" (1) + ticket (64) + "\n"
        // (1).
        var buffer = new byte[73];
        while (true) {
            try {
                await server.WaitForConnectionAsync();
                int count = 0;
                // Reading stops at a newline, at a full buffer, or when the writer closes the
                // pipe.
                while (count < buffer.Length) {
                    int read = await server.ReadAsync(buffer, count, buffer.Length - count);
                    if (read == 0) break;
                    count += read;
                    if (buffer[count - 1] == '\n') break;
                }
                // Messages without a trailing newline, such as ones longer than the buffer, are
                // discarded.
                if (count > 0 && buffer[count - 1] == '\n') {
                    string line = Encoding.ASCII.GetString(buffer, 0, count - 1);
                    string[] fields = line.Split('|');
                    // A message is used only if it has exactly two fields and the ticket is empty
                    // or valid; the browser field is normalised by ValidBrowser.
                    if (fields.Length == 2 && (fields[1].Length == 0 || TicketPattern.IsMatch(fields[1]))) activate(fields[1], ValidBrowser(fields[0]));
                }
                // With only one server instance allowed, disconnecting frees the pipe for the next
                // launch.
                server.Disconnect();
            } catch (ObjectDisposedException) {
                break;
            } catch (InvalidOperationException) {
                break;
            } catch (IOException) {
                // After a broken connection the pipe is reset and the loop waits for the next
                // client.
                if (server.IsConnected) server.Disconnect();
            }
        }
    }

    private static void StartLaunchReceiver(NamedPipeServerStream server, Action<string, string> activate) {
        // The receiver runs on the thread pool and is not awaited; it ends when the pipe is
        // disposed.
        Task.Run(() => ReceiveLaunches(server, activate));
    }
}
