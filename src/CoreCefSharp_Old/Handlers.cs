/*
 * Six classes, each implementing one CefSharp handler interface and declaring no members of its
 * own.
 */
using CefSharp;

namespace quameVik.CoreCefSharp
{
    public class MenuHandler : IContextMenuHandler { }
    public class JsDialogHandler : IJsDialogHandler { }
    public class DownloadHandler : IDownloadHandler { }
    public class KeyboardHandler : IKeyboardHandler { }
    public class LifeSpanHandler : ILifeSpanHandler { }
    public class RenderProcessMessageHandler : IRenderProcessMessageHandler { }
}
