/*
 * xUnit tests that drive the real launcher window the way a player would, through Program.Main or
 * a LauncherForm opened by the Window helper. Each test builds a fresh Shard, sets its config and
 * waits on the text of controls, which it looks up by their LauncherForm field names such as _play
 * and _server. Renaming those fields therefore breaks these tests. Waits poll until a condition
 * holds, because the work inside the form runs asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using DrataVan;
using Xunit;

namespace DrataVan.Tests
{
    // What a player does in the classic window, through Program.Main and LauncherForm.
    public class LauncherTests
    {
        /// <summary>
        /// Reads the client's settings.json into a dictionary, so booleans come back as bool values
        /// and can be compared with false directly.
        /// </summary>
        static Dictionary<string, object> Settings(Shard s)
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(s.ClientFile("settings.json")));
        }

        [Fact]
        public void Start_RemovesOldExeUnpacksLibsAndOpensTheClassicWindow()
        {
            var s = new Shard();
            // An empty updateUrl makes the start-up check fail with the no-source message, and
            // that failure turns Play into Try Again.
            s.Cfg.updateUrl = "";
            s.Cfg.Save();
            // A leftover .old file beside the launcher assembly, which Main must delete on start.
            string old = typeof(Program).Assembly.Location + ".old";
            File.WriteAllText(old, "previous launcher");
            using (var w = new Window(() => Program.Main(new string[0])))
            {
                w.WaitFor("No update source set yet (launcher.json).");
                Assert.Equal("Try Again", w.Text("_play"));
                Assert.False(File.Exists(old));
                Assert.True(File.Exists(Path.Combine(Program.LibDir, "Microsoft.Web.WebView2.Core.dll")));
            }
        }

        [Fact]
        public void StartupCheck_DownloadsWithProgressAndShowsTheServerOnline()
        {
            var s = new Shard();
            // Port 0 lets the system pick a free port; publishing that port as the server port
            // lets the server probe find it open.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            s.Publish(((IPEndPoint)server.LocalEndpoint).Port, "map0.mul", "hues.mul");
            s.Cfg.Save();
            using (var w = new Window())
            {
                w.WaitFor("Ready to play!");
                Assert.Equal("Play", w.Text("_play"));
                Assert.Equal("data of hues.mul", File.ReadAllText(s.ShardFile("hues.mul")));
                Assert.True(File.Exists(s.ClientFile("ClassicUO.exe")));
                Assert.Equal("Game client", w.Text("_fileText"));
                // A full total bar reads 1000, the result of Bar(1).
                Assert.Equal(1000, w.Get<System.Windows.Forms.ProgressBar>("_totalBar").Value);
                Shard.WaitUntil(() => w.Text("_server") == "Server online", "server shown online");
            }
            server.Stop();
        }

        [Fact]
        public void TryAgain_RunsTheCheckAgainAfterAnError()
        {
            var s = new Shard();
            // Nothing listens on a free port, so the server shows offline; with no source
            // published yet the check also fails.
            s.Cfg.serverPort = Shard.FreePort();
            s.Cfg.Save();
            using (var w = new Window())
            {
                Shard.WaitUntil(() => w.Text("_play") == "Try Again", "an unreachable source turns Play into Try Again");
                Shard.WaitUntil(() => w.Text("_server") == "Server offline", "server shown offline");
                // Publishing only after the failure shows that Try Again reruns the whole check
                // rather than launching the client.
                s.Publish(1, "map0.mul");
                w.Click("_play");
                w.WaitFor("Ready to play!");
                Assert.Equal("Play", w.Text("_play"));
            }
        }

        [Fact]
        public void Play_LaunchesTheClientAndScrubsItsSettingsWhenItExits()
        {
            var s = new Shard();
            s.Publish(2593, "map0.mul");
            s.Cfg.Save();
            using (var w = new Window())
            {
                w.WaitFor("Ready to play!");
                var settings = Settings(s);
                // A password with saveaccount false must be blanked on exit, while login_music
                // false must survive, because Play read it before launch.
                settings["password"] = "secret";
                settings["saveaccount"] = false;
                settings["login_music"] = false;
                File.WriteAllText(s.ClientFile("settings.json"), new JavaScriptSerializer().Serialize(settings));
                w.Click("_play");
                Shard.WaitUntil(() => File.Exists(s.ClientFile("ran.txt")), "the client ran");
                Assert.Contains("ip 127.0.0.1 port 2593", File.ReadAllText(s.ClientFile("ran.txt")));
                // Scrubbing happens in the Exited handler, after the client process ends, so the
                // test has to wait for it.
                Shard.WaitUntil(() => "".Equals(Settings(s)["password"]), "the password is scrubbed once the client exits");
                Assert.Equal(false, Settings(s)["login_music"]);
            }
        }

        [Fact]
        public void Repair_ForgetsTheChecksAndInstallsADamagedClientAgain()
        {
            var s = new Shard();
            s.Publish(2593, "map0.mul");
            s.Cfg.Save();
            using (var w = new Window())
            {
                w.WaitFor("Ready to play!");
                string exe = s.ClientFile("ClassicUO.exe"), good = Updater.Sha256(exe);
                File.WriteAllText(exe, "DAMAGED");                // the checks passed before still vouch for it
                // Repair has to hash the client again even though the earlier check trusted it.
                w.Click("_repair");
                Shard.WaitUntil(() => Updater.Sha256(exe) == good, "repair installs the client again");
                w.WaitFor("Ready to play!");
            }
        }

        [Fact]
        public void Discord_OpensTheInviteInTheDefaultBrowser()
        {
            var s = new Shard();
            string log = Path.Combine(s.Root, "browser.log");
            Environment.SetEnvironmentVariable("BROWSER", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "browser.sh"));
            Environment.SetEnvironmentVariable("BROWSER_LOG", log);
            // Together these variables send the default-browser launch to browser.sh and
            // BROWSER_LOG, so the test can read the link that was opened.
            Environment.SetEnvironmentVariable("XDG_DATA_DIRS", s.Root);   // no installed browser takes the link first
            // The link control is clicked on its own, without a form.
            Window.Clicks(new DiscordLink(SystemFonts.DefaultFont));
            Shard.WaitUntil(() => File.Exists(log) && File.ReadAllText(log).Trim() == DiscordLink.Invite, "the browser got the invite");
        }
    }
}
