/*
 * Builds a fixed-size launcher window and forwards the Updater's Status and Bars events into its
 * labels and progress bars. When the window is first shown, AskUO settles the game folder, or
 * closes the window, and then the start-up check runs. Every long task goes through Run, which
 * disables the buttons, records in _failed whether the task threw, relabels Play and then probes
 * the game server. Play reruns the check after a failure; otherwise it launches the client, and
 * the client's settings are scrubbed when it exits.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DrataVan
{
    // The classic launcher window: status, two progress bars, server state, Play, Repair and Discord.
    public class LauncherForm : Form
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so _cfg is already loaded when the
        /// Updater is built from it.
        /// </summary>
        readonly LauncherConfig _cfg = LauncherConfig.Load();
        readonly Updater _updater;
        readonly Label _status, _fileText, _totalText, _server;
        readonly ProgressBar _fileBar, _totalBar;
        readonly WoodButton _play;
        readonly GoldButton _repair;
        /// <summary>
        /// Written only by Run: true when the last task threw, and it makes the next Play click
        /// rerun the check instead of launching.
        /// </summary>
        bool _failed;

        public LauncherForm()
        {
            Text = "DrataVan";
            ClientSize = new Size(640, 420);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Color.FromArgb(14, 13, 17);
            ForeColor = Color.FromArgb(226, 178, 92);
            Font = new Font("Georgia", 10f);
            _updater = new Updater(_cfg);
            _status = Add(new Label { Bounds = new Rectangle(20, 20, 600, 40), Font = new Font("Georgia", 12f) });
            _fileText = Add(new Label { Bounds = new Rectangle(20, 68, 600, 20) });
            // Maximum 1000 matches the scale Bar uses, so a fraction of 1 fills the bar.
            _fileBar = Add(new ProgressBar { Bounds = new Rectangle(20, 90, 600, 14), Maximum = 1000 });
            _totalText = Add(new Label { Bounds = new Rectangle(20, 114, 600, 20) });
            _totalBar = Add(new ProgressBar { Bounds = new Rectangle(20, 136, 600, 14), Maximum = 1000 });
            _server = Add(new Label { Bounds = new Rectangle(20, 164, 600, 20) });
            _play = Add(new WoodButton(new Font("Georgia", 20f, FontStyle.Bold)) { Text = "Play", Bounds = new Rectangle(162, 200, 316, 100) });
            _repair = Add(new GoldButton(new Font("Georgia", 12f, FontStyle.Bold)) { Text = "Repair", Bounds = new Rectangle(20, 340, 170, 64) });
            Add(new DiscordLink(Font) { Bounds = new Rectangle(510, 360, 110, 30) });

            _updater.Status += s => _status.Text = s;
            // The handler receives the file-row label, the file and total fractions and the
            // total-row text; Bar clamps and scales the fractions before they reach the bars.
            _updater.Bars += (label, file, total, text) =>
            {
                _fileText.Text = label;
                _fileBar.Value = Bar(file);
                _totalBar.Value = Bar(total);
                _totalText.Text = text;
            };
            // Launching is not wrapped in Run, so a launch error only replaces the status text and
            // leaves _failed and the buttons unchanged.
            _play.Click += async (_, __) =>
            {
                if (_failed) { await Check(); return; }
                try { Play(_updater); }
                catch (Exception ex) { _status.Text = ex.Message; }
            };
            // ForgetChecks comes first, so files that passed earlier are hashed again; the repair
            // test relies on this to replace a client damaged after it was verified.
            _repair.Click += async (_, __) => await Run(async () => { _updater.ForgetChecks(); await _updater.UpdateAsync(); });
            // If no valid game folder is chosen the window closes before any check runs.
            Shown += async (_, __) => { if (AskUO(this, _cfg)) await Check(); else Close(); };
        }

        /// <summary>
        /// Returns the control with its own type, so each field can be assigned in the same
        /// expression that adds it.
        /// </summary>
        T Add<T>(T c) where T : Control { Controls.Add(c); return c; }
        /// <summary>
        /// Clamps to 0..1, then scales and truncates: 0.4567 gives 456, 1.3 gives 1000 and -0.2
        /// gives 0.
        /// </summary>
        static int Bar(double v) { return (int)(Math.Max(0, Math.Min(1, v)) * 1000); }

        /// <summary>
        /// Closes the form when StartUp reports that a newer launcher has taken over.
        /// </summary>
        Task Check() { return Run(async () => { if (await StartUp(_updater)) Close(); }); }

        // Play and Repair rest while the work runs; an error is shown and turns Play into Try Again.
        async Task Run(Func<Task> work)
        {
            // Both buttons stay disabled until the task ends, so a second task can't overlap it.
            _play.Enabled = _repair.Enabled = false;
            try
            {
                await work();
                _failed = false;
                _status.Text = "Ready to play!";
            }
            catch (Exception ex)
            {
                _failed = true;
                _status.Text = ex.Message;
            }
            _play.Text = _failed ? "Try Again" : "Play";
            _play.Enabled = _repair.Enabled = true;
            // The server probe runs after every task, whether it succeeded or failed, using the
            // address and port the Updater holds.
            bool online = await Updater.ServerOnline(_updater.ServerIp, _updater.ServerPort);
            _server.Text = online ? "Server online" : "Server offline";
            _server.ForeColor = online ? Color.FromArgb(120, 200, 120) : Color.FromArgb(200, 110, 100);
        }

        // Finds the Ultima Online folder, or asks for it until a valid one is chosen; the choice is
        // saved. False when the player gives up.
        internal static bool AskUO(IWin32Window owner, LauncherConfig cfg)
        {
            // Tests show FindUO returns the saved folder only when it holds game files, and null
            // otherwise.
            string found = Updater.FindUO(cfg.uoPath);
            // Repeats until a folder passes IsUOFolder; an invalid choice shows a message and
            // opens the dialog again.
            while (found == null)
                using (var d = new FolderBrowserDialog { Description = "Where is Ultima Online installed?" })
                {
                    if (d.ShowDialog(owner) != DialogResult.OK) return false;
                    if (Updater.IsUOFolder(d.SelectedPath)) found = d.SelectedPath;
                    else MessageBox.Show(owner, "That folder holds no tiledata.mul or client.exe. Please choose your Ultima Online folder.", "DrataVan");
                }
            // The config is written only when the folder changed.
            if (found != cfg.uoPath) { cfg.uoPath = found; cfg.Save(); }
            return true;
        }

        // The start-up check: true when a newer launcher has been started in this one's place.
        internal static async Task<bool> StartUp(Updater u)
        {
            // The manifest must be loaded first, because both SelfUpdateAsync and NeedsUpdate read
            // it.
            await u.LoadManifestAsync();
            // Compared against the running assembly's version; the tests show a manifest version
            // of 99.0 means no update for 99.0 and an update for 0.1.
            if (await u.SelfUpdateAsync(Assembly.GetExecutingAssembly().GetName().Version)) return true;
            if (u.NeedsUpdate()) await u.UpdateAsync();
            return false;
        }

        // Starts the client; when it exits its settings are scrubbed, keeping the login music as it
        // was and the password only where the client saves the account.
        internal static void Play(Updater u)
        {
            // Read before launch, so the value can be restored after whatever the client writes
            // while it runs.
            object music = u.ReadClientSetting("login_music");
            Process p = u.Launch("");
            // Without EnableRaisingEvents the Exited handler would never run.
            p.EnableRaisingEvents = true;
            // true.Equals counts a missing or non-boolean saveaccount as false, so the password is
            // then scrubbed.
            p.Exited += (_, __) => u.ScrubClientSettings(true.Equals(u.ReadClientSetting("saveaccount")), music);
        }
    }
}
