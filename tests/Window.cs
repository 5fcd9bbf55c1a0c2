using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SpaceSim.Setup.Tests
{
    /// <summary>SetupForm on the tests' UI thread, read and clicked through its own controls.</summary>
    sealed class Window : IDisposable
    {
        // One UI thread for all windows: Mono posts every continuation to the first thread that
        // made a control.
        static readonly Control Ui = StartUi();

        readonly ManualResetEventSlim _closed = new();

        public SetupForm Form { get; private set; }

        public Window(string folder, Uri manifestUrl, bool yes = false)
        {
            var shown = new ManualResetEventSlim();
            Ui.Invoke(new Action(() =>
            {
                Form = new SetupForm(folder, manifestUrl, yes);
                Form.Shown += (_, _) => shown.Set();
                Form.FormClosed += (_, _) => _closed.Set();
                Form.Show();
            }));
            Assert.True(shown.Wait(30000), "the window didn't show");
        }

        static Control StartUi()
        {
            Control ui = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                ui = new Control();
                ui.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return ui;
        }

        public string Status => On(() => Control<Label>("_status").Text);
        public string Button => On(() => Control<Button>("_install").Text);
        public bool CanInstall => On(() => Control<Button>("_install").Enabled);
        public bool CanPlay => On(() => Control<Button>("_play").Visible);

        public T On<T>(Func<T> read) => (T)Form.Invoke(read);

        public T Control<T>(string field) where T : Control => (T)typeof(SetupForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);

        public void Click(string button) => On(() => { Control<Button>(button).PerformClick(); return 0; });

        public void Type(string folder) => On(() => Control<TextBox>("_folder").Text = folder);

        /// <summary>Waits for a status line that starts with one of these, and gives it.</summary>
        public string WaitFor(params string[] starts)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < 60)
            {
                var status = Status;
                if (Array.Exists(starts, s => status.StartsWith(s, StringComparison.Ordinal))) return status;
                Thread.Sleep(50);
            }
            throw new TimeoutException("The status stays: " + Status);
        }

        public bool Closed => _closed.Wait(30000);

        public void Dispose()
        {
            // Not waited on: a question the close may ask must not hold up the tests.
            if (!_closed.IsSet) Form.BeginInvoke(new Action(Form.Close));
            _closed.Wait(30000);
        }
    }
}
