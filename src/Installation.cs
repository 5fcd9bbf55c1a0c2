using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace SpaceSim.Setup {

 /// <summary>Everything the installer does, windows aside. A folder is ours
 /// only with the game or this setup in it; the desktop link only on demand.
 /// The game updates itself.</summary>
 internal static class Installation {
  /// <summary>The game's fixed name: the install folder, the data folder, and
  /// in the links.</summary>
  public const string Name = "SpaceSimulator";
  /// <summary>The game's executable within the folder.</summary>
  public const string GameExe = Name + ".exe";
  /// <summary>This installer, parked next to the game once installed: the
  /// target of the uninstall entry.</summary>
  public const string SetupExe = Name + "-Setup.exe";
  /// <summary>The build the game is at: written by the installer, kept by the
  /// game itself when it updates itself from here.</summary>
  public const string VersionFile = "version.txt";
  /// <summary>Where the builds live, the site.</summary>
  public const string Site = "https://spacesimulator.example/";
  public static readonly Uri DefaultManifest = new Uri(Site + "SpaceSimulator.json");
  /// <summary>Where the per-user uninstaller is registered.</summary>
  const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Name;
  /// <summary>The work folder inside the install folder, cleared after each install.</summary>
  const string Work = "setup-tmp";
  /// <summary>The folder installed under when nothing else was chosen: per
  /// user (no UAC), with no space to quote in a link.</summary>
  public static string DefaultFolder {
   get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Name); }
  }
  /// <summary>Godot's data folder for the game.</summary>
  public static string PlayerData {
   get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Godot", "app_userdata", Name); }
  }
  /// <summary>The shortcut in "programs".</summary>
  static string StartMenuLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Name + ".lnk"); } }
  /// <summary>The name earlier builds installed under; cleaned up, not kept.</summary>
  static string SoloLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "SpaceSimulator (solo).lnk"); } }
  static string DesktopLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Name + ".lnk"); } }

  /// <summary>Where the game is installed, as this user's uninstall entry says, or null.</summary>
  public static string RegisteredFolder() {
   using (RegistryKey r = Registry.CurrentUser.OpenSubKey(UninstallKey)) {
    string l = r == null ? null : r.GetValue("InstallLocation") as string;
    // An empty value counts as none.
    return (l != null && l.Length > 0) ? l : null;
   }
  }

  /// <summary>The installed build, or null.</summary>
  public static string InstalledBuild(string folder) {
   try {
    string f = Path.Combine(folder, VersionFile);
    // Both the game and the version file must exist; any read error counts as not installed.
    return File.Exists(Path.Combine(folder, GameExe)) && File.Exists(f) ? File.ReadAllText(f).Trim() : null;
   }
   catch (Exception) { return null; }
  }

  /// <summary>Why a folder can't be set aside for the game: or null.</summary>
  public static string Unfit(string folder) {
   if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathRooted(folder))
    return "Choose a full folder path (for example " + DefaultFolder + ").";
   // Trimmed so "C:\Games\" and "C:\Games" compare the same.
   string f = Path.GetFullPath(folder).TrimEnd('\\');
   // "C:\" trims to "C:", equal to its root, so drive roots are refused.
   if (Path.GetPathRoot(f).TrimEnd('\\') == f)
    return "Not at the root of a drive: choose a folder.";
   // A folder that doesn't exist yet, or that is ours, is fit whatever it holds.
   if (!Directory.Exists(f) || Ours(f)) return null;
   // A leftover work folder from a failed run doesn't count against an otherwise empty folder.
   if (Directory.EnumerateFileSystemEntries(f).Where(e => Path.GetFileName(e) != Work).Any())
    return "This folder isn't empty: choose an empty or a new one.";
   return null;
  }

  /// <summary>Is this our folder (so it can be replaced and cleared)?</summary>
  static bool Ours(string f) {
   return File.Exists(Path.Combine(f, GameExe)) || File.Exists(Path.Combine(f, SetupExe));
  }

  /// <summary>Is the game running?</summary>
  public static bool GameRunning() {
   return Process.GetProcessesByName(Name).Length != 0;
  }

  static readonly TimeSpan ManifestTimeout = TimeSpan.FromSeconds(15);

  /// <summary>The description of the build on the server; throws if it names no build.</summary>
  public static Manifest ReadManifest(Uri url) {
   WebRequest q = WebRequest.Create(url); q.Timeout = (int)ManifestTimeout.TotalMilliseconds;
   using (WebResponse r = q.GetResponse())
   using (StreamReader s = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) {
    Dictionary<string, object> j = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(s.ReadToEnd());
    Func<string, string> text = k => { object x; return (j.TryGetValue(k, out x) && x is string) ? (string)x : ""; };
    string file = text("file"), build = text("build");
    // The file must be a bare .zip name: it is resolved beside the manifest and joined onto the
    // work folder, so a separator would reach elsewhere.
    if (build.Length == 0 || !file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || file.IndexOfAny(new[] { '/', '\\' }) >= 0)
     throw new InvalidDataException(url + " names no build.");
    // A missing size is zero, which skips the room and length checks; a missing sha256 is empty
    // and skips the hash check.
    long size = j.TryGetValue("size", out var v) ? Convert.ToInt64(v) : 0;
    return new Manifest(build, file, size, text("sha256"));
   }
  }

  /// <summary>Puts the game in <paramref name="folder"/>: downloads and SHA-256-checks the build, unpacks it over the game's files, then links and registers it.</summary>
  public static void Install(string folder, Uri manifestUrl, Manifest manifest, bool desktopLink, Action<string, double?> progress, CancellationToken stop) {
   folder = Path.GetFullPath(folder).TrimEnd('\\');
   Directory.CreateDirectory(folder);
   string work = Path.Combine(folder, Work);
   if (Directory.Exists(work)) Directory.Delete(work, true);  //!< a crash gets another try cleanly
   Directory.CreateDirectory(work);
   try {
    long room = new DriveInfo(Path.GetPathRoot(folder)).AvailableFreeSpace;
    // Checked only when the manifest gives a size. A 500 MB build asks for 2000 MB free; size zero
    // skips this.
    if (manifest.Size > 0 && room < manifest.Size * 4)
     throw new IOException("Not enough room on " + Path.GetPathRoot(folder) + ": " + Megabytes(manifest.Size * 4) + " needed, " + Megabytes(room) + " free.");
    string zip = Path.Combine(work, manifest.File);
    Download(new Uri(manifestUrl, manifest.File), zip, manifest, progress, stop);
    progress("Unpacking…", null);
    string unpacked = Path.Combine(work, "new");
    ZipFile.ExtractToDirectory(zip, unpacked); File.Delete(zip);
    //!< An archive root inside a folder is a holder, not the game's files.
    string[] holders = Directory.GetDirectories(unpacked);
    // A lone top-level folder with no files beside it is unwrapped: an archive holding
    // SpaceSimulator/SpaceSimulator.exe installs from that subfolder.
    string tree = (holders.Length == 1 && Directory.GetFiles(unpacked).Length == 0) ? holders[0] : unpacked;
    if (!File.Exists(Path.Combine(tree, GameExe)))
     throw new InvalidDataException("No " + GameExe + " in " + manifest.File + ".");
    stop.ThrowIfCancellationRequested();
    progress("Installing…", null);
    // Checked again here, after the download, since the game may have started meanwhile.
    if (GameRunning()) throw new IOException("SpaceSimulator is running: close it, then try again.");
    //!< Game files over game files; user data stays as it was.
    foreach (string d in Directory.GetDirectories(tree)) {
     string into = Path.Combine(folder, Path.GetFileName(d));
     if (Directory.Exists(into)) Directory.Delete(into, true);
     Directory.Move(d, into);
    }
    foreach (string f in Directory.GetFiles(tree)) {
     string into = Path.Combine(folder, Path.GetFileName(f));
     if (File.Exists(into)) File.Delete(into);
     File.Move(f, into);
    }
    // Written only after every file has moved, so InstalledBuild reports a build only when the
    // move finished.
    File.WriteAllText(Path.Combine(folder, VersionFile), manifest.Build + "\n");
    string stale = Path.Combine(folder, "update");  //!< left over from the game's earlier update designs
    if (Directory.Exists(stale)) Directory.Delete(stale, true);
   }
   finally {
    // A failed cleanup is swallowed so it can't hide the exception that ended the install.
    try { Directory.Delete(work, true); } catch (Exception) {}
   }
   string me = Path.GetFullPath(Process.GetCurrentProcess().MainModule.FileName);
   string setupIn = Path.Combine(folder, SetupExe);
   // When run from the installed copy, copying onto itself would fail; paths compare ignoring
   // case.
   if (!string.Equals(me, setupIn, StringComparison.OrdinalIgnoreCase)) File.Copy(me, setupIn, true);
   string exe = Path.Combine(folder, GameExe);
   Shortcut(StartMenuLink, exe, "", folder, "SpaceSimulator, online");
   if (File.Exists(SoloLink)) File.Delete(SoloLink);
   if (desktopLink) Shortcut(DesktopLink, exe, "", folder, "SpaceSimulator, online");
   else if (File.Exists(DesktopLink)) File.Delete(DesktopLink);
   Register(folder, manifest.Build);
  }

  /// <summary>Downloads <paramref name="url"/> to <paramref name="path"/>, and checks its size and SHA-256 against the manifest.</summary>
  static void Download(Uri url, string path, Manifest manifest, Action<string, double?> progress, CancellationToken stop) {
   WebRequest q = WebRequest.Create(url); q.Timeout = 30000;
   HttpWebRequest h = q as HttpWebRequest;
   if (h != null) h.ReadWriteTimeout = 60000;  //!< silence, not transfer time, is what gives a dead mirror away
   // Cancelling aborts the request, so a blocked GetResponse or Read returns instead of waiting
   // out its timeout.
   using (CancellationTokenRegistration closing = stop.Register(q.Abort))
   using (WebResponse r = q.GetResponse()) {
    // ContentLength is -1 when unknown, which makes progress indeterminate.
    long total = manifest.Size > 0 ? manifest.Size : r.ContentLength;
    using (Stream source = r.GetResponseStream())
    using (FileStream file = File.Create(path))
    using (SHA256 hash = SHA256.Create()) {
     byte[] buffer = new byte[65536]; long received = 0; Stopwatch t = Stopwatch.StartNew(); int n;
     while ((n = source.Read(buffer, 0, buffer.Length)) > 0) {
      stop.ThrowIfCancellationRequested();
      file.Write(buffer, 0, n); hash.TransformBlock(buffer, 0, n, null, 0); received += n;
      // Progress is reported at most every 100 ms; the fraction never exceeds 1.
      if (t.ElapsedMilliseconds >= 100) { t.Restart(); progress("Downloading… " + (total > 0 ? Megabytes(received) + " of " + Megabytes(total) : Megabytes(received)), total > 0 ? Math.Min(1, (double)received / total) : (double?)null); }
     }
     stop.ThrowIfCancellationRequested();
     hash.TransformFinalBlock(buffer, 0, 0);
     if (manifest.Size > 0 && received != manifest.Size) throw new IOException(string.Format("Incomplete download: {0} bytes received, {1} expected.", received, manifest.Size));
     // Uppercase hex without dashes; compared ignoring case.
     string sum = BitConverter.ToString(hash.Hash).Replace("-", "");
     if (manifest.Sha256.Length > 0 && !sum.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
      throw new InvalidDataException("The download is damaged (SHA-256): try again.");
     progress("Downloaded: " + Megabytes(received), 1);
    }
   }
  }

  public static string Megabytes(long bytes) {
   double mb = bytes / 1e6;
   // 2,500,000 bytes gives "2.5 MB", 123,456,789 gives "123 MB"; the separator follows the current
   // culture.
   return mb.ToString(bytes < 10000000 ? "0.0" : "0") + " MB";
  }

  /// <summary>Creates (or replaces) a shortcut file at <paramref name="link"/> via WScript.Shell.</summary>
  static void Shortcut(string link, string target, string arguments, string folder, string description) {
   Directory.CreateDirectory(Path.GetDirectoryName(link));
   Type t = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("No WScript.Shell: no shortcuts.");
   dynamic shell = Activator.CreateInstance(t);
   try {
    dynamic sc = shell.CreateShortcut(link);
    sc.TargetPath = target; sc.Arguments = arguments; sc.WorkingDirectory = folder; sc.IconLocation = target + ",0";
    sc.Description = description; sc.Save();
    // Released at once so the COM objects don't linger until finalization.
    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sc);
   }
   finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
  }

  /// <summary>Registers this user's uninstaller the Windows way: a link to this setup.</summary>
  static void Register(string folder, string build) {
   using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
    k.SetValue("DisplayName", Name);
    k.SetValue("DisplayIcon", Path.Combine(folder, GameExe));
    k.SetValue("Publisher", "OBSAREL");
    k.SetValue("URLInfoAbout", Site);
    k.SetValue("InstallLocation", folder);
    // Quoted so a path with spaces stays one argument.
    k.SetValue("UninstallString", "\"" + Path.Combine(folder, SetupExe) + "\" --uninstall");
    k.SetValue("NoModify", 1, RegistryValueKind.DWord); k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    k.SetValue("Comments", "Installed as " + build + "; the game updates itself.");
    try { long kb = new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) / 1024;
      // EstimatedSize is in KB as a DWORD, clamped to int range; failure is ignored since the
      // value is optional.
      k.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, kb), RegistryValueKind.DWord); } catch (Exception) {}
   }
  }

  /// <summary>Uninstall, unless the game is running: the game's links, the game's folder with the setup in it, the registration.</summary>
  public static void Uninstall(string folder) {
   if (GameRunning()) throw new IOException("SpaceSimulator is running: close it, then try again.");
   foreach (string l in new[] { StartMenuLink, SoloLink, DesktopLink })
    if (File.Exists(l) && LinksInto(l, folder)) File.Delete(l);
   if (Directory.Exists(folder) && Ours(folder)) Directory.Delete(folder, true);
   string registered = RegisteredFolder();
   // The registration goes only if it names this folder, matched ignoring case.
   if (string.Equals(registered, folder, StringComparison.OrdinalIgnoreCase))
    Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
  }

  /// <summary>Is this link ours: does it point into the folder?</summary>
  static bool LinksInto(string link, string folder) {
   try {
    string target = null;
    // Without WScript.Shell the link can't be read, so it is taken as ours; any other failure
    // keeps it.
    Type t = Type.GetTypeFromProgID("WScript.Shell"); if (t == null) return true;
    dynamic shell = Activator.CreateInstance(t);
    try { dynamic sc = shell.CreateShortcut(link); target = (string)sc.TargetPath; System.Runtime.InteropServices.Marshal.FinalReleaseComObject(sc); }
    finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
    // The trailing backslash keeps "C:\Game2\x.exe" from matching folder "C:\Game".
    return target != null && target.StartsWith(folder.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
   }
   catch (Exception) { return false; }
  }

  /// <summary>Starts the game, right where it is.</summary>
  public static void Play(string folder) {
   Process.Start(new ProcessStartInfo(Path.Combine(folder, GameExe), "") {
    WorkingDirectory = folder, UseShellExecute = true
   });
  }
 }
}
