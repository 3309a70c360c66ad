using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace DrataVan
{
    // The launcher's own settings, kept in launcher.json in DataDir. A launcher.json beside the
    // exe travels with the launcher: it seeds a new install and keeps the update address.
    public class LauncherConfig
    {
        public static string DataDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DrataVan"); }
        }
        static string FilePath { get { return Path.Combine(DataDir, "launcher.json"); } }
        static string PortablePath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.json"); } }

        public string updateUrl = "";
        public string uoPath = "";
        public string gamePath = DataDir;
        public string installedClient = "";
        public string serverIp = "";
        public int serverPort;
        public Dictionary<string, string> hashCache = new Dictionary<string, string>();

        static T Read<T>(string path) where T : class
        {
            try { return File.Exists(path) ? new JavaScriptSerializer().Deserialize<T>(File.ReadAllText(path)) : null; }
            catch { return null; }
        }

        public static LauncherConfig Load()
        {
            var portable = Read<LauncherConfig>(PortablePath);
            var cfg = Read<LauncherConfig>(FilePath) ?? portable ?? new LauncherConfig();
            if (string.IsNullOrWhiteSpace(cfg.updateUrl) && portable != null) cfg.updateUrl = portable.updateUrl;
            return cfg;
        }

        public void Save()
        {
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this));
        }

        // A copied launcher keeps the moved update source; a missing or locked file is left alone.
        public static void SetPortableUpdateUrl(string url)
        {
            try
            {
                var s = Read<Dictionary<string, object>>(PortablePath);
                if (s == null) return;
                s["updateUrl"] = url;
                File.WriteAllText(PortablePath, new JavaScriptSerializer().Serialize(s));
            }
            catch { }
        }
    }
}
