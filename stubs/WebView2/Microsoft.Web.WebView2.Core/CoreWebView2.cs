// Stand-in for the WebView2 renderer (Microsoft.Web.WebView2.Core), which runs on Windows only.
// It renders nothing: it holds the types and members that the game calls, and public "FromPage"
// members through which a test plays what a page does. Built everywhere but Windows.
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        /// <summary>
        /// Makes the user-data folder, as the runtime does, and hands back an environment.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            if (userDataFolder != null)
            {
                Directory.CreateDirectory(userDataFolder);
            }
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2
    {
        private readonly ISynchronizeInvoke control;

        internal CoreWebView2(ISynchronizeInvoke control)
        {
            this.control = control;
        }

        /// <summary>
        /// Set by a test to play a renderer that cannot reach the site: every later load fails.
        /// </summary>
        public static bool NavigationsFail { get; set; }

        internal string Source { get; private set; }

        public bool ContainsFullScreenElement { get; private set; }

        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> WindowCloseRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// Takes the address and prints it; the load completes afterwards on the UI thread.
        /// </summary>
        public void Navigate(string uri)
        {
            Source = uri;
            Console.WriteLine(uri);
            var completed = new CoreWebView2NavigationCompletedEventArgs(!NavigationsFail);
            control.BeginInvoke((Action)(() => NavigationCompleted?.Invoke(this, completed)), null);
        }

        public void PostMessageFromPage(string source, string message)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(source, message));
        }

        /// <summary>
        /// Returns the state the host's handler left on the request.
        /// </summary>
        public CoreWebView2PermissionState RequestPermissionFromPage(CoreWebView2PermissionKind kind)
        {
            var request = new CoreWebView2PermissionRequestedEventArgs(kind);
            PermissionRequested?.Invoke(this, request);
            return request.State;
        }

        /// <summary>
        /// Once the host has settled the request, the view it handed back loads the address.
        /// </summary>
        public void OpenWindowFromPage(string uri)
        {
            CoreWebView2NewWindowRequestedEventArgs request = null;
            request = new CoreWebView2NewWindowRequestedEventArgs(delegate
            {
                if (request.NewWindow != null)
                {
                    request.NewWindow.Navigate(uri);
                }
            });
            NewWindowRequested?.Invoke(this, request);
            request.SettleUnlessDeferred();
        }

        public void SetFullScreenFromPage(bool fullScreen)
        {
            ContainsFullScreenElement = fullScreen;
            ContainsFullScreenElementChanged?.Invoke(this, null);
        }

        public void CloseFromPage()
        {
            WindowCloseRequested?.Invoke(this, null);
        }
    }

    public enum CoreWebView2PermissionKind
    {
        UnknownPermission,
        Microphone,
        Camera,
        Geolocation
    }

    public enum CoreWebView2PermissionState
    {
        Default,
        Allow,
        Deny
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        internal CoreWebView2PermissionRequestedEventArgs(CoreWebView2PermissionKind kind)
        {
            PermissionKind = kind;
        }

        public CoreWebView2PermissionKind PermissionKind { get; private set; }

        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;

        internal CoreWebView2WebMessageReceivedEventArgs(string source, string message)
        {
            Source = source;
            this.message = message;
        }

        public string Source { get; private set; }

        public string TryGetWebMessageAsString()
        {
            return message;
        }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        private readonly Action settle;
        private bool deferred;

        internal CoreWebView2NewWindowRequestedEventArgs(Action settle)
        {
            this.settle = settle;
        }

        public CoreWebView2 NewWindow { get; set; }

        public bool Handled { get; set; }

        public CoreWebView2Deferral GetDeferral()
        {
            deferred = true;
            return new CoreWebView2Deferral(settle);
        }

        internal void SettleUnlessDeferred()
        {
            if (!deferred)
            {
                settle();
            }
        }
    }

    public class CoreWebView2Deferral
    {
        private readonly Action completed;

        internal CoreWebView2Deferral(Action completed)
        {
            this.completed = completed;
        }

        public void Complete()
        {
            completed();
        }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess)
        {
            IsSuccess = isSuccess;
        }

        public bool IsSuccess { get; private set; }
    }
}
