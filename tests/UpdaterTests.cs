/*
 * xUnit tests that call the Updater directly, with no window. They pin down how the game folder is
 * found, which verified files stay trusted, which shard file names are refused and how a failed
 * download is cleaned up. They also cover the offline fallback to the cached manifest, when a
 * moveTo source is adopted and how the launcher replaces its own executable. Each test starts from
 * a fresh Shard, whose config the Updater reads.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using DrataVan;
using Xunit;

namespace DrataVan.Tests
{
    // The Updater's rules that updating and playing rest on.
    public class UpdaterTests
    {
        [Fact]
        public void FindUO_TakesTheSavedFolderOnlyWhenItHoldsUOFiles()
        {
            var s = new Shard();
            Assert.Equal(s.Uo, Updater.FindUO(s.Uo));
            // The source folder holds no game files until client.exe is written, and that one file
            // is enough for IsUOFolder.
            Assert.Null(Updater.FindUO(s.Source));
            File.WriteAllText(Path.Combine(s.Source, "client.exe"), "");
            Assert.True(Updater.IsUOFolder(s.Source));
        }

        [Fact]
        public async Task NeedsUpdate_TrustsOnlyFilesVerifiedAtTheirSizeAndTime()
        {
            var s = new Shard();
            s.Publish(2593, "map0.mul");
            var u = new Updater(s.Cfg);
            await u.LoadManifestAsync();
            Assert.True(u.NeedsUpdate());
            await u.UpdateAsync();
            Assert.False(u.NeedsUpdate());
            // Moving the write time forward by an hour ends the trust even though the bytes are
            // unchanged, because a check is tied to the file's size and time.
            File.SetLastWriteTimeUtc(s.ShardFile("map0.mul"), DateTime.UtcNow.AddHours(1));
            Assert.True(u.NeedsUpdate());
            await u.UpdateAsync();                 // hashed again, and trusted again
            Assert.False(u.NeedsUpdate());
        }

        [Fact]
        public async Task Update_RefusesShardFileNamesOutsideShardData()
        {
            var s = new Shard();
            var m = s.Publish(2593);
            // A name that climbs out of the shard data folder is refused by name alone, so its
            // size and hash are never used.
            m.files.Add(new ManifestFile { name = "../evil.mul", size = 1, sha256 = "00" });
            s.Save(m);
            var e = await Assert.ThrowsAsync<Exception>(() => new Updater(s.Cfg).UpdateAsync());
            Assert.Equal("../evil.mul is not a valid shard file name.", e.Message);
        }

        [Fact]
        public async Task Offline_PlaysFromTheCachedManifestOnlyWhenAllFilesAreHere()
        {
            var s = new Shard();
            s.Publish(2593, "map0.mul");
            await new Updater(s.Cfg).UpdateAsync();
            // With the source gone, a new Updater can only use the cached manifest and reports
            // Offline; once a listed file is missing, offline play fails.
            Directory.Delete(s.Source, true);
            var u = new Updater(s.Cfg);
            await u.UpdateAsync();
            Assert.True(u.Offline);
            File.Delete(s.ShardFile("map0.mul"));
            var e = await Assert.ThrowsAsync<Exception>(() => u.UpdateAsync());
            Assert.StartsWith("Can't reach the update server", e.Message);
        }

        [Fact]
        public async Task Fetch_RefusesADamagedDownloadAndKeepsNoPartOfIt()
        {
            var s = new Shard();
            var m = s.Publish(2593, "map0.mul");
            // The published file can't match this hash, so the download must be rejected.
            m.files[0].sha256 = new string('0', 64);
            s.Save(m);
            var e = await Assert.ThrowsAsync<Exception>(() => new Updater(s.Cfg).UpdateAsync());
            Assert.Equal("map0.mul came down damaged - press Play to try again.", e.Message);
            // Neither the final file nor its .part download may remain.
            Assert.False(File.Exists(s.ShardFile("map0.mul")) || File.Exists(s.ShardFile("map0.mul.part")));
        }

        [Fact]
        public async Task MoveTo_AdoptsTheNewSourceOnlyWhenItsManifestNamesAServer()
        {
            var s = new Shard();
            var m = s.Publish(2593, "map0.mul");
            // moveTo points at a free port, where the HttpListener below answers.
            string moved = "http://127.0.0.1:" + Shard.FreePort() + "/";
            m.moveTo = moved;
            s.Save(m);
            string portable = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.json");
            // Backslashes are doubled so a Windows path stays valid inside the JSON string.
            File.WriteAllText(portable, "{\"updateUrl\":\"" + s.Source.Replace("\\", "\\\\") + "\"}");
            var http = new HttpListener();
            http.Prefixes.Add(moved);
            http.Start();
            try
            {
                var served = new Manifest { clientVersion = "moved" };
                // Each GetContextAsync answers exactly one request, so one is queued before every
                // manifest load.
                _ = http.GetContextAsync().ContinueWith(t => Serve(t.Result, served));
                await new Updater(s.Cfg).LoadManifestAsync();
                // The first served manifest names no server, so the move is ignored and updateUrl
                // stays on the old source.
                Assert.Equal(s.Source, s.Cfg.updateUrl);

                // Now that the manifest names a server, the move is adopted: the manifest is read
                // from the new source and the new URL is saved both to the config and to the
                // portable launcher.json.
                served.server = new ManifestServer { name = "Moved" };
                _ = http.GetContextAsync().ContinueWith(t => Serve(t.Result, served));
                var u = new Updater(s.Cfg);
                await u.LoadManifestAsync();
                Assert.Equal("moved", u.Manifest.clientVersion);
                Assert.Equal(moved, LauncherConfig.Load().updateUrl);
                Assert.Contains(moved, File.ReadAllText(portable));
            }
            finally { http.Stop(); File.Delete(portable); }
        }

        /// <summary>
        /// Writes the serialised manifest as the response body and closes the response, which
        /// completes that one request.
        /// </summary>
        static void Serve(HttpListenerContext c, Manifest m)
        {
            byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(m));
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }

        [Fact]
        public async Task SelfUpdate_PutsTheNewerLauncherInPlaceOfItsOwnExe()
        {
            var s = new Shard();
            var m = s.Publish(2593);
            string fresh = Path.Combine(s.Source, "launcher.exe");
            // ClassicUO.exe from the test folder serves as the new launcher's content; its size
            // and hash go into the package entry.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClassicUO.exe"), fresh);
            m.launcher = new ManifestPackage { version = "99.0", file = "launcher.exe", size = new FileInfo(fresh).Length, sha256 = Updater.Sha256(fresh) };
            s.Save(m);
            var u = new Updater(s.Cfg);
            await u.LoadManifestAsync();
            string exe = typeof(Updater).Assembly.Location;
            try
            {
                // Version 99.0 equals the manifest version, so nothing happens; 0.1 is older, so
                // the executable is replaced and the previous one is kept as .old.
                Assert.False(await u.SelfUpdateAsync(new Version(99, 0)));
                Assert.True(await u.SelfUpdateAsync(new Version(0, 1)));
                Assert.Equal(Updater.Sha256(fresh), Updater.Sha256(exe));
                Assert.True(File.Exists(exe + ".old"));
            }
            finally
            {
                // Puts the test assembly back from .old, so later tests run against the original
                // file.
                if (File.Exists(exe + ".old")) { File.Delete(exe); File.Move(exe + ".old", exe); }
            }
        }
    }
}
