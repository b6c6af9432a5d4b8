/*
 * Installs by unpacking a zip embedded in the running executable into a temporary staging folder,
 * checking it, and copying it into the target. It then removes files that only the previous
 * manifest listed, copies itself in as the uninstaller, and writes shortcuts, registry entries, a
 * new manifest and version.txt. Two records link the runs. The registry uninstall key supplies
 * InstalledDirectory and InstalledVersion, and the manifest in the target folder drives stale-file
 * removal on update and file deletion on uninstall. The old manifest must be read before the new
 * one replaces it. Uninstall reverses the install and falls back to deletion at restart for
 * whatever stays locked.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;

namespace QuanoNix.Setup;

/// <summary>One step of an install or uninstall, for the progress display.</summary>
public readonly record struct InstallStep(string Text, double Fraction);

public sealed class InstallOptions
{
    public string TargetDirectory { get; set; } = InstallEngine.DefaultInstallDir;

    public bool DesktopShortcut { get; set; } = true;

    public bool LaunchWhenDone { get; set; } = true;
}

/// <summary>
/// Installs and removes QuanoNix.
/// <para>
/// The whole application is packaged into this one file as a compressed zip resource.
/// </para>
/// <para>
/// The installed files are recorded in a manifest, so an update removes only files an earlier
/// version shipped. An uninstall removes the program's folder, shortcuts and registration, and
/// keeps the settings unless asked to remove them.
/// </para>
/// </summary>
public static class InstallEngine
{
    public const string ProductName = "QuanoNix";

    public const string Publisher = "PeltaTo";

    public const string ExeName = "QuanoNix.exe";

    public const string UninstallerName = "ObriFen.exe";

    /// <summary>The resource inside this file that holds the application to install.</summary>
    private const string PayloadResource = "payload.zip";

    /// <summary>
    /// Lives in the install folder and is not itself listed, so only the final folder deletion
    /// removes it.
    /// </summary>
    private const string ManifestName = "install-manifest.json";

    /// <summary>Where Windows lists the program in Settings ▸ Apps.</summary>
    private const string UninstallKeyPath =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\QuanoNix";

    /// <summary>
    /// Lets <c>QuanoNix.exe</c> resolve from the Run dialog and the Start menu without a
    /// shortcut.
    /// </summary>
    private const string AppPathKeyPath =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\QuanoNix.exe";

    private const string HomePage = "https://pctools.example/toolkit/";

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileEx(string lpExistingFileName, string? lpNewFileName, uint dwFlags);

    /// <summary>The conventional folder to install into.</summary>
    public static string DefaultInstallDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Publisher, ProductName);

    /// <summary>The folder the application stores settings, logs and history in.</summary>
    public static string DataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ProductName);

    /// <summary>
    /// The all-users Programs folder of the Start menu, which is where both menu shortcuts go.
    /// </summary>
    public static string ProgramDataStartMenu { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs");

    /// <summary>
    /// The all-users desktop, so the icon appears for every account.
    /// </summary>
    public static string DesktopDir { get; } =
        Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);

    /// <summary>The version carried by this setup package, which is the one it will install.</summary>
    public static Version CurrentVersion { get; } =
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);

    public static string VersionText => CurrentVersion.ToString(3);

    /// <summary>The folder a previous installation used, from its registered uninstall entry.</summary>
    public static string? InstalledDirectory
    {
        // Any registry error, a missing key or a blank value all give null, which makes
        // IsInstalled false. A trailing separator is dropped, so "D:\Apps\X\" becomes "D:\Apps\X".
        get
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(UninstallKeyPath);
                if (key?.GetValue("InstallLocation") is string location && !string.IsNullOrWhiteSpace(location))
                    return location.TrimEnd(Path.DirectorySeparatorChar);
            }
            catch
            {
                // No uninstall entry yet.
            }

            return null;
        }
    }

    /// <summary>
    /// Reads the DisplayVersion that WriteUninstallEntry stored; a missing key or an error gives
    /// null.
    /// </summary>
    public static string? InstalledVersion
    {
        get
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(UninstallKeyPath);
                return key?.GetValue("DisplayVersion") as string;
            }
            catch
            {
                return null;
            }
        }
    }

    public static bool IsInstalled => InstalledDirectory != null;

    /// <summary>
    /// Explains why a folder is not a sensible install target, or <c>null</c> if it is.
    /// <para>
    /// Deliberately conservative: the uninstaller deletes the folder, so it must never be
    /// pointed at a drive's top level or the Windows folder.
    /// </para>
    /// </summary>
    public static string? ValidateTarget(string? path)
    {
        // Surrounding spaces and quotes are stripped before resolving, so a pasted "\"D:\Tools\""
        // is checked as D:\Tools.
        if (string.IsNullOrWhiteSpace(path))
            return "Choose a folder to install into.";

        string full;
        try
        {
            full = Path.GetFullPath(path.Trim().Trim('"'));
        }
        catch (Exception ex)
        {
            return "That folder path is not valid: " + ex.Message;
        }

        if (!Path.IsPathRooted(full))
            return "Use a full path, for example " + DefaultInstallDir + ".";

        // Both sides are compared without a trailing separator. For "D:\", the root becomes "D:"
        // and the full path trims to "D:", so they match and the folder is rejected.
        var root = Path.GetPathRoot(full)?.TrimEnd(Path.DirectorySeparatorChar) ?? "";
        if (string.Equals(full.TrimEnd(Path.DirectorySeparatorChar), root, StringComparison.OrdinalIgnoreCase))
            return "Install QuanoNix into its own folder rather than the root of a drive.";

        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd(Path.DirectorySeparatorChar);
        // The Windows folder itself and folders inside it match. The separator is appended to the
        // prefix so a sibling such as C:\WindowsApps does not.
        if (string.Equals(full.TrimEnd(Path.DirectorySeparatorChar), windows, StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(windows + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return "Install QuanoNix outside the Windows folder.";

        return null;
    }

    /// <summary>
    /// Installs QuanoNix. Reports progress through <paramref name="progress"/> and stops with
    /// <see cref="OperationCanceledException"/> if <paramref name="cancellationToken"/> is set.
    /// </summary>
    public static void Install(InstallOptions options, IProgress<InstallStep> progress, CancellationToken cancellationToken)
    {
        // The trailing separator is trimmed because the later prefix checks build target +
        // separator. "D:\X\" becomes "D:\X", so "D:\X\a.dll" matches the prefix "D:\X\".
        var target = Path.GetFullPath(options.TargetDirectory.Trim().Trim('"'))
            .TrimEnd(Path.DirectorySeparatorChar);

        var targetProblem = ValidateTarget(target);
        if (targetProblem != null)
            throw new InvalidOperationException(targetProblem);

        progress.Report(new InstallStep("Closing any running copy of QuanoNix…", 0.05));
        // Runs before copying so the running program does not hold files that are about to be
        // overwritten.
        CloseRunningApp();

        // A random name keeps concurrent runs apart. The finally block deletes the staging folder
        // on success, failure or cancellation.
        var staging = Path.Combine(Path.GetTempPath(), "mills-setup-" + Guid.NewGuid().ToString("N"));
        try
        {
            progress.Report(new InstallStep("Unpacking version " + VersionText + "…", 0.15));
            Directory.CreateDirectory(staging);

            using (var payload = OpenPayload())
                ZipFile.ExtractToDirectory(payload, staging, overwriteFiles: true);

            // Cancellation is observed here and before each file copy; the steps after the copy
            // loop have no checkpoint.
            cancellationToken.ThrowIfCancellationRequested();

            // The executable must sit at the top level of the zip, since that is the path
            // shortcuts and registration point to.
            if (!File.Exists(Path.Combine(staging, ExeName)))
                throw new InvalidOperationException("The setup payload is incomplete: " + ExeName + " was not found in it.");

            progress.Report(new InstallStep("Creating " + target + "…", 0.30));
            Directory.CreateDirectory(target);

            // Probes before copying so a permission problem surfaces as one clear message and not
            // partway through the copy.
            AssertWritable(target);

            // Files the installation is about to replace are not "stale", so the manifest has to be
            // read before the new one is written.
            var previous = ReadManifestFiles(target);
            // Relative paths such as "lib\core.dll" are used so the same strings serve for
            // copying, manifest entries and stale comparison.
            var current = Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(staging, f))
                .ToList();
            // Case-insensitive, matching Windows paths. The uninstaller name is added so the stale
            // pass never deletes the uninstaller copy.
            var currentSet = new HashSet<string>(current, StringComparer.OrdinalIgnoreCase) { UninstallerName };

            progress.Report(new InstallStep("Copying " + current.Count + " files…", 0.40));
            foreach (var relative in current)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var destination = Path.Combine(target, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(Path.Combine(staging, relative), destination, overwrite: true);
            }

            // Remove files from an older version that this one no longer ships. Anything outside
            // the manifest is never touched.
            foreach (var stale in previous)
            {
                // Example: the previous manifest has ["app.dll", "old.dll"] and the current
                // payload has ["app.dll"], so only old.dll is deleted.
                if (currentSet.Contains(stale))
                    continue;

                string path;
                try
                {
                    // Resolving collapses ".." segments, so an entry that climbs out of the folder
                    // fails the prefix check below; entries that cannot be resolved are skipped.
                    path = Path.GetFullPath(Path.Combine(target, stale));
                }
                catch
                {
                    continue;
                }

                if (path.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && File.Exists(path))
                {
                    // A file that cannot be deleted is left behind without stopping the install.
                    try { File.Delete(path); } catch { }
                }
            }

            // Clears folders emptied by the stale pass; the target itself is kept.
            RemoveEmptyDirectories(target);

            progress.Report(new InstallStep("Adding the uninstaller…", 0.60));
            var uninstaller = Path.Combine(target, UninstallerName);

            // The process that is running right now is this setup. Copy it so the program has its
            // own uninstaller locally.
            var self = Environment.ProcessPath;
            // Skipped when the setup is already running from the installed uninstaller path,
            // because a file cannot be copied over itself while it runs. A null process path also
            // skips the copy.
            if (self != null && !string.Equals(Path.GetFullPath(self), uninstaller, StringComparison.OrdinalIgnoreCase))
                File.Copy(self, uninstaller, overwrite: true);

            progress.Report(new InstallStep("Adding Start menu and desktop shortcuts…", 0.70));
            var exePath = Path.Combine(target, ExeName);

            // A missing shortcut is annoying but not a reason to abort an otherwise complete
            // installation, so this step reports rather than throws. The uninstall entry below is
            // what makes the program installed as far as Windows is concerned.
            try
            {
                CreateShortcuts(target, exePath, options.DesktopShortcut);
            }
            catch (Exception ex)
            {
                progress.Report(new InstallStep(
                    "The program is installed, but the shortcuts could not be created: " + ex.Message, 0.74));
            }

            progress.Report(new InstallStep("Registering QuanoNix with Windows…", 0.82));
            // Unlike the shortcuts, a failure here propagates, and no new manifest or version.txt
            // is written after it.
            WriteUninstallEntry(target, exePath, uninstaller);

            // The manifest records only payload files, which keeps the uninstaller, manifest and
            // version.txt out of stale removal.
            WriteManifest(target, current);

            File.WriteAllText(Path.Combine(target, "version.txt"), VersionText + Environment.NewLine);

            progress.Report(new InstallStep("Cleaning up…", 0.94));
        }
        finally
        {
            TryDeleteDirectory(staging);
        }

        progress.Report(new InstallStep("QuanoNix " + VersionText + " is installed.", 1d));
    }

    /// <summary>
    /// Removes the installation. Settings, logs and cleaning history are kept by default and only
    /// removed when <paramref name="removeUserData"/> is set, since they belong to the person
    /// rather than the program.
    /// </summary>
    public static void Uninstall(string installDir, bool removeUserData, IProgress<InstallStep> progress)
    {
        // The folder is taken as given without ValidateTarget, and the trim matches the prefix
        // check below.
        var target = Path.GetFullPath(installDir).TrimEnd(Path.DirectorySeparatorChar);

        progress.Report(new InstallStep("Closing any running copy of QuanoNix…", 0.05));
        CloseRunningApp();

        progress.Report(new InstallStep("Removing the Start menu and desktop shortcuts…", 0.15));
        RemoveShortcuts();

        progress.Report(new InstallStep("Removing the Windows registration…", 0.25));
        RemoveUninstallEntry();

        progress.Report(new InstallStep("Removing program files…", 0.40));
        // An absent or unreadable manifest gives an empty list, and the whole folder is then left
        // to the final recursive delete.
        var manifested = ReadManifestFiles(target);

        // The uninstaller is the running process, so it is skipped here and its folder removed
        // last.
        var self = Environment.ProcessPath;

        foreach (var relative in manifested)
        {
            string path;
            try
            {
                path = Path.GetFullPath(Path.Combine(target, relative));
            }
            catch
            {
                continue;
            }

            // Belt and braces: never delete outside the install folder, whatever the manifest says.
            if (!path.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                continue;

            // The running uninstaller cannot delete its own file, so it is left for the folder
            // delete or restart removal.
            if (self != null && string.Equals(path, Path.GetFullPath(self), StringComparison.OrdinalIgnoreCase))
                continue;

            try { File.Delete(path); } catch { }
        }

        if (removeUserData)
        {
            progress.Report(new InstallStep("Removing settings and cleaning history…", 0.6));
            // Deleted only on request; errors are swallowed, so locked settings can remain.
            TryDeleteDirectory(DataDir);
        }

        progress.Report(new InstallStep("Finishing up…", 0.85));
        // The recursive delete also removes files outside the manifest, such as version.txt and
        // the manifest itself.
        TryDeleteDirectory(target);

        // If the folder is still there, something is holding it open, so it is removed at the
        // next restart.
        if (Directory.Exists(target))
            ScheduleRemoval(target);

        progress.Report(new InstallStep("QuanoNix was removed.", 1d));
    }

    /// <summary>Starts the installed copy, without waiting for it.</summary>
    public static void LaunchApp(string installDir)
    {
        // UseShellExecute starts the program through the shell, and its working directory is set
        // to the install folder. A missing executable raises FileNotFoundException before any
        // launch is tried.
        var exe = Path.Combine(installDir, ExeName);
        if (!File.Exists(exe))
            throw new FileNotFoundException(ExeName + " is missing from " + installDir + ".", exe);

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
        {
            UseShellExecute = true,
            WorkingDirectory = installDir
        });
    }

    /// <summary>
    /// Starts the installed copy as the <em>current</em> user rather than as this process.
    /// <para>
    /// Needed for launching after an install: the setup is elevated, and a process started from an
    /// elevated one inherits that elevation. Going through the shell hands the request
    /// to Explorer, which runs it at the user's own level.
    /// </para>
    /// </summary>
    public static void LaunchAppAsUser(string installDir)
    {
        // The path is quoted when passed to the shell so a folder containing spaces stays a single
        // argument.
        var exe = Path.Combine(installDir, ExeName);

        // Explorer starts the program un-elevated. If the shell is not available, fall back to a
        // direct start rather than leaving the user with nothing.
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + exe + "\"")
            {
                UseShellExecute = false
            });
        }
        catch
        {
            // The fallback inherits this process's elevation and can throw FileNotFoundException
            // if the executable is missing.
            LaunchApp(installDir);
        }
    }

    /// <summary>Asks any running copy to close, then waits for it.</summary>
    public static void CloseRunningApp()
    {
        // Matches processes by image name without ".exe", so every running copy of the program is
        // found.
        var running = System.Diagnostics.Process.GetProcessesByName(ProductName);
        if (running.Length == 0)
            return;

        foreach (var process in running)
        {
            try
            {
                // Sends the same request as a user closing the main window, which lets the program
                // save its state.
                process.CloseMainWindow();
            }
            catch
            {
                // Already closed or ignoring the request — handled below.
            }
        }

        // The sequence is a polite close, up to 8 s of waiting, a kill of each process tree and up
        // to 5 more seconds. The result of the final wait is ignored, so the install carries on.
        if (WaitForExit(running, TimeSpan.FromSeconds(8)))
            return;

        foreach (var process in running)
        {
            try
            {
                if (!process.HasExited)
                    process.Kill(entireProcessTree: true);
            }
            catch
            {
                // Best effort.
            }
        }

        WaitForExit(running, TimeSpan.FromSeconds(5));
    }

    private static bool WaitForExit(System.Diagnostics.Process[] processes, TimeSpan timeout)
    {
        // Polls every 200 ms until the deadline. A process whose state cannot be read counts as
        // exited, and a zero timeout returns false without checking.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            var allExited = processes.All(p =>
            {
                try { return p.HasExited; } catch { return true; }
            });

            if (allExited)
                return true;

            Thread.Sleep(200);
        }

        return false;
    }

    private static Stream OpenPayload()
    {
        // The resource name must match the embedded name exactly. The caller owns the returned
        // stream and disposes it.
        return typeof(InstallEngine).Assembly.GetManifestResourceStream(PayloadResource)
            ?? throw new InvalidOperationException("This setup file does not contain the application payload.");
    }

    private static void AssertWritable(string target)
    {
        // Writes and deletes a small file. An error from either call becomes the same message, so
        // a probe that could not be deleted may remain.
        var probe = Path.Combine(target, ".mills-write-test");
        try
        {
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Windows did not allow writing to " + target + ". Run the setup as administrator or choose another folder. " +
                ex.Message);
        }
    }

    private static void CreateShortcuts(string target, string exePath, bool desktop)
    {
        Directory.CreateDirectory(ProgramDataStartMenu);

        Shortcut.Create(
            Path.Combine(ProgramDataStartMenu, ProductName + ".lnk"),
            exePath,
            target,
            ProductName + " — cleanup and repair toolkit",
            exePath,
            "");

        // The "/uninstall" argument makes the relaunched setup open the uninstall window through
        // ParseMode.
        Shortcut.Create(
            Path.Combine(ProgramDataStartMenu, "Uninstall " + ProductName + ".lnk"),
            Path.Combine(target, UninstallerName),
            target,
            "Remove " + ProductName,
            exePath,
            "/uninstall");

        if (desktop)
        {
            Directory.CreateDirectory(DesktopDir);
            Shortcut.Create(
                Path.Combine(DesktopDir, ProductName + ".lnk"),
                exePath,
                target,
                ProductName + " — cleanup and repair toolkit",
                exePath,
                "");
        }
        else
        {
            // Honour the choice on reinstall as well — otherwise an icon added once would
            // silently stay forever even after it was unticked.
            var existing = Path.Combine(DesktopDir, ProductName + ".lnk");
            if (File.Exists(existing))
            {
                try { File.Delete(existing); } catch { }
            }
        }
    }

    private static void RemoveShortcuts()
    {
        // These three paths must stay the same as those CreateShortcuts builds, or a leftover link
        // survives uninstall.
        foreach (var link in new[]
        {
            Path.Combine(ProgramDataStartMenu, ProductName + ".lnk"),
            Path.Combine(ProgramDataStartMenu, $"Uninstall {ProductName}.lnk"),
            Path.Combine(DesktopDir, ProductName + ".lnk")
        })
        {
            try
            {
                if (File.Exists(link))
                    File.Delete(link);
            }
            catch
            {
                // Already gone.
            }
        }
    }

    /// <summary>
    /// Registers the program so Windows lists it under Settings ▸ Apps and runs
    /// <c>ObriFen.exe /uninstall</c> for it.
    /// </summary>
    private static void WriteUninstallEntry(string target, string exePath, string installedSetup)
    {
        // Every write goes under HKLM, so this needs the elevation the setup runs with.
        using var key = Registry.LocalMachine.CreateSubKey(UninstallKeyPath, writable: true)
            ?? throw new InvalidOperationException("Windows did not allow writing the uninstall entry.");

        key.SetValue("DisplayName", ProductName);
        key.SetValue("DisplayVersion", VersionText);
        key.SetValue("Publisher", Publisher);
        key.SetValue("InstallLocation", target);
        key.SetValue("DisplayIcon", exePath);
        // The path is quoted so Windows can launch an uninstaller under Program Files, whose path
        // contains a space.
        key.SetValue("UninstallString", "\"" + installedSetup + "\" /uninstall");
        // Uses local time in yyyyMMdd form, as the Apps list reads it.
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        key.SetValue("URLInfoAbout", HomePage);
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // Measured at this point, so it excludes the manifest and version.txt written afterwards.
        key.SetValue("EstimatedSize", EstimateSizeKb(target), RegistryValueKind.DWord);

        using var appPath = Registry.LocalMachine.CreateSubKey(AppPathKeyPath, writable: true)
            ?? throw new InvalidOperationException("Windows did not allow writing the App Paths entry.");

        // The unnamed default value gives the executable to launch, and Path is prepended to PATH
        // for that launch.
        appPath.SetValue("", exePath);
        appPath.SetValue("Path", target);
    }

    private static void RemoveUninstallEntry()
    {
        try
        {
            // throwOnMissingSubKey false covers a missing key. The catch also swallows access
            // errors, so uninstall continues without elevation.
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKeyPath, throwOnMissingSubKey: false);
        }
        catch
        {
            // Never existed.
        }

        try
        {
            Registry.LocalMachine.DeleteSubKeyTree(AppPathKeyPath, throwOnMissingSubKey: false);
        }
        catch
        {
            // Never existed.
        }
    }

    private static int EstimateSizeKb(string target)
    {
        try
        {
            long bytes = Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories)
                .Sum(f =>
                {
                    try { return new FileInfo(f).Length; }
                    catch { return 0L; }
                });

            // Integer division rounds down and the result is at least 1, so 1,500 bytes gives 1 KB
            // and an empty folder still reports 1.
            return (int)Math.Max(1, bytes / 1024);
        }
        catch
        {
            return 1;
        }
    }

    /// <summary>
    /// Serialized with default options and deserialized with the same defaults, so property names
    /// written and read always match.
    /// </summary>
    private sealed class InstallManifest
    {
        public string Version { get; set; } = "";

        public string Installed { get; set; } = "";

        public List<string> Files { get; set; } = new();
    }

    private static void WriteManifest(string target, List<string> files)
    {
        var manifest = new InstallManifest
        {
            Version = VersionText,
            Installed = DateTime.UtcNow.ToString("O"),
            Files = files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList()
        };

        File.WriteAllText(Path.Combine(target, ManifestName), JsonSerializer.Serialize(manifest, new JsonSerializerOptions
        {
            WriteIndented = true
        }));
    }

    private static List<string> ReadManifestFiles(string target)
    {
        try
        {
            var path = Path.Combine(target, ManifestName);
            if (!File.Exists(path))
                return new List<string>();

            // A "null" document, a missing Files list or malformed JSON all give an empty list,
            // which turns stale removal into a no-op.
            return JsonSerializer.Deserialize<InstallManifest>(File.ReadAllText(path))?.Files ?? new List<string>();
        }
        catch
        {
            return new List<string>();
        }
    }

    private static void RemoveEmptyDirectories(string target)
    {
        try
        {
            // Longest paths first, so "X\a\b" is handled before "X\a" and a parent emptied by its
            // child's removal is deleted in the same pass.
            foreach (var dir in Directory.EnumerateDirectories(target, "*", SearchOption.AllDirectories)
                         .OrderByDescending(d => d.Length))
            {
                try
                {
                    if (!Directory.EnumerateFileSystemEntries(dir).Any())
                        Directory.Delete(dir);
                }
                catch
                {
                    // Still held open.
                }
            }
        }
        catch
        {
            // Best effort.
        }
    }

    /// <summary>Queues a folder for deletion at the next restart; used when it is still in use.</summary>
    private static void ScheduleRemoval(string target)
    {
        try
        {
            // A null destination with the delay flag queues each entry for deletion at the next
            // restart: files, then subfolders deepest first, then the folder itself. Return values
            // are not checked.
            foreach (var file in Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories))
                MoveFileEx(file, null, 0x4 /* MOVEFILE_DELAY_UNTIL_REBOOT */);

            foreach (var dir in Directory.EnumerateDirectories(target, "*", SearchOption.AllDirectories)
                         .OrderByDescending(d => d.Length))
                MoveFileEx(dir, null, 0x4);

            MoveFileEx(target, null, 0x4);
        }
        catch
        {
            // Best effort only.
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            // Errors are swallowed, so a partly deleted tree can remain; Uninstall then checks
            // Directory.Exists for this.
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch
        {
            // Locked or already removed.
        }
    }
}
