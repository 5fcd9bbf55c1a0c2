/*
 * Checks Installation's static rules against a temporary site folder. It covers which install
 * folders Unfit accepts or gives a reason for, which manifests ReadManifest refuses, and how
 * Install refuses a download whose room, size or SHA-256 digest doesn't fit, leaving the folder
 * empty.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace SpaceSim.Setup.Tests
{
    public class CheckTests
    {
        [Fact]
        public void UnfitFolders()
        {
            using var site = new Site();
            Assert.StartsWith("Choose a full folder path", Installation.Unfit("Games/SpaceSimulator"));
            // The bare drive root of the temp folder, such as "/" on Unix, gets its own reason.
            Assert.Equal("Not at the root of a drive: choose a folder.", Installation.Unfit(Path.GetPathRoot(site.Root)));
            File.WriteAllText(site.Folder("notes.txt"), "");
            Assert.Equal("This folder isn't empty: choose an empty or a new one.", Installation.Unfit(site.Root));
            var game = site.Installed("game", "1.0");
            File.WriteAllText(Path.Combine(game, "settings.cfg"), "");
            // A folder holding the game's exe and version file is accepted even with a user's file
            // in it.
            Assert.Null(Installation.Unfit(game));
            // A work folder left by a crashed install is ours too.
            Directory.CreateDirectory(Path.Combine(site.Folder("crashed"), "setup-tmp"));
            Assert.Null(Installation.Unfit(site.Folder("crashed")));
        }

        [Fact]
        public void ManifestsNamingNoBuildAreRefused()
        {
            using var site = new Site();
            // Three manifests: one without a build, one naming a non-zip file and one naming a
            // file inside a subfolder.
            foreach (var json in new[] { "{\"file\":\"a.zip\"}", "{\"build\":\"1\",\"file\":\"a.exe\"}", "{\"build\":\"1\",\"file\":\"builds/a.zip\"}" })
            {
                File.WriteAllText(site.Folder("SpaceSimulator.json"), json);
                Assert.Throws<InvalidDataException>(() => Installation.ReadManifest(site.Url));
            }
        }

        [Fact]
        public void BadDownloadsAreRefusedAndCleared()
        {
            using var site = new Site();
            var folder = site.Folder("game");
            string Refusal(Manifest build) => Assert.ThrowsAny<Exception>(() => Installation.Install(folder, site.Url, build, false, (_, _) => { }, CancellationToken.None)).Message;
            var good = site.Zip("1.0", "SpaceSimulator/SpaceSimulator.exe");
            // 1L << 60 is 1,152,921,504,606,846,976 bytes, more than any drive holds, so the room
            // check fails.
            Assert.StartsWith("Not enough room on ", Refusal(new Manifest("1.0", good.File, 1L << 60, good.Sha256)));
            Assert.StartsWith("Incomplete download: ", Refusal(new Manifest("1.0", good.File, good.Size + 1, good.Sha256)));
            Assert.Equal("The download is damaged (SHA-256): try again.", Refusal(new Manifest("1.0", good.File, good.Size, "00")));
            var empty = site.Zip("2.0", "SpaceSimulator/readme.txt");
            Assert.Equal("No SpaceSimulator.exe in " + empty.File + ".", Refusal(empty));
            // After four refusals nothing is left in the folder, not even a work folder.
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }
    }
}
