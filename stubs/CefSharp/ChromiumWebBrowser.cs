// Stand-in for CefSharp's Chromium browser control: it reads the pages it is given (files, http(s), about:blank),
// runs their inline scripts with Jint and paints their title and address. It renders no HTML.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Jint;

namespace CefSharp.Controls
{
    public class ChromiumWebBrowser : Control
    {
        private readonly Dictionary<string, object> _jsObjects = new Dictionary<string, object>();
        private readonly List<string> _history = new List<string>();
        private readonly Frame _mainFrame = new Frame { Name = "" };
        private int _historyIndex = -1;
        private string _address;
        private string _title = "";
        private Engine _engine = new Engine();

        /// <summary>
        /// The request context is ignored here, unlike CefSharp, where it sets the browser's cache
        /// and preferences.
        /// </summary>
        public ChromiumWebBrowser(string address, object requestContext)
        {
            _address = address;
        }

        public bool AllowDragAndDrop { get; set; }
        public bool EnableContextMenu { get; set; }
        /// <summary>
        /// These handlers are only stored and never called in this stub, unlike CefSharp, which
        /// calls them for menus, dialogs, downloads, keys, popups and render process messages.
        /// </summary>
        public IContextMenuHandler MenuHandler { get; set; }
        public IJsDialogHandler JsDialogHandler { get; set; }
        public IDownloadHandler DownloadHandler { get; set; }
        public IKeyboardHandler KeyboardHandler { get; set; }
        public ILifeSpanHandler LifeSpanHandler { get; set; }
        public IRenderProcessMessageHandler RenderProcessMessageHandler { get; set; }
        public bool CanGoBack { get { return _historyIndex > 0; } }
        public bool CanGoForward { get { return _historyIndex < _history.Count - 1; } }

        public event EventHandler<AddressChangedEventArgs> AddressChanged;
        public event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event EventHandler<LoadErrorEventArgs> LoadError;
        public event EventHandler<IsBrowserInitializedChangedEventArgs> IsBrowserInitializedChanged;
        public event EventHandler<StatusMessageEventArgs> StatusMessage;
        public event EventHandler<TitleChangedEventArgs> TitleChanged;
        public event EventHandler<WebNavigatedEventArgs> WebNavigated;
        public event EventHandler<WebNavigatingEventArgs> WebNavigating;

        /// <summary>
        /// camelCaseJavascriptNames is ignored here, unlike CefSharp, which camel-cases the bound
        /// names when it is true.
        /// </summary>
        public void RegisterJsObject(string name, object objectToBind, bool camelCaseJavascriptNames)
        {
            _jsObjects[name] = objectToBind;
        }
        /// <summary>
        /// Binds the object the same way as RegisterJsObject, unlike CefSharp, whose async binding
        /// makes each bound method return a promise.
        /// </summary>
        public void RegisterAsyncJsObject(string name, object objectToBind, bool camelCaseJavascriptNames)
        {
            _jsObjects[name] = objectToBind;
        }

        /// <summary>
        /// Events here are raised on the control's UI thread, unlike CefSharp, which raises them on
        /// CEF threads.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            BeginInvoke((Action)(() =>
            {
                if (IsBrowserInitializedChanged != null)
                    IsBrowserInitializedChanged(this, new IsBrowserInitializedChangedEventArgs { IsBrowserInitialized = true });
                if (!string.IsNullOrEmpty(_address))
                    LoadPage(_address, -1);
            }));
        }

        public void Load(string url)
        {
            BeginInvoke((Action)(() => LoadPage(url, -1)));
        }
        public void Back()
        {
            if (CanGoBack)
                BeginInvoke((Action)(() => LoadPage(_history[_historyIndex - 1], _historyIndex - 1)));
        }
        public void Forward()
        {
            if (CanGoForward)
                BeginInvoke((Action)(() => LoadPage(_history[_historyIndex + 1], _historyIndex + 1)));
        }
        public void ExecuteScriptAsync(string method, params object[] args)
        {
            BeginInvoke((Action)(() => RunScript(() => _engine.Invoke(method, args))));
        }

        // historyIndex: the entry of the history that is loaded again, or -1 for a new one
        private void LoadPage(string url, int historyIndex)
        {
            var navigating = new WebNavigatingEventArgs { Url = url, Frame = _mainFrame };
            if (WebNavigating != null)
                WebNavigating(this, navigating);
            if (navigating.Cancel)
                return;
            if (url.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
            {
                // runs in the page that is loaded, as Chromium does
                RunScript(() => _engine.Execute(url.Substring("javascript:".Length)));
                OnWebNavigated(url);
                return;
            }
            OnLoadingStateChanged(true);
            string html;
            try
            {
                html = ReadPage(url);
            }
            catch (Exception e)
            {
                if (LoadError != null)
                    LoadError(this, new LoadErrorEventArgs { FailedUrl = url, Frame = _mainFrame, ErrorCode = ErrorCodeOf(e) });
                OnLoadingStateChanged(false);
                return;
            }
            if (historyIndex < 0)
            {
                _history.RemoveRange(_historyIndex + 1, _history.Count - _historyIndex - 1);
                _history.Add(url);
                historyIndex = _history.Count - 1;
            }
            _historyIndex = historyIndex;
            _address = _mainFrame.Url = url;
            var title = Regex.Match(html, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            _title = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value.Trim()) : url;
            Invalidate();
            if (TitleChanged != null)
                TitleChanged(this, new TitleChangedEventArgs { Title = _title });
            _engine = new Engine();
            foreach (var jsObject in _jsObjects)
                _engine.SetValue(jsObject.Key, jsObject.Value);
            foreach (Match script in Regex.Matches(html, "<script[^>]*>(.*?)</script>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
                RunScript(() => _engine.Execute(script.Groups[1].Value));
            OnWebNavigated(url);
            OnLoadingStateChanged(false);
        }

        private static string ReadPage(string url)
        {
            var uri = new Uri(url);
            if (uri.Scheme == "about")
                return "";
            if (uri.IsFile)
                return File.ReadAllText(uri.LocalPath);
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
                return client.DownloadString(uri);
        }

        private static CefErrorCode ErrorCodeOf(Exception e)
        {
            var web = e as WebException;
            if (e is FileNotFoundException || e is DirectoryNotFoundException)
                return CefErrorCode.FileNotFound;
            if (web != null && web.Status == WebExceptionStatus.ConnectFailure)
                return CefErrorCode.ConnectionRefused;
            if (web != null && web.Status == WebExceptionStatus.NameResolutionFailure)
                return CefErrorCode.NameNotResolved;
            return CefErrorCode.Failed;
        }

        private void RunScript(Action script)
        {
            try
            {
                script();
            }
            catch (Exception e)
            {
                if (ConsoleMessage != null)
                    ConsoleMessage(this, new ConsoleMessageEventArgs { Message = e.Message });
            }
        }

        private void OnWebNavigated(string url)
        {
            if (WebNavigated != null)
                WebNavigated(this, new WebNavigatedEventArgs { Url = url });
        }

        private void OnLoadingStateChanged(bool isLoading)
        {
            if (LoadingStateChanged != null)
                LoadingStateChanged(this, new LoadingStateChangedEventArgs { IsLoading = isLoading });
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, _title + Environment.NewLine + _address, Font, new Point(8, 8), ForeColor);
        }
    }
}
