/*
 * Sample host that shows an 800×600 Form with one CefWebBrowser and prints its Navigated,
 * NavigateError and NewMessage events to the console. The browser opens the first argument, or
 * page.html beside the executable when no argument is given.
 */
using System;
using System.IO;
using System.Windows.Forms;
using quameVik.CoreCefSharp;

namespace Example
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            var url = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "page.html");
            CefWebBrowser.EnableHighDPISupport();
            var form = new Form { Width = 800, Height = 600 };
            var browser = new CefWebBrowser(url);
            browser.Navigated += (sender, e) => Console.WriteLine("Navigated: " + e.Url);
            browser.NavigateError += (sender, e) => Console.WriteLine("NavigateError: " + e.UrlAddr + " " + e.StatusCode);
            browser.NewMessage += (cweb, message) => Console.WriteLine("NewMessage: " + message);
            form.Controls.Add(browser);
            Application.Run(form);
            // Runs after Application.Run returns, when the form is closed.
            CefWebBrowser.Shutdown();
        }
    }
}
