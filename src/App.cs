/*
 * Reads the command line once at startup into the static Mode and InstallDirectory, then does one
 * of two things: it runs a windowless install that reports its result as the process exit code, or
 * it opens the uninstall or setup window. A silent run picks its folder from /dir, then the
 * registered install location, then the default. It writes failures to a log in the temp folder
 * because no window shows them.
 */
using System.IO;
using System.Windows;

namespace QuanoNix.Setup;

/// <summary>
/// The setup program. <c>ObriFen.exe</c> installs by default, and becomes the
/// uninstaller when relaunched with <c>/uninstall</c>, which the Windows uninstall list uses.
/// An <c>/update</c> argument starts it in update mode.
/// Add <c>/silent</c> to skip the window entirely: <c>ObriFen.exe /silent /dir "path"</c>.
/// </summary>
public partial class App : Application
{
    /// <summary>What this launch should do.</summary>
    public static SetupMode Mode { get; private set; }

    /// <summary>The target folder named with <c>/dir</c>, or <c>null</c> to use the default.</summary>
    public static string? InstallDirectory { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Both statics are filled before the silent path or any window runs.
        Mode = ParseMode(e.Args);
        InstallDirectory = ReadArgument(e.Args, "/dir");

        // Silent mode takes priority over the other modes, so /silent combined with /uninstall
        // reaches RunSilentInstall and exits with code 1.
        if (IsSilent(e.Args))
        {
            // Hidden install for deployment tooling. The exit code carries the result, because
            // nobody is watching the window.
            Environment.Exit(RunSilentInstall());
            return;
        }

        // /update still opens the setup window, which is given the mode.
        MainWindow = Mode == SetupMode.Uninstall
            ? new UninstallWindow()
            : new SetupWindow(Mode);

        MainWindow.Show();
    }

    /// <summary>
    /// Any of four spellings selects silent mode, compared without case and at any position in the
    /// arguments.
    /// </summary>
    private static bool IsSilent(string[] args)
    {
        foreach (var arg in args)
        {
            if (string.Equals(arg, "/silent", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(arg, "/S", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(arg, "/quiet", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(arg, "--silent", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    private static int RunSilentInstall()
    {
        if (Mode == SetupMode.Uninstall)
            return Fail("Silent uninstall is not supported. Run the setup with /uninstall to use the window.");

        // Example: with no /dir and a registration at D:\Tools\App, it reinstalls there; with
        // neither, it uses the Program Files default.
        var target = InstallDirectory ?? InstallEngine.InstalledDirectory ?? InstallEngine.DefaultInstallDir;
        // Checked here so a bad path gives exit code 1 and a log line rather than an exception
        // thrown from Install.
        var problem = InstallEngine.ValidateTarget(target);
        if (problem != null)
            return Fail(problem);

        try
        {
            // A Progress with no handler drops every step report. DesktopShortcut false also
            // deletes a desktop icon left by an earlier install.
            InstallEngine.Install(
                new InstallOptions { TargetDirectory = target, DesktopShortcut = false, LaunchWhenDone = false },
                new Progress<InstallStep>(),
                CancellationToken.None);
            return 0;
        }
        catch (Exception ex)
        {
            return Fail(ex.ToString());
        }
    }

    /// <summary>
    /// Appends a timestamped line to the setup log in the temp folder and returns 1 as the exit
    /// code. A failed write is swallowed, so the result is still 1.
    /// </summary>
    private static int Fail(string message)
    {
        try
        {
            File.AppendAllText(
                Path.Combine(Path.GetTempPath(), "QuanoNix-Setup.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine);
        }
        catch
        {
            // Best effort.
        }

        return 1;
    }

    /// <summary>
    /// The first recognised argument wins, so "/update /uninstall" gives Update; no match,
    /// including no arguments, gives Install.
    /// </summary>
    private static SetupMode ParseMode(string[] args)
    {
        foreach (var arg in args)
        {
            if (string.Equals(arg, "/uninstall", StringComparison.OrdinalIgnoreCase))
                return SetupMode.Uninstall;

            if (string.Equals(arg, "/update", StringComparison.OrdinalIgnoreCase))
                return SetupMode.Update;
        }

        return SetupMode.Install;
    }

    /// <summary>
    /// Returns the argument after the first match of name. The loop stops one short of the end, so
    /// a trailing /dir with no value gives null. Example: ["/silent", "/dir", "D:\X"] returns
    /// "D:\X".
    /// </summary>
    private static string? ReadArgument(string[] args, string name)
    {
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        }

        return null;
    }
}
