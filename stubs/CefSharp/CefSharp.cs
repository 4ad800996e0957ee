// Stand-in for the CefSharp/Chromium engine: the types of CefSharp that CoreCefSharp uses.
using System;
using System.IO;
using System.Windows.Forms;

namespace CefSharp
{
    public interface IContextMenuHandler { }
    public interface IJsDialogHandler { }
    public interface IDownloadHandler { }
    public interface IKeyboardHandler { }
    public interface ILifeSpanHandler { }
    public interface IRenderProcessMessageHandler { }

    public enum CefErrorCode
    {
        Failed = -2,
        FileNotFound = -6,
        ConnectionRefused = -102,
        NameNotResolved = -105
    }

    public class Frame
    {
        public string Url { get; set; }
        public string Name { get; set; }
    }

    public class AddressChangedEventArgs : EventArgs { }
    public class StatusMessageEventArgs : EventArgs { }
    public class ConsoleMessageEventArgs : EventArgs
    {
        public string Message { get; set; }
    }
    public class TitleChangedEventArgs : EventArgs
    {
        public string Title { get; set; }
    }
    public class IsBrowserInitializedChangedEventArgs : EventArgs
    {
        public bool IsBrowserInitialized { get; set; }
    }
    public class LoadingStateChangedEventArgs : EventArgs
    {
        public bool IsLoading { get; set; }
    }
    public class LoadErrorEventArgs : EventArgs
    {
        public string FailedUrl { get; set; }
        public Frame Frame { get; set; }
        public CefErrorCode ErrorCode { get; set; }
        public override string ToString()
        {
            return FailedUrl + " (" + Frame.Url + "): " + ErrorCode + " " + (int)ErrorCode;
        }
    }
    public class WebNavigatingEventArgs : EventArgs
    {
        public string Url { get; set; }
        public Frame Frame { get; set; }
        public bool Cancel { get; set; }
    }
    public class WebNavigatedEventArgs : EventArgs
    {
        public string Url { get; set; }
        public bool Cancel { get; set; }
    }

    public static class Cef
    {
        // Chromium's process-wide switches: the stand-in runs in the host's own process and has none to set.
        public static void EnableHighDPISupport() { }
        /// <summary>
        /// Does nothing here, unlike CefSharp, where Cef.Shutdown shuts down the Chromium runtime
        /// and its subprocesses.
        /// </summary>
        public static void Shutdown() { }
    }

    public static class LogContext
    {
        private static string _fileName;
        public static void SetLogFileName(string fileName)
        {
            _fileName = fileName;
        }
        public static void Log(Exception e, string method, string file)
        {
            Log(e.ToString(), method, file);
        }
        public static void Log(string message, string method, string file)
        {
            if (_fileName != null)
                File.AppendAllText(_fileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + file + " " + method + ": " + message + Environment.NewLine);
        }
    }
}

namespace CefSharp.Controls.Internals
{
    public static class ControlExtensions
    {
        public static void InvokeOnUiThreadIfRequired(this Control control, Action action)
        {
            if (control.InvokeRequired)
                control.BeginInvoke(action);
            else
                action();
        }
    }
}
