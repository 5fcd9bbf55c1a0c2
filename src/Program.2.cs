using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

// SpaceSimulator-Setup: what a downloaded SpaceSimulator-Setup.exe is.
//   SpaceSimulator-Setup.exe                      a window: install, update, launch
//   SpaceSimulator-Setup.exe --yes                no questions: install or update, then exit
//   SpaceSimulator-Setup.exe --uninstall [--yes]  remove SpaceSimulator
// --dir=<path> picks the install folder (else the registered one, else the
// default). --manifest=<url> for tests. Exit code 0 or 1.
namespace SpaceSim.Setup
{
    static class Program
    {
        const string After = "--after=";

        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var folder = Value(args, "--dir=");
            var yes = args.Contains("--yes");
            try
            {
                if (args.Contains("--uninstall"))
                    return Uninstall(folder, yes, Value(args, After) is {} pid ? int.Parse(pid) : null);
                var manifest = Value(args, "--manifest=");
                var url = manifest == null ? Installation.DefaultManifest : new Uri(manifest);
                var form = new SetupForm(folder ?? Installation.RegisteredFolder() ?? Installation.DefaultFolder, url, yes);
                Application.Run(form);
                return form.ExitCode;
            }
            catch (Exception problem)
            {
                Fail(problem.Message, yes);
                return 1;
            }
        }

        /// <summary>
        /// Takes the first argument with this prefix, drops the prefix and any surrounding quotes;
        /// null when there is none.
        /// </summary>
        static string Value(string[] args, string prefix) => args.FirstOrDefault(a => a.StartsWith(prefix, StringComparison.Ordinal))?.Substring(prefix.Length).Trim('"');

        static string Self => Path.GetFullPath(Process.GetCurrentProcess().MainModule.FileName);

        static int Uninstall(string folder, bool yes, int? after)
        {
            // The uninstall runs from a copy of ourselves: the installed SpaceSimulator-Setup.exe is
            // the same file, and a file can't delete itself. [after] is the parent's pid:
            // wait for it to leave, so the file is free.
            var waited = after.HasValue;
            var home = Path.GetDirectoryName(Self);
            // With no --dir, a Setup sitting next to SpaceSimulator.exe uninstalls its own folder;
            // otherwise the registered one is used.
            if (folder == null) folder = File.Exists(Path.Combine(home, Installation.GameExe)) ? home : Installation.RegisteredFolder();
            if (folder == null) { Fail("SpaceSimulator isn't installed.", yes); return 1; }
            // Normalised without a trailing backslash so the prefix test below can append exactly
            // one.
            folder = Path.GetFullPath(folder).TrimEnd('\\');
            // Only a first run from inside the install folder needs the copy; a run already
            // waiting on a parent goes straight on.
            if (!waited && Self.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase))
            {
                // A fresh Guid in the name keeps two uninstalls from clashing over one temporary
                // file.
                var copy = Path.Combine(Path.GetTempPath(), $"SpaceSimulator-Uninstall-{Guid.NewGuid():N}.exe");
                File.Copy(Self, copy);
                // The folder is passed explicitly, because the copy in the temp folder can no
                // longer find it next to itself.
                var args = $"--uninstall \"--dir={folder}\" {After}{Process.GetCurrentProcess().Id}" + (yes ? " --yes" : "");
                Process.Start(new ProcessStartInfo(copy, args) { UseShellExecute = false }).Dispose();
                return 0; // the copy carries on from here
            }
            // ArgumentException means the parent has already exited, which is what the wait wants
            // anyway.
            if (after.HasValue) try { using var parent = Process.GetProcessById(after.Value); parent.WaitForExit(10000); } catch (ArgumentException) { }
            try
            {
                if (!yes && MessageBox.Show("Uninstall SpaceSimulator from " + folder + "?" +
                        "\n\nYour players (names and tokens) stay kept in\n" + Installation.PlayerData +
                        "\nfor a later install.", "SpaceSimulator",
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return 0;
                Installation.Uninstall(folder);
                if (!yes) MessageBox.Show("SpaceSimulator is uninstalled.", "SpaceSimulator", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else Console.Error.WriteLine("uninstalled " + folder);
                return 0;
            }
            catch (Exception problem)
            {
                Fail(problem.Message, yes);
                return 1;
            }
            finally
            {
                // The copy can't delete itself: a moment after it exits, cmd deletes it.
                if (waited) Process.Start(new ProcessStartInfo("cmd.exe", "/d /c ping -n 3 127.0.0.1 >nul & del \"" + Self + "\"") { UseShellExecute = false, CreateNoWindow = true });
            }
        }

        public static void Fail(string message, bool yes)
        {
            if (yes) Console.Error.WriteLine("error: " + message);
            else MessageBox.Show(message, "SpaceSimulator", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
