/*
 * Runs the setup window. When the window is first shown it reads the manifest on a worker task,
 * and ShowState then turns three things into button labels, enabled states and the status line:
 * the manifest, the build already installed in the chosen folder, and any reason that folder is
 * unfit. Install copies the user's choices off the controls, runs Installation.Install on the
 * thread pool with a cancellation token, and gets progress back through BeginInvoke. Every task
 * continuation runs on the UI synchronization context. With _yes set the window drives itself, and
 * Finish records the exit code and closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

// The Setup window: where to put it, what's there, what's new, one button.
namespace SpaceSim.Setup
{
    sealed class SetupForm : Form
    {
        static readonly Color Night = Color.FromArgb(11, 15, 30), Haze = Color.FromArgb(150, 170, 210);

        readonly TextBox _folder = new() { Dock = DockStyle.Fill };
        readonly Button _browse = new() { Text = "Change…", AutoSize = true };
        readonly CheckBox _desktop = new() { Text = "A shortcut on the desktop", Checked = true, AutoSize = true };
        readonly CheckBox _launch = new() { Text = "Start the game when done", Checked = true, AutoSize = true };
        readonly Label _status = new() { AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Right };
        /// <summary>
        /// A maximum of 1000 turns a share from 0 to 1 into tenths of a percent: a share of 0.4567
        /// gives 456.
        /// </summary>
        readonly ProgressBar _bar = new() { Dock = DockStyle.Fill, Height = 18, Maximum = 1000 };
        readonly Button _install = new() { Text = "Install", AutoSize = true, MinimumSize = new Size(110, 0) };
        readonly Button _play = new() { Text = "Play", AutoSize = true, MinimumSize = new Size(90, 0), Visible = false };
        readonly Button _close = new() { Text = "Close", AutoSize = true, MinimumSize = new Size(90, 0) };

        readonly Uri _manifestUrl;
        readonly bool _yes;
        /// <summary>
        /// Stays null until a manifest read succeeds, and is cleared again when a new read starts.
        /// </summary>
        Manifest _manifest;
        string _manifestError;
        CancellationTokenSource _stop;
        /// <summary>
        /// _busy is true while a manifest read or an install task runs. _closeWhenStopped records
        /// that a close was asked for during an install.
        /// </summary>
        bool _busy, _closeWhenStopped;

        /// <summary>
        /// The caller reads this after Application.Run returns. It stays 0 unless Finish or
        /// OnClosing sets it.
        /// </summary>
        public int ExitCode { get; private set; }

        public SetupForm(string folder, Uri manifestUrl, bool yes)
        {
            _manifestUrl = manifestUrl;
            _yes = yes;
            Text = "SpaceSimulator Setup";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            Font = new Font("Segoe UI", 9.75f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(620, 400);
            BackColor = Color.White;

            var banner = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Night, Padding = new Padding(22, 18, 22, 16), ColumnCount = 1 };
            banner.Controls.Add(new Label { Text = "SpaceSimulator", AutoSize = true, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 20f), Margin = new Padding(0) });
            banner.Controls.Add(new Label { Text = "Installs the newest version of the game. After that, it updates itself every time it starts.", AutoSize = true, ForeColor = Haze, Anchor = AnchorStyles.Left | AnchorStyles.Right, Margin = new Padding(3, 4, 0, 0) });

            var body = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(22, 14, 22, 8), ColumnCount = 2 };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            body.Controls.Add(new Label { Text = "Install folder", AutoSize = true, Margin = new Padding(0, 0, 0, 4) }, 0, 0);
            body.SetColumnSpan(body.GetControlFromPosition(0, 0), 2);
            _folder.Margin = new Padding(0, 1, 6, 0);
            body.Controls.Add(_folder, 0, 1);
            body.Controls.Add(_browse, 1, 1);
            _desktop.Margin = new Padding(0, 10, 0, 0);
            body.Controls.Add(_desktop, 0, 2);
            _launch.Margin = new Padding(0, 2, 0, 0);
            body.Controls.Add(_launch, 0, 3);
            _status.Margin = new Padding(0, 14, 0, 6);
            body.Controls.Add(_status, 0, 4);
            body.SetColumnSpan(_status, 2);
            body.Controls.Add(_bar, 0, 5);
            body.SetColumnSpan(_bar, 2);
            body.Controls.Add(new Label { Text = "Your players (names and tokens) are kept apart, in " + Installation.PlayerData + ": reinstalling or uninstalling never touches them.", AutoSize = true, ForeColor = Color.DimGray, Anchor = AnchorStyles.Left | AnchorStyles.Right, Margin = new Padding(0, 12, 0, 0) }, 0, 6);
            body.SetColumnSpan(body.GetControlFromPosition(0, 6), 2);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(18, 6, 18, 16) };
            buttons.Controls.Add(_close);
            buttons.Controls.Add(_install);
            buttons.Controls.Add(_play);

            // With Dock = Top the control added last sits highest, so the banner is on top, then
            // the body, then the buttons.
            Controls.Add(buttons);
            Controls.Add(body);
            Controls.Add(banner);
            // Any child's height change, such as a label wrapping, re-runs Fit so the window keeps
            // hugging its content.
            foreach (Control child in Controls) child.SizeChanged += (_, _) => Fit();
            AcceptButton = _install;
            CancelButton = _close;

            _folder.Text = folder;
            // Every keystroke re-reads the disk for the installed build and the folder's fitness.
            _folder.TextChanged += (_, _) => ShowState();
            _browse.Click += (_, _) => Browse();
            _install.Click += (_, _) => Install();
            _play.Click += (_, _) => Play();
            _close.Click += (_, _) => Close();
            // The read starts on Shown, so the window is already visible while "Looking for…" is
            // displayed.
            Shown += (_, _) => ReadManifest();
            FormClosing += OnClosing;
            // At this point there is no manifest and no error, so Install shows as a disabled
            // "Retry" until the first read ends.
            ShowState();
        }

        string Folder => _folder.Text.Trim();

        void Fit()
        {
            // Sums the heights of the three docked panels and sets the client height to match. The
            // height > 0 check skips the moment before anything has been laid out.
            var height = 0; foreach (Control child in Controls) height += child.Height;
            if (height > 0 && ClientSize.Height != height) ClientSize = new Size(ClientSize.Width, height);
        }

        void Browse()
        {
            using var dialog = new FolderBrowserDialog { Description = "Where to install SpaceSimulator? (a SpaceSimulator folder is made in it)" };
            dialog.SelectedPath = Directory.Exists(Folder) ? Folder : Path.GetDirectoryName(Installation.DefaultFolder);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            var folder = dialog.SelectedPath;
            // A drive root keeps its backslash: "C:" alone is that drive's current folder.
            if (folder != Path.GetPathRoot(folder)) folder = folder.TrimEnd('\\');
            // A folder that is already named Installation.Name, or already holds the game
            // executable, is kept as it is. Any other folder gets Installation.Name appended, so
            // choosing D:\Games gives D:\Games combined with that name.
            _folder.Text = Path.GetFileName(folder).Equals(Installation.Name, StringComparison.OrdinalIgnoreCase) || File.Exists(Path.Combine(folder, Installation.GameExe))
                ? folder : Path.Combine(folder, Installation.Name);
        }

        // The manifest comes first: it names the newest build and its size.
        void ReadManifest()
        {
            _manifest = null;
            _manifestError = null;
            // _busy must be set before ShowState so every input is disabled. The status text is
            // written afterwards because ShowState returns early while busy and never touches it.
            _busy = true;
            ShowState();
            _status.Text = "Looking for the newest version…";
            // The read runs off the UI thread. The continuation is scheduled back on the UI
            // context because it touches controls.
            Task.Run(() => Installation.ReadManifest(_manifestUrl)).ContinueWith(t =>
            {
                _busy = false;
                // A faulted task holds an AggregateException, so the inner exception's message is
                // the one shown.
                if (t.Exception != null) _manifestError = (t.Exception.InnerException ?? t.Exception).Message;
                else _manifest = t.Result;
                ShowState();
                // Silent mode goes straight from a successful read into Install, and ends with
                // exit code 1 when the read failed.
                if (_yes)
                {
                    if (_manifest == null) Finish(1, "no manifest: " + _manifestError);
                    else Install();
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        void ShowState()
        {
            if (_busy)
            {
                // Close is left out on purpose: it stays usable so it can cancel a running
                // install.
                _install.Enabled = _play.Enabled = _browse.Enabled = _folder.Enabled = _desktop.Enabled = _launch.Enabled = false;
                return;
            }
            _browse.Enabled = _folder.Enabled = _desktop.Enabled = _launch.Enabled = true;
            var installed = Installation.InstalledBuild(Folder);
            _play.Visible = installed != null;
            _play.Enabled = true;
            var unfit = Installation.Unfit(Folder);
            if (_manifest == null)
            {
                _install.Text = "Retry";
                // "Retry" is only clickable after a read has failed. Clicking it reaches Install,
                // which starts a new read.
                _install.Enabled = _manifestError != null;
                if (_manifestError != null) _status.Text = "Couldn't read the newest version (" + _manifestError + "). Check the connection, then retry." + (installed == null ? "" : "\nInstalled here: " + installed + ".");
                return;
            }
            var size = _manifest.Size > 0 ? " (" + Installation.Megabytes(_manifest.Size) + " to download)" : "";
            // For example, no build installed gives "Install", the manifest's build gives
            // "Reinstall", and any other build gives "Update".
            _install.Text = installed == null ? "Install" : installed == _manifest.Build ? "Reinstall" : "Update";
            // An unfit folder disables Install, and its reason replaces the status text.
            _install.Enabled = unfit == null;
            _status.Text = unfit ?? (installed == null ? "Newest version: " + _manifest.Build + size + "." :
                installed == _manifest.Build ? "The newest version (" + installed + ") is already installed here." :
                "Installed here: " + installed + ". Newest version: " + _manifest.Build + size + ".");
            // Enter plays when the newest build is already present, and installs otherwise.
            AcceptButton = installed == _manifest.Build ? _play : _install;
        }

        void Install()
        {
            if (_manifest == null) { ReadManifest(); return; }
            var folder = Folder;
            var unfit = Installation.Unfit(folder);
            if (unfit != null) { Finish(1, unfit); return; }
            // The install is refused while the game runs, presumably because its files would be in
            // use.
            if (Installation.GameRunning())
            {
                if (_yes) Finish(1, "SpaceSimulator is running.");
                else MessageBox.Show(this, "SpaceSimulator is running: close it, then try again.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _busy = true;
            ShowState();
            _close.Text = "Cancel";
            _bar.Value = 0;
            // The token, the manifest and the checkbox state are captured here on the UI thread.
            // The worker never reads the controls or _stop, which the continuation later sets to
            // null.
            _stop = new CancellationTokenSource();
            var stop = _stop.Token;
            var manifest = _manifest;
            var desktop = _desktop.Checked;
            // The token is also passed to Task.Run, so a cancel before the work starts leaves the
            // task Canceled without running Install.
            Task.Run(() => Installation.Install(folder, _manifestUrl, manifest, desktop, Progress, stop), stop).ContinueWith(t =>
            {
                _busy = false;
                _close.Text = "Close";
                _stop = null;
                _bar.Style = ProgressBarStyle.Blocks;
                // A close came in during the install. Now that the task has ended, _stop is null,
                // so this Close passes through OnClosing.
                if (_closeWhenStopped) { Close(); return; }
                // Cancellation can show up as a canceled task, as a faulted task wrapping
                // OperationCanceledException, or only as the token's own flag.
                if (t.IsCanceled || t.Exception?.InnerException is OperationCanceledException || stop.IsCancellationRequested)
                {
                    _bar.Value = 0;
                    ShowState();
                    _status.Text = "Install cancelled.";
                    return;
                }
                if (t.Exception != null)
                {
                    var message = (t.Exception.InnerException ?? t.Exception).Message;
                    ShowState();
                    _status.Text = "The install failed: " + message;
                    // Outside silent mode Finish does nothing, so the status line is the only
                    // report of the failure.
                    Finish(1, message);
                    return;
                }
                _bar.Value = _bar.Maximum;
                ShowState();
                _status.Text = "SpaceSimulator " + manifest.Build + " is installed. It is in the Start menu" + (desktop ? " and on the desktop." : ".");
                if (_yes) Finish(0, "installed " + manifest.Build + " into " + folder);
                else { if (_launch.Checked) Play(); }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// This is called from the worker thread. BeginInvoke posts the update to the UI thread
        /// without blocking the worker. A null share switches to a marquee, and a share of 0.25
        /// sets the bar to 250.
        /// </summary>
        void Progress(string line, double? share) => BeginInvoke(new Action(() =>
        {
            _status.Text = line;
            _bar.Style = share == null ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
            if (share != null) _bar.Value = (int)(share.Value * _bar.Maximum);
        }));

        void Play()
        {
            try
            {
                Installation.Play(Folder);
                Close();
            }
            catch (Exception problem)
            {
                // The window stays open so the user can try again or close it.
                MessageBox.Show(this, "The game didn't start: " + problem.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // In silent mode the exit code and one short line are all there is.
        void Finish(int code, string line)
        {
            // In windowed mode the result is already on screen, so nothing is recorded here.
            if (!_yes) return;
            ExitCode = code;
            if (code == 0) Console.Error.WriteLine(line);
            else Program.Fail(line, true);
            // Close raises OnClosing. _busy is already false by the time Finish runs, so no extra
            // failure is reported.
            Close();
        }

        void OnClosing(object sender, FormClosingEventArgs e)
        {
            // In silent mode, a close before the install is done is a failure.
            if (_yes && _busy && !_closeWhenStopped) { ExitCode = 1; Program.Fail("Install cancelled.", true); }
            // No install is running, so the close goes ahead.
            if (_stop == null) return;
            // Answering No keeps both the install and the window.
            if (!_yes && MessageBox.Show(this, "Cancel the install?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { e.Cancel = true; return; }
            // Let the install stop by itself; the window closes once it has.
            e.Cancel = true;
            // The first close is refused. The install's continuation sees this flag and calls
            // Close again once the task has ended.
            _closeWhenStopped = true;
            _close.Enabled = false;
            _status.Text = "Cancelling…";
            _stop.Cancel();
        }
    }
}
