using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace SpaceSim.Setup.Tests
{
    public class WindowTests
    {
        [Fact]
        public void ShowsTheNewestBuildAndWhatTheFolderHolds()
        {
            using var site = new Site();
            using var window = new Window(site.Folder("new"), site.Publish(site.Zip("2.0", "SpaceSimulator/SpaceSimulator.exe")));
            Assert.StartsWith("Newest version: 2.0 (", window.WaitFor("Newest"));
            Assert.Equal(("Install", false), (window.Button, window.CanPlay));
            // Editing the folder re-checks it.
            window.Type(site.Installed("old", "1.0"));
            Assert.StartsWith("Installed here: 1.0. Newest version: 2.0 (", window.Status);
            Assert.Equal(("Update", true), (window.Button, window.CanPlay));
            window.Type(site.Installed("same", "2.0"));
            Assert.Equal("The newest version (2.0) is already installed here.", window.Status);
            Assert.Equal("Reinstall", window.Button);
            window.Type(site.Root);
            // The site root holds files, so the status shows Unfit's own reason and Install is
            // disabled.
            Assert.Equal(Installation.Unfit(site.Root), window.Status);
            Assert.False(window.CanInstall);
        }

        [Fact]
        public void InstallsAndUpdatesFromTheWindow()
        {
            using var site = new Site();
            var folder = site.Folder("game");
            // This build's files sit under a SpaceSimulator holder folder; the asserts below show
            // they land directly in the install folder.
            Install(folder, site.Publish(site.Zip("1.0", "SpaceSimulator/SpaceSimulator.exe", "SpaceSimulator/data/a.pck")));
            Assert.Equal("1.0", Installation.InstalledBuild(folder));
            Assert.True(File.Exists(Path.Combine(folder, "data", "a.pck")), "the holder folder was kept");
            Assert.True(File.Exists(Path.Combine(folder, Installation.SetupExe)));
            // A user's settings file and a leftover update folder test what the next update keeps
            // and what it removes.
            File.WriteAllText(Path.Combine(folder, "settings.cfg"), "mine");
            Directory.CreateDirectory(Path.Combine(folder, "update"));

            Install(folder, site.Publish(site.Zip("2.0", "SpaceSimulator.exe", "data/b.pck")));
            Assert.Equal("2.0", Installation.InstalledBuild(folder));
            // Site.Zip writes each file's build and path into it, so this text proves the exe came
            // from build 2.0.
            Assert.Equal("2.0 SpaceSimulator.exe", File.ReadAllText(Path.Combine(folder, Installation.GameExe)));
            Assert.False(File.Exists(Path.Combine(folder, "data", "a.pck")), "the old build's data folder was kept");
            Assert.True(File.Exists(Path.Combine(folder, "settings.cfg")));
            Assert.False(Directory.Exists(Path.Combine(folder, "update")));
            Assert.False(Directory.Exists(Path.Combine(folder, "setup-tmp")));
        }

        static void Install(string folder, Uri manifestUrl)
        {
            using var window = new Window(folder, manifestUrl);
            window.WaitFor("Newest", "Installed here");
            window.On(() => window.Control<CheckBox>("_launch").Checked = false);
            window.Click("_install");
            // Either outcome ends the wait; the assert then picks the one expected on this
            // runtime.
            var status = window.WaitFor("The install failed", "SpaceSimulator ");
            // Mono has no Start-menu folder: there the install stops at the first link.
            Assert.StartsWith(Site.OnMono ? "The install failed: Path cannot be the empty string" : "SpaceSimulator", status);
            Assert.Equal("Reinstall", window.Button);
        }

        [Fact]
        public void RetryReadsTheManifestAgain()
        {
            using var site = new Site();
            // The manifest is not published yet, so the read fails and the install button turns
            // into Retry.
            using var window = new Window(site.Folder("game"), site.Url);
            window.WaitFor("Couldn't read the newest version");
            Assert.Equal("Retry", window.Button);
            site.Publish(site.Zip("1.0", "SpaceSimulator.exe"));
            window.Click("_install");
            Assert.StartsWith("Newest version: 1.0", window.WaitFor("Newest"));
            Assert.Equal("Install", window.Button);
        }

        [Fact]
        public void CloseCancelsTheInstallAndClearsTheWorkFolder()
        {
            using var site = new Site();
            var folder = site.Folder("game");
            // Binding port 0 lets the system pick a free port, which is then released for the
            // HttpListener to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using var http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{port}/");
            http.Start();
            Task.Run(() => Serve(http));
            // --yes asks no question before it cancels.
            using var window = new Window(folder, new Uri($"http://127.0.0.1:{port}/SpaceSimulator.json"), yes: true);
            window.WaitFor("Downloading");
            window.On(() => { window.Form.Close(); return 0; });
            Assert.True(window.Closed);
            Assert.Equal(1, window.Form.ExitCode);
            // GetFileSystemEntries throws on a missing folder, so the folder must still exist, and
            // be empty after the cancel.
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }

        /// <summary>A site whose build downloads slowly.</summary>
        static void Serve(HttpListener http)
        {
            const int size = 20000000;
            var manifest = Encoding.UTF8.GetBytes(Site.Json(new Manifest("1.0", "SpaceSimulator-1.0.zip", size, "")));
            var chunk = new byte[4096];
            // Stops once the listener is closed at the end of the test; GetContext then throws
            // into the catch below.
            while (http.IsListening)
            {
                try
                {
                    var context = http.GetContext();
                    using var response = context.Response;
                    // Manifest requests get the JSON; continue still disposes the response through
                    // the using declaration.
                    if (context.Request.Url.AbsolutePath.EndsWith(".json")) { response.OutputStream.Write(manifest, 0, manifest.Length); continue; }
                    response.ContentLength64 = size;
                    // 20,000,000 bytes in 4096-byte chunks is about 4,883 writes with a 20 ms
                    // sleep each, roughly 98 s, so the download is still running when the window
                    // closes.
                    for (var sent = 0; sent < size; sent += chunk.Length) { response.OutputStream.Write(chunk, 0, chunk.Length); Thread.Sleep(20); }
                }
                catch (Exception) { } // the setup hung up, or the test is over
            }
        }

        [Fact]
        public void PlayStartsTheGameInItsFolder()
        {
            using var site = new Site();
            var folder = site.Installed("game", "1.0");
            // Compiles a program over the empty exe that appends "played in <working folder>" to
            // played.txt.
            Site.BuildGame(Path.Combine(folder, Installation.GameExe));
            // The manifest is never published; Play is offered from the installed build alone.
            using var window = new Window(folder, site.Url);
            Assert.True(window.CanPlay);
            window.Click("_play");
            Assert.True(window.Closed);
            var played = Path.Combine(folder, "played.txt");
            // The game runs as its own process, so this waits up to 200 × 50 ms = 10 s for a
            // complete line.
            for (var i = 0; i < 200 && !(File.Exists(played) && File.ReadAllText(played).EndsWith("\n")); i++) Thread.Sleep(50);
            // One exact line proves a single start with the install folder as the working
            // directory.
            Assert.Equal("played in " + folder + "\n", File.ReadAllText(played));
        }
    }
}
