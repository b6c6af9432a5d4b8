/*
 * Runs the uninstall screen. The constructor decides which folder to remove and whether anything
 * is there. The remove button asks for confirmation, then runs InstallEngine.Uninstall on a worker
 * thread and shows its progress in the bar. _busy blocks closing and repeat clicks during removal,
 * and _removed turns the remove button into a close button after success.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace QuanoNix.Setup;

public partial class UninstallWindow : Window
{
    private readonly string _installDir;
    private bool _busy;
    private bool _removed;

    public UninstallWindow()
    {
        InitializeComponent();
        // The folder registered with Windows is authoritative; if that left,
        // fall back to wherever this exe came from so the user can still clean
        // up a broken install.
        var registered = InstallEngine.InstalledDirectory;
        var version = InstallEngine.InstalledVersion;
        _installDir = registered
            ?? Path.GetDirectoryName(Environment.ProcessPath)
            ?? InstallEngine.DefaultInstallDir;

        VersionText.Text = string.IsNullOrWhiteSpace(version) ? "" : "Installed version " + version;
        LocationText.Text = $"QuanoNix is installed in {_installDir}.";

        if (!Directory.Exists(_installDir))
        {
            CloseBtn.Content = "Close";
            RemoveBtn.IsEnabled = false;
            StatusText.Text = "The install folder no longer exists. There is nothing to remove.";
            // Returning here skips attaching the Closing guard; the remove button is disabled, so
            // nothing can become busy.
            return;
        }
        else if (registered is null)
        {
            // The version line is cleared so that only the found files are described.
            VersionText.Text = "";
            LocationText.Text = "QuanoNix is not registered with Windows, but files were found in " + _installDir + ".";
        }

        Closing += (_, e) => { if (_busy) e.Cancel = true; };
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;
        if (_removed)
        {
            Close();
            return;
        }

        // Read once before the worker starts, so disabling the checkbox later has no effect on the
        // run.
        var removeData = DataCheck.IsChecked == true;
        var confirm = MessageBox.Show(this,
            "Remove QuanoNix from this PC?\n\n" + (removeData
                ? "Your settings, cleaning rules and cleaning history in %APPDATA%\\QuanoNix will also be deleted."
                : "Your settings, cleaning rules and cleaning history in %APPDATA%\\QuanoNix will be kept."),
            "Uninstall QuanoNix", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.OK)
            return;

        _busy = true;
        Bar.Visibility = Visibility.Visible;
        Bar.Value = 0;
        RemoveBtn.IsEnabled = false;
        CloseBtn.IsEnabled = false;
        DataCheck.IsEnabled = false;
        StatusText.Text = "Removing…";

        IProgress<InstallStep> progress = new Progress<InstallStep>(step =>
        {
            StatusText.Text = step.Text;
            Bar.Value = step.Fraction;
        });

        try
        {
            // The worker gets the folder chosen at construction; exceptions from Uninstall come
            // back at this await and go to the catch.
            await Task.Run(() => InstallEngine.Uninstall(_installDir, removeData, progress));
            _removed = true;
            Bar.Value = 1;
            StatusText.Text = "QuanoNix was removed.";
            RemoveBtn.Content = "Close";
            RemoveBtn.IsEnabled = true;
            CloseBtn.Visibility = Visibility.Collapsed;
            _busy = false;
        }
        catch (Exception ex)
        {
            // On failure the buttons come back so the user can retry or close.
            _busy = false;
            Bar.Value = 0;
            StatusText.Text = "The removal did not finish.";
            RemoveBtn.IsEnabled = true;
            CloseBtn.IsEnabled = true;
            MessageBox.Show(this, "The removal did not finish.\n\n" + ex.Message,
                "Uninstall QuanoNix", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        if (!_busy)
            Close();
    }
}
