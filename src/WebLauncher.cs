using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DrataVan
{
    // The web launcher: a WebView2 control showing index.html from the exe's embedded ui/ files.
    // The page posts its commands (play, repair, discord); the form posts the Updater's events,
    // readiness, errors and the server state back as JSON messages with a "type".
    public class WebLauncher : Form
    {
        readonly WebView2 _web = new WebView2 { Dock = DockStyle.Fill };
        readonly LauncherConfig _cfg = LauncherConfig.Load();
        readonly Updater _updater;
        bool _failed;

        public WebLauncher(string[] args)
        {
            Text = "DrataVan";
            ClientSize = new Size(960, 600);
            _updater = new Updater(_cfg);
            _updater.Status += text => Post(new { type = "status", text });
            _updater.Progress += (value, text) => Post(new { type = "progress", value, text });
            _updater.Bars += (label, file, total, text) => Post(new { type = "bars", label, file, total, text });
            _web.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = Path.Combine(LauncherConfig.DataDir, "webview") };
            _web.CoreWebView2InitializationCompleted += (_, __) => _web.CoreWebView2.WebMessageReceived += OnMessage;
            _web.NavigationCompleted += async (_, __) => { if (LauncherForm.AskUO(this, _cfg)) await Check(); else Close(); };
            Controls.Add(_web);
            _web.Source = new Uri(Path.Combine(Program.UnpackUi(), "index.html"));
        }

        void Post(object message) { _web.CoreWebView2?.PostWebMessageAsJson(new JavaScriptSerializer().Serialize(message)); }

        async void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            switch (e.TryGetWebMessageAsString())
            {
                case "play":
                    if (_failed) { await Check(); break; }
                    try { LauncherForm.Play(_updater); }
                    catch (Exception ex) { Post(new { type = "status", text = ex.Message }); }
                    break;
                case "repair":
                    await Run(async () => { _updater.ForgetChecks(); await _updater.UpdateAsync(); });
                    break;
                case "discord":
                    DiscordLink.OpenInvite();
                    break;
            }
        }

        Task Check() { return Run(async () => { if (await LauncherForm.StartUp(_updater)) Close(); }); }

        // The page disables Play and Repair on "busy"; "error" turns its Play into Try Again.
        async Task Run(Func<Task> work)
        {
            Post(new { type = "busy" });
            try
            {
                await work();
                _failed = false;
                Post(new { type = "ready" });
            }
            catch (Exception ex)
            {
                _failed = true;
                Post(new { type = "error", text = ex.Message });
            }
            Post(new { type = "server", online = await Updater.ServerOnline(_updater.ServerIp, _updater.ServerPort) });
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
