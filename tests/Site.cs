using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

// The window, the registry and the "game running" check are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpaceSim.Setup.Tests
{
    /// <summary>
    /// A temporary folder that plays the game's site, reached with file:// URLs: build archives, the
    /// manifest, install folders.
    /// </summary>
    sealed class Site : IDisposable
    {
        public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Installation.Name;

        public static bool OnMono => Type.GetType("Mono.Runtime") != null;

        public string Root { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"))).FullName;

        public Uri Url => new(Folder("SpaceSimulator.json"));

        public string Folder(string name) => Path.Combine(Root, name);

        /// <summary>Packs these files, each holding the build and its own path, as the build's archive.</summary>
        public Manifest Zip(string build, params string[] paths)
        {
            var tree = Folder("tree-" + build);
            foreach (var path in paths)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(tree, path)));
                File.WriteAllText(Path.Combine(tree, path), build + " " + path);
            }
            var file = "SpaceSimulator-" + build + ".zip";
            ZipFile.CreateFromDirectory(tree, Folder(file));
            var bytes = File.ReadAllBytes(Folder(file));
            using var sha = SHA256.Create();
            return new Manifest(build, file, bytes.Length, BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""));
        }

        public Uri Publish(Manifest build)
        {
            File.WriteAllText(Folder("SpaceSimulator.json"), Json(build));
            return Url;
        }

        public static string Json(Manifest build) => $"{{\"build\":\"{build.Build}\",\"file\":\"{build.File}\",\"size\":{build.Size},\"sha256\":\"{build.Sha256}\"}}";

        /// <summary>A folder with this build installed in it.</summary>
        public string Installed(string name, string build)
        {
            var folder = Directory.CreateDirectory(Folder(name)).FullName;
            File.WriteAllText(Path.Combine(folder, Installation.GameExe), "");
            File.WriteAllText(Path.Combine(folder, Installation.VersionFile), build + "\n");
            return folder;
        }

        /// <summary>Runs this with a native process named like the game (Mono names managed ones mono-sgen).</summary>
        public void WhileTheGameRuns(Action action)
        {
            var game = Folder(Installation.Name);
            File.Copy("/bin/sleep", game);
            using var process = Process.Start(game, "60");
            try { action(); }
            finally { process.Kill(); process.WaitForExit(); }
        }

        /// <summary>Builds the game's stand-in from stubs/.</summary>
        public static void BuildGame(string exe)
        {
            var repo = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(repo, "stubs"))) repo = Path.GetDirectoryName(repo);
            using var mcs = Process.Start(new ProcessStartInfo("mcs", $"\"-out:{exe}\" \"{Path.Combine(repo, "stubs", "SpaceSimulator.cs")}\"") { UseShellExecute = false });
            mcs.WaitForExit();
            Assert.Equal(0, mcs.ExitCode);
        }

        /// <summary>Runs the built setup as a user would, and gives its exit code and stderr.</summary>
        public static (int, string) Setup(params string[] args)
        {
            var setup = Path.Combine(AppContext.BaseDirectory, Installation.SetupExe);
            var line = string.Join(" ", args.Select(a => "\"" + a + "\""));
            var start = OnMono ? new ProcessStartInfo("mono", "\"" + setup + "\" " + line) : new ProcessStartInfo(setup, line);
            start.UseShellExecute = false;
            start.RedirectStandardError = true;
            using var process = Process.Start(start);
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            // Mono's window system writes this under some locales.
            return (process.ExitCode, error.Replace("Could not set X locale modifiers", "").Trim());
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
