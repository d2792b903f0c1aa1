// Stand-in for the WebView2 runtime, used off Windows where the Edge engine can't run. Nothing
// is fetched or rendered: a page is its address and its script state, run by Jint, so the
// program's own scripts work. Public methods below the events act as the page or its user, for
// tests and for running the program by hand.
#nullable disable
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jint;
using Jint.Native.Json;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(
            string browserExecutableFolder = null,
            string userDataFolder = null,
            CoreWebView2EnvironmentOptions options = null)
        {
            try
            {
                // The browser profile is kept in EBWebView under the user data folder.
                Directory.CreateDirectory(Path.Combine(userDataFolder, "EBWebView"));
                return Task.FromResult(new CoreWebView2Environment());
            }
            catch (Exception ex)
            {
                return Task.FromException<CoreWebView2Environment>(ex);
            }
        }
    }

    public sealed class CoreWebView2EnvironmentOptions
    {
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
    }

    public enum CoreWebView2PermissionState
    {
        Default,
        Allow,
    }

    public enum CoreWebView2ProcessFailedKind
    {
        BrowserProcessExited,
        RenderProcessExited,
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;
        public bool IsSuccess { get; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2DownloadStartingEventArgs(string path) => ResultFilePath = path;
        public string ResultFilePath { get; set; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        internal CoreWebView2PermissionRequestedEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) =>
            ProcessFailedKind = kind;
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    }

    public sealed class CoreWebView2
    {
        // Each page starts with this: window is the global object, and document keeps the state
        // that the page actions below change.
        private const string PageScript = """
            var window = this;
            var __modal = false;
            var __listeners = [];
            var document = {
              readyState: 'loading',
              activeElement: null,
              querySelector: function(selector){ return __modal ? { selector: selector } : null; },
              addEventListener: function(type, listener, capture){
                __listeners.push({ type: type, listener: listener });
              }
            };
            function __dispatch(type){
              __listeners.forEach(function(l){
                if (l.type === type) { l.listener({ type: type, isTrusted: true }); }
              });
            }
            function __focus(tag){
              document.activeElement = tag ? { tagName: tag, isContentEditable: false } : null;
            }
            """;

        private readonly Control _view;
        private Engine _page = NewPage();

        internal CoreWebView2(Control view) => _view = view;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false));
                return;
            }
            var page = NewPage();
            _page = page;
            Source = uri;
            _view.Invalidate();
            // As in the browser, the page finishes loading after Navigate has returned.
            _view.BeginInvoke(new Action(() =>
            {
                page.Execute("document.readyState = 'complete';");
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true));
            }));
        }

        public void Reload() => Navigate(Source);

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            try
            {
                // The result comes back JSON-encoded, and undefined as null.
                var json = new JsonSerializer(_page).Serialize(_page.Evaluate(javaScript));
                return Task.FromResult(json.IsUndefined() ? "null" : json.ToString());
            }
            catch (Exception ex)
            {
                return Task.FromException<string>(ex);
            }
        }

        /// <summary>The user does something (click, keydown, scroll…): a trusted event of that
        /// type goes to the page's listeners.</summary>
        public void UserEvent(string type) => _page.Invoke("__dispatch", type);

        /// <summary>Focus moves to a field with this tag name (INPUT, TEXTAREA…), or to none.</summary>
        public void Focus(string tagName) => _page.Invoke("__focus", tagName);

        public void SetModalOpen(bool open) => _page.SetValue("__modal", open);

        /// <summary>A link asks for a new window. Unless a handler marks it handled, nothing
        /// opens, as the stand-in has no other windows.</summary>
        public void RequestNewWindow(string uri) =>
            NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(uri));

        /// <summary>A download starts; unless cancelled, the content is written to the path the
        /// handlers leave, which is returned.</summary>
        public string Download(string fileName, string content)
        {
            var e = new CoreWebView2DownloadStartingEventArgs(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads",
                fileName));
            DownloadStarting?.Invoke(this, e);
            if (!e.Cancel)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(e.ResultFilePath));
                File.WriteAllText(e.ResultFilePath, content);
            }
            return e.ResultFilePath;
        }

        public CoreWebView2PermissionState RequestPermission(string origin)
        {
            var e = new CoreWebView2PermissionRequestedEventArgs(origin);
            PermissionRequested?.Invoke(this, e);
            return e.State;
        }

        public void FailProcess(CoreWebView2ProcessFailedKind kind) =>
            ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs(kind));

        private static Engine NewPage()
        {
            var page = new Engine();
            page.Execute(PageScript);
            return page;
        }
    }
}
