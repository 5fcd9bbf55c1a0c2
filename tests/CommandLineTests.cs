/*
 * Runs the built setup as its own process, with --yes for silent installs and --uninstall for
 * removals. It checks the exit code, the stderr line, and the folders and current-user registry
 * entry that each run leaves behind.
 */
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace SpaceSim.Setup.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void SilentInstallInstallsTheNewestBuild()
        {
            using var site = new Site();
            var folder = site.Folder("game");
            var (code, error) = Site.Setup("--yes", "--dir=" + folder, "--manifest=" + site.Publish(site.Zip("1.0", "SpaceSimulator/SpaceSimulator.exe")));
            // The build and the setup copy are in place on both runtimes, so they come before
            // whatever stops the install.
            Assert.Equal("1.0", Installation.InstalledBuild(folder));
            Assert.True(File.Exists(Path.Combine(folder, Installation.SetupExe)));
            // Mono has no Start-menu folder: there the install stops at the first link.
            if (Site.OnMono) Assert.True(code == 1 && error.StartsWith("error: Path cannot be the empty string"), error);
            else Assert.Equal((0, "installed 1.0 into " + folder), (code, error));
        }

        [Fact]
        public void SilentInstallFailsWithoutManifestWithAnUnfitFolderOrWhileTheGameRuns()
        {
            using var site = new Site();
            var folder = site.Folder("game");
            // Nothing is published yet, so the manifest URL names a missing file.
            var (code, error) = Site.Setup("--yes", "--dir=" + folder, "--manifest=" + site.Url);
            Assert.True(code == 1 && error.StartsWith("error: no manifest: "), error);
            var url = "--manifest=" + site.Publish(site.Zip("1.0", "SpaceSimulator.exe"));
            // The site root already holds the manifest, the zip and its packed tree, so it is
            // refused as not empty.
            Assert.Equal((1, "error: This folder isn't empty: choose an empty or a new one."), Site.Setup("--yes", "--dir=" + site.Root, url));
            site.WhileTheGameRuns(() => Assert.Equal((1, "error: SpaceSimulator is running."), Site.Setup("--yes", "--dir=" + folder, url)));
            // None of the three failed runs created the install folder.
            Assert.False(Directory.Exists(folder));
        }

        [Fact]
        public void UninstallRemovesTheRegisteredGame()
        {
            using var site = new Site();
            var folder = site.Installed("game", "1.0");
            // With InstallLocation registered, --uninstall finds the folder without --dir.
            using (var key = Registry.CurrentUser.CreateSubKey(Site.UninstallKey)) key.SetValue("InstallLocation", folder);
            Assert.Equal((0, "uninstalled " + folder), Site.Setup("--uninstall", "--yes"));
            Assert.False(Directory.Exists(folder));
            Assert.Null(Installation.RegisteredFolder());
        }

        [Fact]
        public void UninstallKeepsWhatIsNotTheGames()
        {
            using var site = new Site();
            // Clears any registration left behind; false makes a missing key no error.
            Registry.CurrentUser.DeleteSubKeyTree(Site.UninstallKey, false);
            Assert.Equal((1, "error: SpaceSimulator isn't installed."), Site.Setup("--uninstall", "--yes"));
            var folder = site.Installed("game", "1.0");
            // An explicit --dir is refused too while a process named like the game runs.
            site.WhileTheGameRuns(() => Assert.Equal((1, "error: SpaceSimulator is running: close it, then try again."), Site.Setup("--uninstall", "--yes", "--dir=" + folder)));
            Assert.True(Directory.Exists(folder));
            using (var key = Registry.CurrentUser.CreateSubKey(Site.UninstallKey)) key.SetValue("InstallLocation", folder);
            var photos = Directory.CreateDirectory(site.Folder("photos")).FullName;
            File.WriteAllText(Path.Combine(photos, "moon.jpg"), "");
            // A folder without the game's files still exits 0, but keeps its photo and leaves the
            // registration pointing at the game folder.
            Assert.Equal(0, Site.Setup("--uninstall", "--yes", "--dir=" + photos).Item1);
            Assert.True(File.Exists(Path.Combine(photos, "moon.jpg")));
            Assert.Equal(folder, Installation.RegisteredFolder());
            // Removes the key by hand, since disposing the site only deletes the temp folder.
            Registry.CurrentUser.DeleteSubKeyTree(Site.UninstallKey, false);
        }
    }
}
