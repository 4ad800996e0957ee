/*
 * Hosts a CefSharp ChromiumWebBrowser inside a WinForms UserControl and re-raises its load, error,
 * title and navigation callbacks as this control's own events. The constructor sets defaults,
 * attaches handler objects, subscribes to the browser's events and binds two script objects, so
 * page script can push strings that come out through NewMessage. browser_WebNavigating stores the
 * subscriber's cancel decision in Cancel, and browser_WebNavigated copies it back and skips
 * Navigated when it is set. A static count of live instances lets the last disposed instance kill
 * every CefSharp.BrowserSubprocess process. An optional wait panel covers the browser while
 * loading, and with IsResized on, OnSizeChanged puts back the last non-zero size when the control
 * or its parent collapses to zero.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using CefSharp;
using CefSharp.Controls;

namespace quameVik.CoreCefSharp
{
    /// <summary>
    /// Built by browser_LoadError from the failed URL, the frame's URL and the numeric error code,
    /// with Cancel always passed as false.
    /// </summary>
    public class CefWebBrowserNavigateErrorEventArgs:EventArgs
    {
        public string UrlAddr { get; set; }
        public string Frame { get; set; }
        public int StatusCode { get; set; }
        public bool Cancel { get; set; }
        public CefWebBrowserNavigateErrorEventArgs(string urlStr,string frame,int code,bool cancel)
        {
            UrlAddr = urlStr;
            Frame = frame;
            StatusCode = code;
            Cancel = cancel;
        }
    }
    public class CefWebBrowserNavigatedEventArgs : EventArgs
    {
        public Uri Url { get; private set; }
        public CefWebBrowserNavigatedEventArgs(Uri url)
        {
            Url = url;
        }
    }
    /// <summary>
    /// A Navigating subscriber sets the inherited Cancel, and browser_WebNavigating copies it into
    /// the browser's own event arguments.
    /// </summary>
    public class CefWebBrowserNavigatingEventArgs : CancelEventArgs
    {
        public Uri Url { get; private set; }
        public string TargetFrameName { get; private set; }
        public CefWebBrowserNavigatingEventArgs(Uri url,string targetFrameName)
        {
            Url = url;
            TargetFrameName = targetFrameName;
        }
    }

    public class CefWebBrowser : UserControl
    {
        /// <summary>
        /// Used as the source name in every log call and returned by ToString.
        /// </summary>
        private const string __FILE_NAME__ = "CefWebBrowser.cs";
        
        /// <summary>
        /// Navigations to this address and to the one below are not reported through Navigating or
        /// Navigated.
        /// </summary>
        private const string __ABOUT_BLANK__ = "about:blank";
        private const string __JS_VOID__ = "javascript:void(0);";
        private IntPtr _browserHandle = IntPtr.Zero;
        private ChromiumWebBrowser _browser = null;
        private bool _firstLoading = true;
        /// <summary>
        /// Shared by all instances: incremented in the constructor and decremented in Dispose, both
        /// with Interlocked, so reaching zero means no instance is left.
        /// </summary>
        private static int _openBrowsers = 0;
        private bool _showLoading = false;
        /// <summary>
        /// Created lazily by ShowWait on the first request to show it, then only hidden or shown.
        /// </summary>
        private Panel _pnlWait = null;
        /// <summary>
        /// Bound to script under two names; the DeviceList setter writes its Status.
        /// </summary>
        private BoundJSObject _browserDeviceList = null;
        /// <summary>
        /// Bound asynchronously as TBWebView; its SendMessageEvent is routed through SendMessage to
        /// NewMessage.
        /// </summary>
        private BoundJSObject _browserJsMethod = null;
        private string _deviceList = "";
        private bool _scrollBarsEnabled = false;
        /// <summary>
        /// Last size recorded by OnSizeChanged, and zero until one is recorded; used to restore the
        /// size when IsResized is set.
        /// </summary>
        private int LastHeight = 0;
        private int LastWidth = 0;
        public delegate void NewMessageEventHandler(CefWebBrowser cweb,string message);
        public event NewMessageEventHandler NewMessage;
        public event EventHandler<CefWebBrowserNavigatedEventArgs> Navigated;
        public event EventHandler<CefWebBrowserNavigatingEventArgs> Navigating;
        public event EventHandler<CefWebBrowserNavigateErrorEventArgs> NavigateError;
        public event EventHandler<LoadingStateChangedEventArgs> LoadStateChanged;
        public event EventHandler<TitleChangedEventArgs> TitleChanged;
        /// <summary>
        /// A null, empty or whitespace urlStr leaves Url null, but urlStr is still handed unchanged
        /// to ChromiumWebBrowser.
        /// </summary>
        public CefWebBrowser(string urlStr="")
        {
            this.SuspendLayout();
            LoadingGif = Properties.Resources.pnl_loading;
            LoadingColor = Color.FromArgb(106,106,106);
            ShowProgress = true;
            ShowLoadingWait = false;
            ShowNavigateErrorPage = false;
            Tag = null;
            if (!string.IsNullOrWhiteSpace(urlStr)) Url = new Uri(urlStr);
            _browserDeviceList = new BoundJSObject();
            _browserJsMethod = new BoundJSObject();
            // Counted before the browser exists, so the matching decrement in Dispose stays paired
            // with this increment.
            System.Threading.Interlocked.Increment(ref _openBrowsers);

            _browser = new ChromiumWebBrowser(urlStr, null) 
            { 
                Dock = DockStyle.Fill ,
                AllowDragAndDrop = false,
                EnableContextMenu = false
            };
            //Disable Context menu in browser
            
            _browser.MenuHandler = new MenuHandler();
            _browser.JsDialogHandler = new JsDialogHandler();
            _browser.DownloadHandler = new DownloadHandler();
            _browser.KeyboardHandler = new KeyboardHandler();
            _browser.LifeSpanHandler = new LifeSpanHandler();
            _browser.RenderProcessMessageHandler = new RenderProcessMessageHandler();
            
            _browser.AddressChanged += browser_AddressChanged;
            _browser.ConsoleMessage += browser_ConsoleMessage;
            _browser.LoadingStateChanged += browser_LoadingStateChanged;
            _browser.LoadError += browser_LoadError;
            _browser.HandleCreated += browser_HandleCreated;
            _browser.IsBrowserInitializedChanged += browser_IsBrowserInitializedChanged;
            _browser.StatusMessage += browser_StatusMessage;
            _browser.TitleChanged += browser_TitleChanged;
            _browser.WebNavigated += browser_WebNavigated;
            _browser.WebNavigating += browser_WebNavigating;
            
            //Listen for OnMessage from javascript method
            _browser.RegisterJsObject("DeviceList", _browserDeviceList, false);
            // This name shares the object bound as DeviceList, so script sees the same Status
            // under either name.
            _browser.RegisterJsObject("SendMessage", _browserDeviceList, false);
            // The async binding lets script call into _browserJsMethod; messages it raises flow to
            // NewMessage via SendMessage.
            _browser.RegisterAsyncJsObject("TBWebView", _browserJsMethod, false);
            _browserJsMethod.SendMessageEvent += SendMessage;
            
            HasLoaded = false;
            this.Controls.Add(_browser);
            this.Dock = DockStyle.Fill;
            Visible = true;
            // Visible is set first because CreateControl creates a handle only for a visible
            // control, and InvokeOnUiThreadIfRequired drops work while no handle exists.
            this.CreateControl();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        
        /// <summary>
        /// Kills every process named CefSharp.BrowserSubprocess, giving each up to 200 ms to exit,
        /// and keeps re-querying until the name returns none; a failure on one process moves on to
        /// the next, and other errors are logged.
        /// </summary>
        private void KillProcess()
        {
            try
            {
                var lstProcess = Process.GetProcessesByName("CefSharp.BrowserSubprocess");
                while (!(lstProcess == null || lstProcess.Length == 0))
                {
                    foreach (Process p in lstProcess)
                    {
                        try
                        {
                            if (!p.HasExited)
                            {
                                p.Kill();
                                p.WaitForExit(200);
                            }
                        }
                        catch
                        {
                            continue;
                        }
                    }
                    // Re-queried so the loop ends only once no process with the name is listed any
                    // more.
                    lstProcess = Process.GetProcessesByName("CefSharp.BrowserSubprocess");
                }
            }
            catch (Exception e0)
            {
                CefSharp.LogContext.Log(e0, "KillProcess",__FILE_NAME__);
            }
        }
        protected override System.Drawing.Size DefaultSize
        {
            get { return new System.Drawing.Size(200, 100); }
        }

        /// <summary>
        /// The IsDisposed check keeps a second Dispose call from decrementing the shared count
        /// again; after that the browser is disposed and four of the events lose their subscribers.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            //Browser subprocesses are shared by every browser, so end them with the last one
            if (!IsDisposed && System.Threading.Interlocked.Decrement(ref _openBrowsers) == 0)
                KillProcess();
            _browser.Dispose();
            Navigated = null;
            NavigateError = null;
            Navigating = null;
            NewMessage = null;
            base.Dispose(disposing);
        }
        
        private bool IsImageUrl(string urlPath)
        {
            return (urlPath.EndsWith(".gif", StringComparison.OrdinalIgnoreCase) ||
                urlPath.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
                urlPath.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                urlPath.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                && !urlPath.ToLowerInvariant().Contains("/download?");
        }

        private void browser_AddressChanged(object sender, AddressChangedEventArgs e)
        {
            
        }
        private void browser_ConsoleMessage(object sender, ConsoleMessageEventArgs e)
        {
            
        }
        /// <summary>
        /// Keeps the inner browser's window handle once it is created.
        /// </summary>
        private void browser_HandleCreated(object sender, EventArgs e)
        {
            _browserHandle = _browser.Handle;
        }
        private void browser_IsBrowserInitializedChanged(object sender, IsBrowserInitializedChangedEventArgs e)
        {
            if (e.IsBrowserInitialized)
            {
            }
        }
        
        /// <summary>
        /// Logs the failure, then raises NavigateError; a subscriber's change to Cancel is not read
        /// back.
        /// </summary>
        private void browser_LoadError(object sender, CefSharp.LoadErrorEventArgs e)
        {
            CefSharp.LogContext.Log(e.ToString(), "LoadError",__FILE_NAME__);
            if (NavigateError != null)
            {
                CefWebBrowserNavigateErrorEventArgs arg = new CefWebBrowserNavigateErrorEventArgs(e.FailedUrl,e.Frame.Url,(int)e.ErrorCode,false);
                NavigateError(this,arg);
            }
        }
        private void browser_LoadingStateChanged(object sender, CefSharp.LoadingStateChangedEventArgs e)
        {
            // The panel is shown only while loading with ShowLoadingWait and _firstLoading both
            // true, and hidden otherwise; the call is marshalled because the browser may raise
            // this event off the control's thread.
            InvokeOnUiThreadIfRequired(this, () => ShowWait(e.IsLoading && ShowLoadingWait && _firstLoading));
            // Forwarded with the original sender, which is the inner browser rather than this
            // control.
            var handler = LoadStateChanged;
            if (handler != null)
                handler(sender, e);

        }
        /// <summary>
        /// The first show builds the panel at Width + 2*Left by Height + 2*Top, e.g. Left 5 and
        /// Width 200 give a width of 210; later calls only toggle it and bring it over the browser.
        /// </summary>
        private void ShowWait(bool show)
        {
            if (show && _pnlWait == null)
            {
                _pnlWait = new Panel { BackColor = LoadingColor, Size = new Size(this.Width + this.Left * 2, this.Height + this.Top * 2) };
                _pnlWait.Controls.Add(new PictureBox { Image = LoadingGif, SizeMode = PictureBoxSizeMode.CenterImage, Dock = DockStyle.Fill });
                this.Controls.Add(_pnlWait);
            }
            if (_pnlWait == null) return;
            _pnlWait.Visible = show;
            if (show) _pnlWait.BringToFront();
        }
        private void browser_StatusMessage(object sender, StatusMessageEventArgs e)
        {
            
        }
        private void browser_TitleChanged(object sender, TitleChangedEventArgs e)
        {
            // Copies the page title into the parent control's Text, such as a form caption, on the
            // UI thread.
            CefSharp.Controls.Internals.ControlExtensions.InvokeOnUiThreadIfRequired(this, () => this.Parent.Text = e.Title);

            var handler = this.TitleChanged;
            if (handler != null)
            {
                handler(sender, e);
            }
        }
        /// <summary>
        /// Repeats the decision that browser_WebNavigating stored in Cancel; when it is set,
        /// Navigated is not raised.
        /// </summary>
        private void browser_WebNavigated(object sender, WebNavigatedEventArgs e)
        {
            e.Cancel = Cancel;
            if (Cancel) return;
            try
            {
                // Uses the same filter as browser_WebNavigating; a URL that Uri cannot parse
                // throws, and the exception is logged.
                if (!string.IsNullOrEmpty(e.Url)
                    && !IsImageUrl(e.Url)
                    && !string.Equals(e.Url, __ABOUT_BLANK__, StringComparison.InvariantCultureIgnoreCase)
                    && !string.Equals(e.Url, __JS_VOID__, StringComparison.InvariantCultureIgnoreCase))
                {
                    var handler = Navigated;
                    if (handler != null)
                    {
                        CefWebBrowserNavigatedEventArgs arg = new CefWebBrowserNavigatedEventArgs(new Uri(e.Url));
                        handler(this, arg);
                    }
                }
            }
            catch (Exception e0)
            {
                CefSharp.LogContext.Log(e0, "webnavigated",__FILE_NAME__);
            }
        }
        /// <summary>
        /// Cancel is only updated for URLs that pass the filter, so a filtered URL leaves the
        /// previous value in place.
        /// </summary>
        private void browser_WebNavigating(object sender, WebNavigatingEventArgs e)
        {
            try
            {
                //If Navigating is cancel,there will be not any navigating to next page
                if (!string.IsNullOrEmpty(e.Url)
                    && !IsImageUrl(e.Url)
                    && !string.Equals(e.Url, __ABOUT_BLANK__, StringComparison.InvariantCultureIgnoreCase)
                    && !string.Equals(e.Url, __JS_VOID__, StringComparison.InvariantCultureIgnoreCase))
                {
                    var handler = Navigating;
                    if (handler != null)
                    {
                        // Frame.Name is passed as the target frame name.
                        CefWebBrowserNavigatingEventArgs arg = new CefWebBrowserNavigatingEventArgs(new Uri(e.Url), e.Frame.Name);
                        handler(this, arg);
                        e.Cancel = arg.Cancel;
                    }
                    // Stored so that the following browser_WebNavigated call applies the same
                    // decision.
                    Cancel = e.Cancel;
                }
            }
            catch (Exception e0)
            {
                CefSharp.LogContext.Log(e0, "webnavigating", __FILE_NAME__);
            }
        }

        /// <summary>
        /// Reads and writes the inner browser's name, and reads "WebBrowser" when there is no
        /// browser.
        /// </summary>
        public string Name
        {
            get
            {
                if (_browser != null)
                {
                    return _browser.Name;
                }
                return "WebBrowser";
            }
            set
            {
                if (_browser != null)
                {
                    _browser.Name = value;
                }
            }
        }
        public bool EnableContextMenu
        {
            get
            {
                if (_browser != null)
                    return _browser.EnableContextMenu;
                return false;
            }
            set
            {
                if (_browser != null)
                    _browser.EnableContextMenu = value;
            }
        }
        public bool AllowDragAndDrop
        {
            get
            {
                if (_browser != null)
                    return _browser.AllowDragAndDrop;
                return false;
            }
            set
            {
                if (_browser != null)
                    _browser.AllowDragAndDrop = value;
            }
        }

        public bool CanGoBack
        {
            get
            {
                if (_browser != null)
                    return _browser.CanGoBack;
                return false;
            }
        }
        public bool CanGoForward
        {
            get
            {
                if (_browser != null)
                    return _browser.CanGoForward;
                return false;
            }
        }
        /// <summary>
        /// Set only by the constructor and Navigate, not by the navigation events, so it can differ
        /// from the page shown.
        /// </summary>
        public Uri Url { get; set; }
        /// <summary>
        /// Hides the base property so the inner browser is shown and hidden together with the
        /// control.
        /// </summary>
        public new bool Visible
        {
            get { return base.Visible; }
            set 
            { 
                base.Visible = value;
                if(_browser!=null)_browser.Visible = value;
            }
        }
        /// <summary>
        /// Turns on the size-restore logic in OnSizeChanged.
        /// </summary>
        public bool IsResized { get; set; }
        public bool Cancel { get; set; }
        public bool ShowProgress { get; set; }
        /// <summary>
        /// Turning this off hides a visible wait panel at once instead of waiting for the next
        /// loading change.
        /// </summary>
        public bool ShowLoadingWait 
        {
            get { return _showLoading; }
            set
            {
                _showLoading = value;
                if (!value && _pnlWait != null && _pnlWait.Visible)
                    _pnlWait.Visible = false;
            }
        }
        public bool ShowNavigateErrorPage { get; set; }
        /// <summary>
        /// Only stored; a real change refreshes the browser, and setting the same value does
        /// nothing.
        /// </summary>
        public bool ScrollBarsEnabled
        {
            get { return _scrollBarsEnabled; }
            set
            {
                if (value == _scrollBarsEnabled)
                    return;
                _scrollBarsEnabled = value;
                _browser.Refresh();
            }
        }
        public Image LoadingGif { get; set; }
        public Font LoadingFont { get; set; }
        public Color LoadingColor { get; set; }
        public object Device { get; set; }
        public bool Jailbreaked { get; set; }
        public string SN { get; set; }
        public string UserInfo { get; set; }
        public string UserInfoEncode { get; set; }
        public bool IsConnected { get; set; }
        public string Client { get; set; }
        /// <summary>
        /// Status becomes 1 when the value starts with {"DeviceList" in any case, e.g.
        /// "{\"devicelist\":[]}", and 0 for anything else, including null or empty.
        /// </summary>
        public string DeviceList 
        {
            get { return _deviceList; }
            set 
            {
                _deviceList = value;
                if (!string.IsNullOrEmpty(_deviceList) && _deviceList.StartsWith("{\"DeviceList\"", StringComparison.OrdinalIgnoreCase))
                {
                    _browserDeviceList.Status = 1;
                }
                else
                    _browserDeviceList.Status = 0;
            }
        }
        /// <summary>
        /// Write-only; a folder that exists sets the log file to Cefweb_ followed by today's
        /// yyyyMMdd date and .txt, while a missing folder or any error is ignored.
        /// </summary>
        public string LogFolder
        { set {
            try
            {
                if (Directory.Exists(value))
                {
                    CefSharp.LogContext.SetLogFileName (Path.Combine(value, "Cefweb_" + DateTime.Now.ToString("yyyyMMdd") + ".txt"));
                }
            }
            catch { }        
        }  }
        public bool HasLoaded { get; set; }
        public new object Tag { get { return base.Tag; } set { base.Tag = value; } }

        public override string ToString()
        {
            return __FILE_NAME__;
        }

        /// <summary>
        /// Runs the resize handling before repainting, so a collapsed control or parent is restored
        /// first.
        /// </summary>
        public override void Refresh()
        {
            this.OnSizeChanged(new EventArgs());
            base.Refresh();
        }

        /// <summary>
        /// Without IsResized this only raises the base event. Otherwise a parent or control at zero
        /// width or height is set back to the recorded size, the current size is recorded, and when
        /// visible the base event is raised and the wait panel is resized to match.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            try
            {
                if (!IsResized) { base.OnSizeChanged(e); return; }
                if (this.Parent != null)
                {
                    if (this.Parent.Width == 0 || this.Parent.Height == 0)
                    {
                        // Returning here means no size has been recorded yet, so there is nothing
                        // to restore.
                        if (LastHeight == 0 || LastWidth == 0) return;
                        InvokeOnUiThreadIfRequired(this.Parent, () =>
                        {
                            this.Parent.Width = LastWidth;
                            this.Parent.Height = LastHeight;
                        });
                    }
                }
                if(this.Width==0||this.Height==0)
                {
                    if (LastHeight == 0 || LastWidth == 0) return;
                    InvokeOnUiThreadIfRequired(this, () =>
                    {
                        this.Height = LastHeight;
                        this.Width = LastWidth;
                    });
                }
                LastWidth = this.Width;
                LastHeight = this.Height;
                if (Visible)
                {
                    base.OnSizeChanged(e);
                    if (_pnlWait != null)
                    {
                        var w = this.Width + this.Left * 2;
                        var h = this.Height + this.Top * 2;
                        // Resizes only for a non-zero control size and when the computed panel
                        // size differs from the current one.
                        if (this.Width > 0 && this.Height > 0 && (_pnlWait.Width != w || _pnlWait.Height != h))
                        {
                            _pnlWait.Size = new Size(w, h);
                        }
                    }
                }
            }
            catch (Exception e0)
            {
                CefSharp.LogContext.Log(e0, "OnSizeChanged", __FILE_NAME__);
            }
        }
        public void GoBack()
        {
            if (_browser != null)
                _browser.Back();
        }
        public void GoForward()
        {
            if (_browser != null)
                _browser.Forward();
        }
        /// <summary>
        /// Url is updated only for a non-blank string, but the string is passed to Load either way.
        /// </summary>
        public void Navigate(string urlStr)
        {
            if (_browser != null)
            {
                if (!string.IsNullOrWhiteSpace(urlStr)) Url = new Uri(urlStr);
                _browser.Load(urlStr);
            }
        }
        /// <summary>
        /// Drops the action if the control is disposing, disposed or has no handle. Off its thread
        /// the action is queued with BeginInvoke and the checks run again, because the control may
        /// be disposed before the queued call runs. On its thread the action runs at once.
        /// </summary>
        public void InvokeOnUiThreadIfRequired(Control control,Action action)
        {
            if (control.Disposing || control.IsDisposed || !control.IsHandleCreated)
            {
                //No action
            }
            else if (control.InvokeRequired)
            {
                control.BeginInvoke((Action)(() =>
                {
                    if (control.Disposing || control.IsDisposed || !control.IsHandleCreated)
                    {
                        //No action
                    }
                    else
                    action();
                }));
            }
            else
            {
                action();
            }
        }
        /// <summary>
        /// Calls the named script function with the given arguments; Invoke waits until the call
        /// has been queued on the browser's thread, and any exception is logged.
        /// </summary>
        public void InvokeScript(string method, params object[] args)
        {
            if (_browser != null)
            {
                try
                {
                    _browser.Invoke(new MethodInvoker(() =>
                    {
                        _browser.ExecuteScriptAsync(method, args);
                    }));
                }
                catch (Exception e0)
                {
                    CefSharp.LogContext.Log(e0, "InvokeScript", __FILE_NAME__);
                }
            }

        }

        /// <summary>
        /// Raises NewMessage with this control as the sender when script sends a message through
        /// the bound object.
        /// </summary>
        private void SendMessage(string message)
        {
            if (NewMessage != null) NewMessage(this, message);
        }
        public static void EnableHighDPISupport()
        {
            CefSharp.Cef.EnableHighDPISupport();
        }

        /// <summary>
        /// Shuts down CEF for the whole process.
        /// </summary>
        public static void Shutdown()
        {
            CefSharp.Cef.Shutdown();
        }
    }
}
