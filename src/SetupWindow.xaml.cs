/*
 * Runs the install and update screen. The constructor fills in the target folder and, for an
 * update, locks the path and relabels the window. The install then runs on a worker thread through
 * InstallEngine, and its progress steps flow back into the status text and bar. Two flags steer
 * the handlers: _busy blocks closing and repeat clicks while work runs, and _installed turns the
 * main button into a close button once the install has succeeded. In update mode the install
 * starts by itself when the window loads, and the application exits after the new copy is started.
 */
using System;
using System.Windows;

namespace QuanoNix.Setup;

/// <summary>
/// Only Update changes this window's behaviour; the constructor has no branch for any other value,
/// so they all act like Install.
/// </summary>
public enum SetupMode
{
    Install,
    Update,
    Uninstall,
}

public partial class SetupWindow : Window
{
    private readonly SetupMode _mode;
    /// <summary>
    /// Set by SetBusy(true) until the work ends; while it is set, the Closing handler cancels every
    /// close and both buttons ignore clicks.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set only after a successful install; from then on the main button closes the window and the
    /// progress bar stays visible.
    /// </summary>
    private bool _installed;

    public SetupWindow(SetupMode mode)
    {
        _mode = mode;
        InitializeComponent();

        // The first non-null source wins: App.InstallDirectory, then the folder of an existing
        // install, then the default. With no override and an install in D:\Tools\QuanoNix, the box
        // shows D:\Tools\QuanoNix.
        var target = App.InstallDirectory ?? InstallEngine.InstalledDirectory ?? InstallEngine.DefaultInstallDir;
        PathBox.Text = target;
        VersionText.Text = "Version " + InstallEngine.VersionText;

        if (mode == SetupMode.Update)
        {
            Title = "QuanoNix update";
            TitleText.Text = "Updating QuanoNix";
            var installed = InstallEngine.InstalledVersion;
            SubtitleText.Text = string.IsNullOrWhiteSpace(installed)
                ? $"Installing {InstallEngine.VersionText}."
                : $"Updating {installed} to {InstallEngine.VersionText}.";
            PathBox.IsEnabled = false;
            BrowseBtn.Visibility = Visibility.Collapsed;
            PathNote.Visibility = Visibility.Collapsed;
            UpdateNote.Visibility = Visibility.Visible;
            UpdateNote.Text = "Settings, cleaning rules and history are kept. QuanoNix closes while its files are replaced, then starts again.";
            DataCheck.Visibility = Visibility.Visible;
            DataCheck.IsChecked = true;
            // The box only shows that data is kept; with hit testing off, clicks cannot untick it.
            DataCheck.IsHitTestVisible = false;
            InstallBtn.Content = "Update now";
            StatusText.Text = "Ready to update.";
        }

        Loaded += SetupWindow_Loaded;
        // Cancelling the close while busy keeps the window, and its progress handler, alive until
        // the worker finishes.
        Closing += (_, e) => { if (_busy) e.Cancel = true; };
    }

    private async void SetupWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // An update needs no input, so it starts as soon as the window is shown and always starts
        // the app again afterwards.
        if (_mode == SetupMode.Update)
            await RunInstallAsync(startOnFinish: true);
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose where to install QuanoNix",
            InitialDirectory = System.IO.Directory.Exists(PathBox.Text) ? PathBox.Text : InstallEngine.DefaultInstallDir,
            Multiselect = false,
        };
        if (dialog.ShowDialog(this) == true)
        {
            // Pick a folder and we append our own name, so "C:\Apps" becomes
            // "C:\Apps\QuanoNix" rather than dumping files in the folder.
            PathBox.Text = System.IO.Path.Combine(dialog.FolderName, InstallEngine.ProductName);
        }
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;
        if (_installed)
        {
            Close();
            return;
        }
        await RunInstallAsync(startOnFinish: LaunchCheck.IsChecked == true);
    }

    private async System.Threading.Tasks.Task RunInstallAsync(bool startOnFinish)
    {
        var target = PathBox.Text;
        var problem = InstallEngine.ValidateTarget(target);
        if (problem is not null)
        {
            MessageBox.Show(this, problem, "QuanoNix setup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        SetBusy(true);
        var options = new InstallOptions
        {
            TargetDirectory = target.Trim(),
            DesktopShortcut = DesktopCheck.IsChecked == true,
            LaunchWhenDone = startOnFinish,
        };

        // A Progress<T> created here captures the UI thread's context, so each step reported from
        // the worker updates the controls on the UI thread.
        IProgress<InstallStep> progress = new Progress<InstallStep>(step =>
        {
            StatusText.Text = step.Text;
            Bar.Value = step.Fraction;
        });

        try
        {
            // Task.Run keeps the window responsive; any exception thrown by Install comes back at
            // this await and lands in the catch below.
            await System.Threading.Tasks.Task.Run(() => InstallEngine.Install(options, progress, System.Threading.CancellationToken.None));

            _installed = true;
            Bar.Value = 1;
            StatusText.Text = $"QuanoNix {InstallEngine.VersionText} is installed in {options.TargetDirectory}.";
            InstallBtn.Content = "Close";
            CloseBtn.Visibility = Visibility.Collapsed;
            // SetBusy(false) re-enables every input, so it has to run before the lines below that
            // disable them again.
            SetBusy(false);
            InstallBtn.IsEnabled = true;
            CloseBtn.IsEnabled = false;

            // Lock the result down so "Close" is the only way out.
            PathBox.IsEnabled = false;
            BrowseBtn.IsEnabled = false;
            DesktopCheck.IsEnabled = false;
            LaunchCheck.IsEnabled = false;

            if (startOnFinish)
            {
                InstallEngine.LaunchAppAsUser(options.TargetDirectory);
                // After an update the whole application exits once the new copy has been started.
                if (_mode == SetupMode.Update)
                    System.Windows.Application.Current.Shutdown();
            }
        }
        catch (Exception ex)
        {
            SetBusy(false);
            Bar.Value = 0;
            StatusText.Text = "The installation did not finish.";
            MessageBox.Show(this,
                "The installation did not finish.\n\n" + ex.Message + "\n\nNothing was left half-installed: run the setup again to retry.",
                "QuanoNix setup", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        // After a successful install the bar stays visible at its full value, even when not busy.
        Bar.Visibility = busy || _installed ? Visibility.Visible : Visibility.Hidden;
        InstallBtn.IsEnabled = !busy;
        BrowseBtn.IsEnabled = !busy;
        // The path stays locked in update mode, matching what the constructor set.
        PathBox.IsEnabled = !busy && _mode != SetupMode.Update;
        DesktopCheck.IsEnabled = !busy;
        LaunchCheck.IsEnabled = !busy;
        CloseBtn.IsEnabled = !busy;
        if (busy)
        {
            Bar.Value = 0;
            StatusText.Text = "Preparing…";
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        if (!_busy)
            Close();
    }
}
