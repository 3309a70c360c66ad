/*
 * Keeps a local copy of a shard's game files in step with an update source, which is either a web
 * address or a folder, and then starts the game client. LoadManifestAsync reads the manifest. It
 * falls back to a cached copy when the source can't be reached, and it can follow a moveTo
 * redirect. UpdateAsync then copies what it can from the player's existing install, verifies each
 * manifest file by size and SHA-256 through a hash cache kept across runs, downloads what differs
 * through Fetch, reinstalls the client zip when its version changes and rewrites the client's
 * settings.json. The shared LauncherConfig holds the paths, the server overrides, the installed
 * client version and the hash cache. Manifest must be loaded before NeedsUpdate, the server
 * properties or SelfUpdateAsync can give answers based on the manifest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Security.Cryptography;

namespace DrataVan
{
    public class Updater
    {
        /// <summary>
        /// Status carries one-line messages, and Progress carries an overall fraction from 0 to 1
        /// with a label.
        /// </summary>
        public event Action<string> Status;
        public event Action<double, string> Progress;
        /// <summary>
        /// Bars carries a caption, the current item's fraction, the overall fraction and a size
        /// text such as "120 MB / 800 MB".
        /// </summary>
        public event Action<string, double, double, string> Bars;
        /// <summary>
        /// Null until LoadManifestAsync sets it, and it may be replaced there by the manifest found
        /// at a moveTo address.
        /// </summary>
        public Manifest Manifest { get; private set; }
        /// <summary>
        /// True when the manifest came from manifest-cache.json because the update source could not
        /// be read.
        /// </summary>
        public bool Offline { get; private set; }

        /// <summary>
        /// One client shared by every instance, built once by CreateHttp, which also sets the
        /// process-wide TLS protocols before any request is made.
        /// </summary>
        static readonly HttpClient Http = CreateHttp();
        readonly LauncherConfig _cfg;

        public Updater(LauncherConfig cfg) { _cfg = cfg; }

        static string CachePath { get { return Path.Combine(LauncherConfig.DataDir, "manifest-cache.json"); } }

        static HttpClient CreateHttp()
        {
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13; // TLS 1.2 and 1.3
            var c = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
            c.DefaultRequestHeaders.UserAgent.ParseAdd("DrataVanLauncher/0.1");
            return c;
        }

        /// <summary>
        /// Any updateUrl starting with "http", which covers "https", is fetched over HTTP; anything
        /// else is treated as a folder path.
        /// </summary>
        bool IsWeb { get { return _cfg.updateUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase); } }

        /// <summary>
        /// Turns a manifest-relative path into a URL or a file path. With a folder source of
        /// D:\share and no filesBase, "files/map0.mul" becomes D:\share\files\map0.mul. Web sources
        /// get forward slashes joined onto the base with one "/".
        /// </summary>
        string Source(string rel)
        {
            var baseU = _cfg.updateUrl;
            // The "files/" prefix is dropped only when filesBase is set, so without it large files
            // are looked up under files/ at the normal source.
            if (rel.StartsWith("files/")) // big files may live on their own host
            {
                if (!string.IsNullOrEmpty(Manifest?.filesBase))
                {
                    baseU = Manifest.filesBase;
                    rel = rel.Substring(6);
                }
            }
            return baseU.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? baseU.TrimEnd('/') + "/" + rel.Replace('\\', '/')
                : Path.Combine(baseU, rel.Replace('/', '\\'));
        }

        public async System.Threading.Tasks.Task<Manifest> LoadManifestAsync()
        {
            // Checked first because Source and IsWeb both read updateUrl.
            if (string.IsNullOrWhiteSpace(_cfg.updateUrl))
                throw new Exception("No update source set yet (launcher.json).");

            // A failed read is caught only when a cache file exists; with no cache the original
            // exception reaches the caller.
            string json;
            try
            {
                json = IsWeb
                    ? await Http.GetStringAsync(Source("manifest.json"))
                    : File.ReadAllText(Source("manifest.json"));
                Offline = false;
                // The cache is rewritten after every successful read so a later offline start sees
                // the newest manifest; a failed write is ignored.
                try { Directory.CreateDirectory(LauncherConfig.DataDir); File.WriteAllText(CachePath, json); }
                catch { }
            }
            catch when (File.Exists(CachePath))
            {
                // can't reach the update source - play from the last copy of
                // the manifest we saw, offline
                json = File.ReadAllText(CachePath);
                Offline = true;
            }
            // The length limit is raised so a large manifest is not rejected by the serializer's
            // default limit.
            var ser = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
            Manifest = ser.Deserialize<Manifest>(json);
            if (Offline) return Manifest;  // offline: the rest can wait

            // moveTo: the update source has moved.  Fetch the manifest at the
            // new address and, if it is valid, switch over to it for good.
            var moveTo = Manifest?.moveTo;
            // The move is followed only when moveTo is an http(s) address that differs from the
            // current source, ignoring case and a trailing slash, so a manifest that names its own
            // address does nothing.
            if (!string.IsNullOrWhiteSpace(moveTo) && moveTo.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(moveTo.TrimEnd('/'), _cfg.updateUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var newJson = await Http.GetStringAsync(moveTo.TrimEnd('/') + "/manifest.json");
                    var adopted = ser.Deserialize<Manifest>(newJson);
                    // Only a manifest with a server section is adopted; otherwise the old source
                    // and manifest stay in use. The cache file still holds the old manifest until
                    // the next successful load from the new address.
                    if (adopted?.server != null)
                    {
                        // The new address is saved in the config and also passed to
                        // SetPortableUpdateUrl.
                        _cfg.updateUrl = moveTo;                                      // remember it for next launch
                        _cfg.Save();
                        LauncherConfig.SetPortableUpdateUrl(moveTo);
                        Manifest = adopted;
                    }
                }
                catch { /* new address unreachable right now - try later */ }
            }
            return Manifest;
        }

        /// <summary>
        /// Builds candidate folders in priority order: the saved path, then registry install
        /// values, then default install folders. Returns the first one IsUOFolder accepts, or null
        /// if none does.
        /// </summary>
        public static string FindUO(string saved)
        {
            var candidates = new List<string>();
            if (!string.IsNullOrEmpty(saved)) candidates.Add(saved);

            // EA / Origin installers register here
            foreach (var key in new[] {
                @"SOFTWARE\WOW6432Node\Electronic Arts\EA Games\Ultima Online Classic",
                @"SOFTWARE\Electronic Arts\EA Games\Ultima Online Classic",
                @"SOFTWARE\WOW6432Node\Origin Worlds Online\Ultima Online\1.0",
                @"SOFTWARE\Origin Worlds Online\Ultima Online\1.0" })
            {
                try
                {
                    // A missing key gives a null k, which the ?. below tolerates; access errors
                    // are swallowed so one bad key does not stop the search.
                    using (var k = Registry.LocalMachine.OpenSubKey(key))
                    {
                        foreach (var v in new[] { "InstallDir", "ExePath", "Install Dir" })
                        {
                            string p = k?.GetValue(v) as string;
                            if (!string.IsNullOrEmpty(p))
                                candidates.Add(p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                                    ? Path.GetDirectoryName(p) : p);
                        }
                    }
                }
                catch { }
            }

            var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            candidates.Add(Path.Combine(pf86, "Electronic Arts", "Ultima Online Classic"));
            candidates.Add(Path.Combine(pf, "Electronic Arts", "Ultima Online Classic"));
            candidates.Add(@"C:\Ultima Online Classic");

            return candidates.FirstOrDefault(IsUOFolder);
        }

        /// <summary>
        /// A folder counts as a game install if it exists and holds tiledata.mul or client.exe.
        /// </summary>
        public static bool IsUOFolder(string p)
        {
            return !string.IsNullOrEmpty(p) && Directory.Exists(p) &&
                   (File.Exists(Path.Combine(p, "tiledata.mul")) || File.Exists(Path.Combine(p, "client.exe")));
        }

        /// <summary>
        /// Both folders sit under gamePath, so changing gamePath moves the shard data and the
        /// client together.
        /// </summary>
        public string ShardData { get { return Path.Combine(_cfg.gamePath, "ShardData"); } }
        public string ClientDir { get { return Path.Combine(_cfg.gamePath, "ClassicUO"); } }

        public async System.Threading.Tasks.Task UpdateAsync()
        {
            // always look at the server, but never let it hold up playing when
            // the files are already here - the last manifest seen is cached
            // (manifest-cache.json) for exactly this
            var m = await LoadManifestAsync();
            Directory.CreateDirectory(ShardData);

            // The offline readiness test only checks that the client exe and every manifest file
            // exist; sizes and hashes are not checked here.
            if (Offline)
            {
                // no server, play what's here - or say so, but only when
                // there is nothing to run with
                bool ready = File.Exists(Path.Combine(ClientDir, "ClassicUO.exe")) &&
                             !m.files.Any(f => !File.Exists(Path.Combine(ShardData, f.name)));
                if (!ready) throw new Exception("Can't reach the update server, and the game files are not all here yet. Check your internet and press Try Again.");
                WriteClientSettings();
                if (Status != null) Status("Ready to play!");
                return;
            }

            // their own files win: anything in the Ultima Online install
            // folder that is missing here or differs in size is copied across,
            // so turning a shard on costs no re-download.
            string src = _cfg.uoPath;
            // Files the manifest supplies are left out of the copy, so their versions always come
            // from the update source.
            var ours = new HashSet<string>(m.files.Select(f => f.name), StringComparer.OrdinalIgnoreCase);
            // The relative name is the path minus the source prefix and its separator. For src
            // "C:\UO\", the trimmed prefix "C:\UO" has length 5, so "C:\UO\art.mul" gives
            // "art.mul". A file is copied when it is missing from ShardData or its size differs.
            // GetFiles throws if uoPath does not exist.
            var have = Directory.GetFiles(src, "*", SearchOption.AllDirectories)
                .Where(f => !ours.Contains(f.Substring(src.TrimEnd('\\').Length + 1)))
                .Where(f => !File.Exists(Path.Combine(ShardData, f.Substring(src.TrimEnd('\\').Length + 1))) ||
                            new FileInfo(Path.Combine(ShardData, f.Substring(src.TrimEnd('\\').Length + 1))).Length != new FileInfo(f).Length)
                .ToList();
            if (have.Count > 0)
            {
                if (Status != null) Status("Copying Ultima Online files (first time only)...");
                // The total is summed up front so the overall fraction can be reported during each
                // copy.
                long total = have.Sum(f => new FileInfo(f).Length), done = 0;
                foreach (var f in have)
                {
                    var name = f.Substring(src.TrimEnd('\\').Length + 1);
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(ShardData, name)));
                    long size = new FileInfo(f).Length;
                    await CopyWithProgress(f, Path.Combine(ShardData, name), b =>
                    {
                        // Math.Max(1, ...) keeps the division defined when the total or a file
                        // size is zero.
                        if (Progress != null) Progress((done + b) / (double)Math.Max(1, total), name);
                        if (Bars != null) Bars("Copying " + name,
                            b / (double)Math.Max(1, size),
                            (done + b) / (double)Math.Max(1, total),
                            Mb(done + b) + " / " + Mb(total));
                    });
                    done += new FileInfo(f).Length;
                }
            }

            if (Status != null) Status("Checking shard files...");

            // Manifest files are checked in order. The reported fraction uses i before each check,
            // so it peaks at (n-1)/n, and the final 1 comes only when the run finishes.
            var need = new List<ManifestFile>();
            for (int i = 0; i < m.files.Count; i++)
            {
                var f = m.files[i];
                var path = InShardData(f.name);
                // Each check runs on a pool thread so a hash of a large file does not block the
                // caller.
                if (Progress != null) Progress(i / (double)m.files.Count, f.name);
                if (Bars != null) Bars("Checking " + f.name, 1, i / (double)m.files.Count,
                    (i + 1) + " / " + m.files.Count);
                // verification runs off the UI thread
                if (!await System.Threading.Tasks.Task.Run(() => Matches(path, f.name, f.size, f.sha256))) need.Add(f);
            }

            if (need.Count > 0)
            {
                // The download total comes from the manifest sizes, not from bytes actually
                // received.
                long total = need.Sum(f => f.size), done = 0;
                foreach (var f in need)
                {
                    if (Status != null) Status("Downloading shard files (" + (need.IndexOf(f) + 1) + "/" + need.Count + ")...");
                    // Fetch checks the hash before moving the file into place, which is why
                    // Remember below can record it without hashing again.
                    await Fetch("files/" + f.name, InShardData(f.name), f.sha256, b =>
                    {
                        if (Progress != null) Progress((done + b) / (double)Math.Max(1, total), f.name + "  " + Mb(done + b) + " / " + Mb(total));
                        if (Bars != null) Bars(f.name, b / (double)Math.Max(1, f.size), (done + b) / (double)Math.Max(1, total), Mb(done + b) + " / " + Mb(total));
                    });
                    done += f.size;
                    Remember(InShardData(f.name), f.name, f.sha256);   // no second check - the transfer was verified
                }
            }

            // the game client itself
            if (m.client != null && (_cfg.installedClient != m.client.version ||
                                     !File.Exists(Path.Combine(ClientDir, "ClassicUO.exe"))))
            {
                // The client is reinstalled when the installed version differs from the manifest's
                // or when the exe is missing.
                if (Status != null) Status("Installing the game client...");
                // The zip is staged in DataDir and deleted once it has been extracted.
                var zip = Path.Combine(LauncherConfig.DataDir, "client.zip");
                await Fetch(m.client.file, zip, m.client.sha256, b =>
                {
                    if (Progress != null) Progress(b / (double)Math.Max(1, m.client.size), "ClassicUO");
                    if (Bars != null) Bars("Game client", b / (double)Math.Max(1, m.client.size), b / (double)Math.Max(1, m.client.size), Mb(b) + " / " + Mb(m.client.size));
                });
                // Only top-level files of ClientDir are deleted; subfolders stay, and extraction
                // overwrites whatever it writes into them.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    // clear the previous client, but keep the player's own settings
                    if (Directory.Exists(ClientDir))
                        foreach (var f in Directory.GetFiles(ClientDir))
                            if (!string.Equals(Path.GetFileName(f), "settings.json", StringComparison.OrdinalIgnoreCase))
                                try { File.Delete(f); } catch { }
                    using (var z = ZipFile.OpenRead(zip))
                        foreach (var e in z.Entries)
                        {
                            // Entries whose resolved path lands outside ClientDir are skipped, and
                            // names ending in "/" are created as folders.
                            var dest = Path.GetFullPath(Path.Combine(ClientDir, e.FullName));
                            if (!dest.StartsWith(Path.GetFullPath(ClientDir), StringComparison.OrdinalIgnoreCase)) continue;
                            if (e.FullName.EndsWith("/")) Directory.CreateDirectory(dest);
                            else { Directory.CreateDirectory(Path.GetDirectoryName(dest)); e.ExtractToFile(dest, true); }
                        }
                });
                File.Delete(zip);
                // Stored in the config and persisted by the Save call below.
                _cfg.installedClient = m.client.version;
            }

            // Settings are rewritten on every run so the server address and data folder always
            // follow the current manifest and overrides.
            WriteClientSettings();
            _cfg.Save();
            if (Progress != null) Progress(1, "");
            if (Status != null) Status("Ready to play!");
        }

        /// <summary>
        /// Divides by 1048576 bytes per MB and rounds to a whole number, so 1572864 bytes gives "2
        /// MB".
        /// </summary>
        static string Mb(long b) { return (b / 1048576.0).ToString("0") + " MB"; }

        // instant startup: everything already verified on a previous run, so the
        // launcher can show the game button the moment it opens instead of counting
        // files first.  Cheap check - size/time checks mostly, hashes from cache.
        public bool NeedsUpdate()
        {
            // nothing has been seen yet (first ever run, no internet) - the full
            // updater has to go and find out
            var m = Manifest;
            // With no manifest or no valid install folder, nothing can be judged, so the full
            // update is requested.
            if (m == null || !IsUOFolder(_cfg.uoPath)) return true;

            if (m.client != null)
                if (_cfg.installedClient != m.client.version ||
                    !File.Exists(Path.Combine(ClientDir, "ClassicUO.exe")))
                    return true;

            foreach (var f in m.files)
            {
                var p = Path.Combine(ShardData, f.name);
                if (!File.Exists(p)) return true;
                var fi = new FileInfo(p);
                if (fi.Length != f.size) return true;
                // Cache entries read "length|lastWriteTicks|sha256", so any change to the size,
                // the timestamp or the expected hash forces a full check.
                if (!_cfg.hashCache.TryGetValue(f.name, out var cached) ||
                    cached != fi.Length + "|" + fi.LastWriteTimeUtc.Ticks + "|" + f.sha256)
                    return true;                                  // not yet verified -> full check
            }
            // Reached only when the client version matches and every file's size and cache entry
            // agree with the manifest.
            return false;
        }

        /// <summary>
        /// Returns true for a file that exists, has the expected size and either has a matching
        /// cache entry or hashes to sha. A successful hash is written to the cache under a lock on
        /// _cfg because this runs on a pool thread.
        /// </summary>
        bool Matches(string path, string name, long size, string sha)
        {
            if (!File.Exists(path)) return false;
            var fi = new FileInfo(path);
            if (fi.Length != size) return false;
            // The key uses the file's actual length and modification time, so touching or
            // replacing the file invalidates its entry.
            string key = fi.Length + "|" + fi.LastWriteTimeUtc.Ticks + "|";
            if (_cfg.hashCache.TryGetValue(name, out var cached) && cached == key + sha) return true;
            var h = Sha256(path);                                  // slow path, runs off the UI thread
            if (!string.Equals(h, sha, StringComparison.OrdinalIgnoreCase)) return false;
            lock (_cfg) _cfg.hashCache[name] = key + h;            // remember across runs
            return true;
        }

        /// <summary>
        /// Resolves a manifest name under ShardData and throws if the result falls outside it. The
        /// root gets a trailing separator so that a sibling such as "ShardData2" does not pass the
        /// prefix test.
        /// </summary>
        string InShardData(string name)
        {
            var root = Path.GetFullPath(ShardData).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine(ShardData, name));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new Exception(name + " is not a valid shard file name.");
            return full;
        }

        void Remember(string path, string name, string sha)        // verified in transit - no second read
        {
            // Writes an entry in the same format that Matches and NeedsUpdate compare against,
            // using the timestamp the file has after its move into place.
            var fi = new FileInfo(path);
            _cfg.hashCache[name] = fi.Length + "|" + fi.LastWriteTimeUtc.Ticks + "|" + sha;
        }

        /// <summary>
        /// Returns 64 lowercase hex characters; comparisons elsewhere ignore case.
        /// </summary>
        public static string Sha256(string path)
        {
            using (var fs = File.OpenRead(path))
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(fs).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Writes to dest plus ".part", checks the hash when one is given, then replaces dest. An
        /// empty sha skips the check. On a mismatch the .part file is deleted and an exception is
        /// thrown. HTTP error codes throw from EnsureSuccessStatusCode.
        /// </summary>
        async System.Threading.Tasks.Task Fetch(string rel, string dest, string sha, Action<long> progress)
        {
            var tmp = dest + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            var src = Source(rel);
            if (src.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                // ResponseHeadersRead lets the body stream to disk instead of being buffered whole
                // in memory first.
                using (var resp = await Http.GetAsync(src, HttpCompletionOption.ResponseHeadersRead))
                {
                    resp.EnsureSuccessStatusCode();
                    using (var s = await resp.Content.ReadAsStreamAsync())
                    using (var o = File.Create(tmp))
                        await CopyStream(s, o, progress);
                }
            }
            else
            {
                await CopyWithProgress(src, tmp, progress);
            }
            if (!string.IsNullOrEmpty(sha))
            {
                var got = await System.Threading.Tasks.Task.Run(() => Sha256(tmp));
                if (!string.Equals(got, sha, StringComparison.OrdinalIgnoreCase)) { File.Delete(tmp); throw new Exception(Path.GetFileName(dest) + " came down damaged - press Play to try again."); }
            }
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(tmp, dest);
        }

        /// <summary>
        /// Both streams use 1 MiB buffers and async I/O. FileShare.ReadWrite lets the source be
        /// read while another process still has it open.
        /// </summary>
        static async System.Threading.Tasks.Task CopyWithProgress(string from, string to, Action<long> progress)
        {
            using (var input = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1048576, true))
            using (var output = new FileStream(to, FileMode.Create, FileAccess.Write, FileShare.None, 1048576, true))
                await CopyStream(input, output, progress);
        }

        /// <summary>
        /// Progress is throttled to roughly ten calls a second. The call after the loop always
        /// reports the final total, which is 0 for an empty input.
        /// </summary>
        static async System.Threading.Tasks.Task CopyStream(Stream input, Stream output, Action<long> progress)
        {
            var buf = new byte[1048576];
            long total = 0;
            var sw = Stopwatch.StartNew();
            int n;
            while ((n = await input.ReadAsync(buf, 0, buf.Length)) > 0)
            {
                await output.WriteAsync(buf, 0, n);
                total += n;
                if (sw.ElapsedMilliseconds > 100) { progress(total); sw.Restart(); }   // at most ten updates a second
            }
            progress(total);
        }

        /// <summary>
        /// A configured IP wins, then the manifest's server IP, then the loopback address.
        /// </summary>
        public string ServerIp
        {
            get
            {
                if (!string.IsNullOrEmpty(_cfg.serverIp)) return _cfg.serverIp;
                return Manifest?.server?.ip ?? "127.0.0.1";
            }
        }

        /// <summary>
        /// A positive configured port wins, then a positive manifest port, then 2593. A missing
        /// server makes the lifted comparison false.
        /// </summary>
        public int ServerPort
        {
            get
            {
                if (_cfg.serverPort > 0) return _cfg.serverPort;
                return Manifest?.server?.port > 0 ? Manifest.server.port : 2593;
            }
        }

        /// <summary>
        /// Merges into the existing settings.json so other keys survive, and an unreadable file is
        /// replaced by a fresh dictionary. The file is written as UTF-8 without a byte-order mark.
        /// </summary>
        void WriteClientSettings()
        {
            string path = Path.Combine(ClientDir, "settings.json");
            var ser = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
            Dictionary<string, object> s;
            try
            {
                s = File.Exists(path)
                    ? ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(path))
                    : new Dictionary<string, object>();
            }
            catch { s = new Dictionary<string, object>(); }
            s["ip"] = ServerIp;
            s["port"] = ServerPort;
            s["ultimaonlinedirectory"] = ShardData;
            // These fallbacks apply when the manifest lacks the value.
            s["clientversion"] = Manifest?.clientVersion ?? "7.0.117.33";
            s["last_server_name"] = Manifest?.server?.name ?? "UO Unbroken";
            s["autologin"] = false;
            // The plugin list is replaced as a whole by this single entry.
            s["plugins"] = new object[] { Path.Combine(ClientDir, "Data", "Plugins", "Razor", "Razor.exe") };
            Directory.CreateDirectory(ClientDir);
            File.WriteAllText(path, ser.Serialize(s), new System.Text.UTF8Encoding(false));
        }

        /// <summary>
        /// Starts the client through the shell and returns nothing; the overload below passes
        /// arguments without the shell and returns the Process.
        /// </summary>
        public void Launch()
        {
            Process.Start(new ProcessStartInfo(Path.Combine(ClientDir, "ClassicUO.exe"))
            { WorkingDirectory = ClientDir, UseShellExecute = true });
        }

        public Process Launch(string args)
        {
            return Process.Start(new ProcessStartInfo(Path.Combine(ClientDir, "ClassicUO.exe"), args)
            { WorkingDirectory = ClientDir, UseShellExecute = false });
        }

        /// <summary>
        /// Edits settings.json only when it already exists, and any error is ignored. Autologin is
        /// always turned off, and a null loginMusic is stored as true.
        /// </summary>
        public void ScrubClientSettings(bool keepPassword, object loginMusic)
        {
            string path = Path.Combine(ClientDir, "settings.json");
            try
            {
                if (!File.Exists(path)) return;
                var ser = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                var s = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
                s["autologin"] = false;
                if (!keepPassword) s["password"] = "";
                s["ip"] = ServerIp;
                s["port"] = ServerPort;
                s["last_server_name"] = Manifest?.server?.name ?? "UO Unbroken";
                s["login_music"] = loginMusic ?? true;
                File.WriteAllText(path, ser.Serialize(s), new System.Text.UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the file is missing or unreadable or the key is absent.
        /// </summary>
        public object ReadClientSetting(string key)
        {
            try
            {
                string path = Path.Combine(ClientDir, "settings.json");
                object value;
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path))
                    .TryGetValue(key, out value) ? value : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// After this, NeedsUpdate returns true, and the next UpdateAsync hashes every file again
        /// and reinstalls the client.
        /// </summary>
        public void ForgetChecks()
        {
            _cfg.hashCache.Clear();
            _cfg.installedClient = "";
            _cfg.Save();
        }

        /// <summary>
        /// Returns true only when a newer launcher was downloaded, swapped in and started.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> SelfUpdateAsync(Version current)
        {
            var l = Manifest?.launcher;
            Version latest;
            // Nothing happens offline, without a launcher entry or file, with an unparsable
            // version, or when the manifest's version is not newer than current.
            if (Offline || l == null || string.IsNullOrEmpty(l.file) ||
                !Version.TryParse(l.version ?? "", out latest) || latest <= current)
                return false;

            string exe = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string tmp = exe + ".new";
            string old = exe + ".old";
            try
            {
                if (Status != null) Status("Updating the launcher...");
                await Fetch(l.file, tmp, l.sha256, b =>
                {
                    if (Bars != null) Bars("New launcher", b / (double)Math.Max(1, l.size), b / (double)Math.Max(1, l.size), "");
                });
                // Swap order: remove any earlier .old, move the running exe aside to .old, move
                // the new file into its place, then start it.
                if (File.Exists(old)) File.Delete(old);
                File.Move(exe, old);
                File.Move(tmp, exe);
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false });
                return true;
            }
            catch
            {
                // put the running launcher back if it was already moved aside
                try { if (!File.Exists(exe) && File.Exists(old)) File.Move(old, exe); } catch { }
                // The partial download is removed so a later attempt starts clean.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Reports whether a TCP connection opens within 2 seconds; a slower connect or any
        /// exception gives false, and the client is disposed either way.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> ServerOnline(string ip, int port)
        {
            try
            {
                using (var c = new System.Net.Sockets.TcpClient())
                {
                    var t = c.ConnectAsync(ip, port);
                    return await System.Threading.Tasks.Task.WhenAny(t, System.Threading.Tasks.Task.Delay(2000)) == t && c.Connected;
                }
            }
            catch { return false; }
        }
    }
}
