/*
 * Gives each test its own launcher data folder, UO folder and folder update source, and drives a
 * LauncherForm from the test thread. Shard points XDG_DATA_HOME at a fresh temp root, so
 * LauncherConfig.DataDir, which is recomputed on every access, resolves inside it. Publish writes
 * manifest.json and client.zip into that source. Window queues Application.Run onto one shared STA
 * thread, then reads private fields and raises clicks through Form.Invoke. The environment
 * variable and the UI thread are process-wide, so the assembly attribute runs tests one at a time.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using DrataVan;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrataVan.Tests
{
    // A fresh launcher data folder (XDG_DATA_HOME, which Mono's local application data follows),
    // a UO folder and a folder update source for one test.
    class Shard
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "dratavan-" + Guid.NewGuid().ToString("N"));
        public readonly string Source, Uo;
        public readonly LauncherConfig Cfg;

        public Shard()
        {
            // This must happen before anything reads DataDir, and it changes the variable for the
            // whole process.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Source = Path.Combine(Root, "source");
            Uo = Path.Combine(Root, "uo");
            Directory.CreateDirectory(Path.Combine(Source, "files"));
            Directory.CreateDirectory(Uo);
            File.WriteAllText(Path.Combine(Uo, "tiledata.mul"), "tiles");
            // The config is only built in memory; nothing is written to the data folder here.
            Cfg = new LauncherConfig { updateUrl = Source, uoPath = Uo };
        }

        public string ShardFile(string name) { return Path.Combine(LauncherConfig.DataDir, "ShardData", name); }
        public string ClientFile(string name) { return Path.Combine(LauncherConfig.DataDir, "ClassicUO", name); }

        // files/ with the named files, client.zip with the stand-in client, and their manifest.json.
        public Manifest Publish(int port, params string[] names)
        {
            var m = new Manifest { server = new ManifestServer { name = "Test", ip = "127.0.0.1", port = port } };
            foreach (var n in names)
            {
                var p = Path.Combine(Source, "files", n);
                File.WriteAllText(p, "data of " + n);
                // Size and hash come from the file just written, so the manifest matches what the
                // source holds.
                m.files.Add(new ManifestFile { name = n, size = new FileInfo(p).Length, sha256 = Updater.Sha256(p) });
            }
            var zip = Path.Combine(Source, "client.zip");
            // The zip holds the ClassicUO.exe found in the test's base directory, stored under
            // that name at the archive root.
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
                z.CreateEntryFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClassicUO.exe"), "ClassicUO.exe");
            m.client = new ManifestPackage { version = "1", file = "client.zip", size = new FileInfo(zip).Length, sha256 = Updater.Sha256(zip) };
            Save(m);
            return m;
        }

        public void Save(Manifest m) { File.WriteAllText(Path.Combine(Source, "manifest.json"), new JavaScriptSerializer().Serialize(m)); }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free loopback port, which is read back and released, so
            // nothing listens on it afterwards.
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // Polls for up to 30 s; a file read while the launcher writes it counts as not yet.
        public static void WaitUntil(Func<bool> done, string what)
        {
            Func<bool> now = () => { try { return done(); } catch (Exception) { return false; } };
            // 300 polls of 100 ms each make the 30 s limit. The final Assert calls done directly,
            // so an exception on the last try fails the test rather than being swallowed.
            for (int i = 0; i < 300 && !now(); i++) Thread.Sleep(100);
            Assert.True(done(), what);
        }
    }

    // A LauncherForm started as Main starts it, on the one UI thread that all windows of the test
    // run share (Mono's WinForms posts every await's continuation to the first UI thread).
    class Window : IDisposable
    {
        static readonly BlockingCollection<Action> Ui = new BlockingCollection<Action>();
        static Window()
        {
            // Each queued action is Application.Run and blocks this thread until its form closes,
            // so a second Window waits for the first one to be disposed.
            var t = new Thread(() => { foreach (var run in Ui.GetConsumingEnumerable()) run(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        public LauncherForm Form;
        readonly ManualResetEventSlim _done = new ManualResetEventSlim();

        public Window() : this(() => Application.Run(new LauncherForm())) { }
        public Window(Action run)
        {
            // _done is set even when run throws, so Dispose does not sit out its full wait.
            Ui.Add(() => { try { run(); } finally { _done.Set(); } });
            // The predicate stores the found form in Form as a side effect.
            Shard.WaitUntil(() => (Form = Application.OpenForms.OfType<LauncherForm>().FirstOrDefault()) != null, "the classic window opens");
        }

        public T Get<T>(string field)
        {
            // The private instance field is read on the form's own thread, through Invoke.
            return (T)Form.Invoke(new Func<object>(() => typeof(LauncherForm).GetField(field,
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Form)));
        }
        public string Text(string field) { return (string)Form.Invoke(new Func<object>(() => Get<Control>(field).Text)); }
        public void Click(string field) { Form.Invoke(new Action(() => Clicks(Get<Control>(field)))); }
        public static void Clicks(Control c)
        {
            // OnClick is protected, so reflection raises Click on any Control, including ones
            // without PerformClick.
            typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(c, new object[] { EventArgs.Empty });
        }

        // Waits until the work is done and the status line reads the text.
        public void WaitFor(string status)
        {
            // The status text alone is not enough; an enabled Play button is taken as the sign
            // that the work is over.
            Shard.WaitUntil(() => Text("_status") == status && Get<Control>("_play").Enabled, "status: " + status + ", now: " + Text("_status"));
        }

        public void Dispose()
        {
            Form.Invoke(new Action(Form.Close));
            // The wait gives up after 10 s if Application.Run has not returned.
            _done.Wait(10000);
        }
    }
}
