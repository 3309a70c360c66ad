using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DrataVan
{
    public static class Program
    {
        [DllImport("user32.dll")]
        static extern bool SetProcessDpiAwarenessContext(IntPtr value);
        public static string LibDir      // per build-version so an update never leaves stale dlls
        {
            get
            {
                return Path.Combine(LauncherConfig.DataDir, "lib",
                    Assembly.GetExecutingAssembly().GetName().Version.ToString());
            }
        }
        // The exe carries its WebView2 bindings as embedded resources, extracted to the
        // data dir on start. If extraction or the WebView2 runtime check fails, the classic
        // launcher is shown instead. The -classic switch forces the classic launcher.
        [STAThread]
        public static void Main(string[] args)
        {
            try
            {   // clean up any leftover previous-version exe
                string old = Assembly.GetExecutingAssembly().Location + ".old";
                if (File.Exists(old)) File.Delete(old);
            }
            catch { /* locked elsewhere */ }
            bool classic = args.Any(a => a.Equals("-classic", StringComparison.OrdinalIgnoreCase));
            // Any failure here or in the runtime check falls through to the classic launcher
            // below.
            if (!classic && UnpackLibs())
            {
                // Resolves bundled assemblies by simple name from LibDir; null lets the normal
                // load failure proceed.
                AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
                {
                    string name = new AssemblyName(e.Name).Name + ".dll";
                    string p = Path.Combine(LibDir, name);
                    return File.Exists(p) ? Assembly.LoadFrom(p) : null;
                };
                // Main names no WebLauncher type directly, so compiling Main needs none of the
                // bundled assemblies before the handler exists.
                if (WebOk())
                {
                    // -4 is the per-monitor v2 DPI awareness context; a failed call is ignored. It
                    // must run before any window is created.
                    try { SetProcessDpiAwarenessContext(new IntPtr(-4)); } catch { }
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    RunWeb(args);
                    return;
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm());
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool WebOk()
        {
            // NoInlining: the WebView2 check must run only AFTER the AssemblyResolve handler is registered
            return WebLauncher.RuntimeOk();
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void RunWeb(string[] args)
        {
            // NoInlining: WebLauncher must only be loaded after the resolver and the availability check
            Application.Run(new WebLauncher(args));
        }
        static bool UnpackLibs()   // extract embedded lib/* to the cache dir (same-size fast path)
        {
            try
            {
                Directory.CreateDirectory(LibDir);
                Assembly a = Assembly.GetExecutingAssembly();
                foreach (string n in a.GetManifestResourceNames().Where(n => n.StartsWith("lib/")))
                {
                    // Strips "lib/" and turns the remaining slashes into subfolders.
                    string target = Path.Combine(LibDir, n.Substring(4).Replace('/', '\\'));
                    using (Stream s = a.GetManifestResourceStream(n))
                    {
                        // A file of the same length is kept even if its contents differ; the
                        // per-version LibDir keeps builds apart.
                        if (File.Exists(target) && new FileInfo(target).Length == s.Length) continue;
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        using (FileStream f = File.Create(target)) s.CopyTo(f);
                    }
                }
                // Any I/O failure returns false; files already written stay and are rechecked by
                // size next run.
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Unlike UnpackLibs, errors reach the caller. The directory is returned even when no ui/
        /// resources exist.
        /// </summary>
        public static string UnpackUi()   // extract embedded ui/* to the versioned UI cache dir
        {
            string dir = Path.Combine(LauncherConfig.DataDir, "ui",
                Assembly.GetExecutingAssembly().GetName().Version.ToString());
            Assembly a = Assembly.GetExecutingAssembly();
            foreach (string n in a.GetManifestResourceNames().Where(n => n.StartsWith("ui/")))
            {
                string target = Path.Combine(dir, n.Substring(3).Replace('/', '\\'));
                using (Stream s = a.GetManifestResourceStream(n))
                {
                    if (File.Exists(target) && new FileInfo(target).Length == s.Length) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (FileStream f = File.Create(target)) s.CopyTo(f);
                }
            }
            return dir;
        }
    }

    public class CharSlot
    {
        public int i { get; set; }
        public string name { get; set; }
    }

    public class LoginResult
    {
        public string Error;
        public List<CharSlot> Chars = new List<CharSlot>();
        public string ServerName = "";
    }
}
