using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DrataVan
{
    // The web launcher: a WebView2 control showing index.html from the exe's embedded ui/ files.
    public class WebLauncher : Form
    {
        readonly WebView2 _web = new WebView2 { Dock = DockStyle.Fill };

        public WebLauncher(string[] args)
        {
            Text = "DrataVan";
            ClientSize = new Size(960, 600);
            _web.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = Path.Combine(LauncherConfig.DataDir, "webview") };
            Controls.Add(_web);
            _web.Source = new Uri(Path.Combine(Program.UnpackUi(), "index.html"));
        }

        // True only when the WebView2 runtime answers, through the loader that UnpackLibs put in LibDir.
        public static bool RuntimeOk()
        {
            try
            {
                CoreWebView2Environment.SetLoaderDllFolderPath(Program.LibDir);
                return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
            }
            catch { return false; }
        }
    }
}
