/*
 * Tests InstallEngine: payload contents, target validation, refused installs, uninstall of a fake
 * installed tree, and closing or launching the app. A module initializer points XDG_CONFIG_HOME at
 * a temp root before any test runs. Each test then works inside its own TempFolder, which it
 * disposes at the end.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using QuanoNix.Setup;
using Xunit;

// CloseRunningApp ends every process named QuanoNix, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuanoNix.Setup.Tests;

/// <summary>A folder under the temp path that a test creates and removes.</summary>
internal sealed class TempFolder : IDisposable
{
    /// <summary>
    /// The folder is created as soon as the object is constructed. Each instance gets its own
    /// uniquely named directory.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("obrifen-test-").FullName;

    public void Dispose()
    {
        // The existence check lets Dispose run without throwing even if the folder is already
        // gone.
        if (Directory.Exists(Path))
            Directory.Delete(Path, recursive: true);
    }
}

internal static class Settings
{
    /// <summary>The folder that stands for the user's settings root, so DataDir lies in a folder the tests made.</summary>
    public static readonly string Root = Directory.CreateTempSubdirectory("obrifen-config-").FullName;

    /// <summary>
    /// A module initializer runs before any test code in this assembly, so every test sees the
    /// redirected settings root.
    /// </summary>
    [ModuleInitializer]
    internal static void PointDataDirHere()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        // Root outlives the individual tests, so it is removed only when the test process exits.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, recursive: true);
    }
}

public class InstallTests
{
    [Fact]
    public void Payload_holds_the_application_at_its_top_level()
    {
        using var payload = typeof(InstallEngine).Assembly.GetManifestResourceStream("payload.zip");
        // GetManifestResourceStream returns null for an unknown name, so this catches a missing
        // embedded payload.
        Assert.NotNull(payload);
        using var zip = new ZipArchive(payload);
        // The full name must equal ExeName exactly, so an executable nested under a folder prefix
        // would fail.
        Assert.Contains(zip.Entries, e => e.FullName == InstallEngine.ExeName);
    }

    [Fact]
    public void Install_into_a_refused_target_throws_its_message_and_creates_nothing()
    {
        using var temp = new TempFolder();
        var target = Path.Combine(temp.Path, "QuanoNix");
        // The test depends on ValidateTarget refusing this path. Install must then throw that same
        // message without creating the target.
        var problem = InstallEngine.ValidateTarget(target);
        Assert.NotNull(problem);

        var ex = Assert.Throws<InvalidOperationException>(() => InstallEngine.Install(
            new InstallOptions { TargetDirectory = target }, new Progress<InstallStep>(), CancellationToken.None));

        Assert.Equal(problem, ex.Message);
        Assert.False(Directory.Exists(target));
    }

    [Fact]
    public void ValidateTarget_names_each_kind_of_bad_path()
    {
        Assert.Equal("Choose a folder to install into.", InstallEngine.ValidateTarget("  "));
        Assert.Equal("Install QuanoNix into its own folder rather than the root of a drive.",
            InstallEngine.ValidateTarget(Path.GetPathRoot(Path.GetTempPath())));
        // The embedded null character makes the path invalid.
        Assert.StartsWith("That folder path is not valid: ", InstallEngine.ValidateTarget("bad\0path"));
    }
}

public class UninstallTests
{
    /// <summary>
    /// Builds a fake installed tree whose manifest also lists "../outside.txt", a path that
    /// resolves outside the target. The caller owns the returned TempFolder and must dispose it.
    /// </summary>
    private static (TempFolder Temp, string Target, string Outside) Installed()
    {
        var temp = new TempFolder();
        var target = Path.Combine(temp.Path, "QuanoNix");
        Directory.CreateDirectory(Path.Combine(target, "lib"));
        File.WriteAllText(Path.Combine(target, "QuanoNix.exe"), "app");
        File.WriteAllText(Path.Combine(target, "lib", "core.dll"), "lib");
        var outside = Path.Combine(temp.Path, "outside.txt");
        File.WriteAllText(outside, "not ours");
        File.WriteAllText(Path.Combine(target, "install-manifest.json"),
            """{ "Version": "1.0.0", "Installed": "", "Files": [ "QuanoNix.exe", "lib/core.dll", "../outside.txt" ] }""");
        Directory.CreateDirectory(InstallEngine.DataDir);
        File.WriteAllText(Path.Combine(InstallEngine.DataDir, "settings.json"), "{}");
        return (temp, target, outside);
    }

    [Fact]
    public void Uninstall_removes_the_folder_keeps_settings_and_never_climbs_out()
    {
        // Confirms DataDir sits under the test root, so deleting user data cannot reach real
        // settings.
        Assert.StartsWith(Settings.Root, InstallEngine.DataDir);
        var (temp, target, outside) = Installed();
        using (temp)
        {
            InstallEngine.Uninstall(target, removeUserData: false, new Progress<InstallStep>());

            Assert.False(Directory.Exists(target));
            // The outside file must survive even though the manifest names it.
            Assert.True(File.Exists(outside));
            Assert.True(File.Exists(Path.Combine(InstallEngine.DataDir, "settings.json")));
        }
    }

    [Fact]
    public void Uninstall_with_removeUserData_deletes_the_settings()
    {
        var (temp, target, _) = Installed();
        using (temp)
        {
            InstallEngine.Uninstall(target, removeUserData: true, new Progress<InstallStep>());

            Assert.False(Directory.Exists(target));
            // With removeUserData set, the whole DataDir folder is expected to be gone.
            Assert.False(Directory.Exists(InstallEngine.DataDir));
        }
    }
}

public class ProcessTests
{
    [Fact]
    public void CloseRunningApp_ends_a_running_copy()
    {
        using var temp = new TempFolder();
        var copy = Path.Combine(temp.Path, InstallEngine.ProductName);
        // Copying /bin/sleep under ProductName gives the process a matching name; the test is
        // Unix-only.
        File.Copy("/bin/sleep", copy);
        File.SetUnixFileMode(copy, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var running = System.Diagnostics.Process.Start(copy, "60");

        InstallEngine.CloseRunningApp();

        // HasExited is read straight away, so CloseRunningApp must wait for the process to end
        // before it returns.
        Assert.True(running.HasExited);
    }

    [Fact]
    public void LaunchApp_without_the_executable_throws_FileNotFoundException()
    {
        using var temp = new TempFolder();
        Assert.Throws<FileNotFoundException>(() => InstallEngine.LaunchApp(temp.Path));
    }

    [Fact]
    public void LaunchAppAsUser_starts_the_installed_copy()
    {
        using var temp = new TempFolder();
        var exe = Path.Combine(temp.Path, InstallEngine.ExeName);
        // The script writes the marker into $PWD, so the test passes only if the app starts with
        // the install folder as its working directory.
        File.WriteAllText(exe, "#!/bin/sh\necho started > \"$PWD/marker\"\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        InstallEngine.LaunchAppAsUser(temp.Path);

        var marker = Path.Combine(temp.Path, "marker");
        // Polls at most 100 times, 100 ms apart, allowing about 10 seconds for the marker to
        // appear.
        for (var i = 0; i < 100 && !File.Exists(marker); i++)
            Thread.Sleep(100);
        Assert.True(File.Exists(marker));
    }
}
