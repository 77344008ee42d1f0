/*
 * Runs the installer either silently or through SetupWindow, with both paths sharing
 * PerformInstallation. That method closes running copies and unpacks the embedded payload.zip into
 * the target folder. It then creates shortcuts and registers uninstall and autostart through
 * InstallerCommon, reporting progress as a status text and a percentage. The silent path reads the
 * folder and launch options from the arguments and keeps earlier shortcut and autostart choices on
 * reinstall. The window path collects them from check boxes and runs the install on a background
 * thread, marshalling progress back to the UI thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using QuickMute.Installer.Shared;
using QuickMute.UI.Theme;
using Application = System.Windows.Application;

namespace QuickMute.Installer;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Any one of these switches, in any letter case and at any position, selects the silent
        // path; no window is shown and the app exits with code 0 once it returns, or 1 when the
        // install failed.
        if (e.Args.Any(a => 
            string.Equals(a, "--silent", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(a, "/silent", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(a, "-s", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(a, "/s", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(a, "/verysilent", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(a, "--verysilent", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(a, "/quiet", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(a, "--quiet", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(a, "-q", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(a, "/q", StringComparison.OrdinalIgnoreCase)))
        {
            Shutdown(RunSilentInstall(e.Args) ? 0 : 1);
        }
        else
        {
            var setupWindow = new SetupWindow();
            setupWindow.Show();
        }
    }

    /// <summary>
    /// Returns true only if every step finishes; an exception at any step returns false, possibly
    /// after some files were already extracted. progressCallback runs on the calling thread with
    /// percentages 10, 20, 35 to 65 during extraction, then 70, 88 and 100.
    /// </summary>
    public static bool PerformInstallation(string installDir, bool createDesktopShortcut, bool startWithWindows, Action<string, int>? progressCallback = null)
    {
        try
        {
            progressCallback?.Invoke("Closing any active QuickMute instances...", 10);
            InstallerCommon.CloseRunningInstances();
            // Gives the closed processes a moment to exit before their files are overwritten.
            Thread.Sleep(500);

            progressCallback?.Invoke("Preparing destination directory...", 20);
            if (!Directory.Exists(installDir))
            {
                Directory.CreateDirectory(installDir);
            }

            progressCallback?.Invoke("Extracting application binaries...", 35);
            var assembly = Assembly.GetExecutingAssembly();
            // Tries the bare resource name first, then the namespace-qualified one.
            using (var payloadStream = assembly.GetManifestResourceStream("payload.zip") 
                                    ?? assembly.GetManifestResourceStream("QuickMuteSetup.Resources.payload.zip"))
            {
                if (payloadStream == null)
                    throw new FileNotFoundException("Embedded application payload was not found in setup resources.");

                using (var archive = new ZipArchive(payloadStream, ZipArchiveMode.Read))
                {
                    int totalEntries = archive.Entries.Count;
                    int extracted = 0;
                    foreach (var entry in archive.Entries)
                    {
                        extracted++;
                        // Example: with 10 entries the fifth gives 35 + 5/10 × 30 = 50 and the
                        // last gives 65; an empty archive skips the loop, so the division never
                        // runs with zero.
                        int percent = 35 + (int)((double)extracted / totalEntries * 30.0);
                        progressCallback?.Invoke($"Extracting {entry.Name}...", percent);

                        // Directory entries have an empty Name; they count toward progress but are
                        // not extracted, since folders are created from file paths below.
                        if (string.IsNullOrEmpty(entry.Name))
                            continue;

                        string destPath = Path.Combine(installDir, entry.FullName);
                        string? destDir = Path.GetDirectoryName(destPath);
                        if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                        {
                            Directory.CreateDirectory(destDir);
                        }

                        // Overwrite is true, so a reinstall replaces existing files.
                        entry.ExtractToFile(destPath, true);
                    }
                }
            }

            progressCallback?.Invoke("Creating Start Menu and Desktop shortcuts...", 70);
            string exePath = Path.Combine(installDir, "QuickMute.exe");
            string iconPath = Path.Combine(installDir, "Assets", "Icons", "app", "quickmute.ico");
            // Falls back to the executable's own icon when the payload has no separate .ico file.
            if (!File.Exists(iconPath))
            {
                iconPath = exePath;
            }

            // The Start Menu shortcut is always created; only the desktop one depends on the
            // option.
            InstallerCommon.CreateShortcut(
                InstallerCommon.StartMenuShortcutPath,
                exePath,
                iconPath,
                "Fast, focused-window audio muting and ducking utility for Windows 10/11");

            if (createDesktopShortcut)
            {
                InstallerCommon.CreateShortcut(
                    InstallerCommon.DesktopShortcutPath,
                    exePath,
                    iconPath,
                    "Fast, focused-window audio muting and ducking utility for Windows 10/11");
            }

            progressCallback?.Invoke("Registering application with Windows...", 88);
            InstallerCommon.RegisterUninstall(installDir);
            InstallerCommon.SetStartup(startWithWindows, installDir);

            progressCallback?.Invoke("Installation completed!", 100);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The folder comes from the first --dir, --target-dir or /dir switch that has a value after
    /// it, with surrounding quotes removed; a switch as the last argument is ignored, and with no
    /// folder InstallerCommon.ResolveInstallDir decides. Returns false, without launching the app,
    /// when the install failed.
    /// </summary>
    private static bool RunSilentInstall(string[] args)
    {
        string targetDir = string.Empty;
        bool noLaunch = args.Any(a =>
            string.Equals(a, "--no-launch", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(a, "--nolaunch", StringComparison.OrdinalIgnoreCase));

        for (int i = 0; i < args.Length; i++)
        {
            if ((string.Equals(args[i], "--dir", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[i], "--target-dir", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(args[i], "/dir", StringComparison.OrdinalIgnoreCase)) &&
                i + 1 < args.Length)
            {
                targetDir = args[i + 1].Trim('"', '\'');
                break;
            }
        }

        if (string.IsNullOrWhiteSpace(targetDir))
        {
            targetDir = InstallerCommon.ResolveInstallDir();
        }

        bool wasInstalled = InstallerCommon.IsInstalled();
        // On a first install both shortcut and autostart are on; on reinstall each stays as it
        // currently is, so a deleted desktop shortcut is not recreated.
        bool shortcut = !wasInstalled || File.Exists(InstallerCommon.DesktopShortcutPath);
        bool startup = !wasInstalled || InstallerCommon.IsStartupEnabled();

        if (!PerformInstallation(targetDir, shortcut, startup))
            return false;

        if (!noLaunch)
        {
            // After a successful install, the launch depends only on whether QuickMute.exe exists.
            string exePath = Path.Combine(targetDir, "QuickMute.exe");
            if (File.Exists(exePath))
            {
                // Starts the app with the --updated argument unless --no-launch or --nolaunch was
                // given.
                Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = "--updated",
                    UseShellExecute = true
                });
            }
        }
        return true;
    }
}

public partial class SetupWindow : ChromeWindow
{
    /// <summary>
    /// The install folder shown in InstallPathText; the two are always updated together.
    /// </summary>
    private string _selectedInstallDir;

    public SetupWindow()
    {
        InitializeComponent();
        _selectedInstallDir = InstallerCommon.DefaultInstallDir;
        InstallPathText.Text = _selectedInstallDir;

        var currentVersion = typeof(SetupWindow).Assembly.GetName().Version;
        // Shows only Major.Minor.Build, for example v1.4.2; the text is blank when the assembly
        // has no version.
        VersionText.Text = currentVersion is null 
            ? string.Empty 
            : $"v{currentVersion.Major}.{currentVersion.Minor}.{currentVersion.Build}";
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        // Any failure around the dialog is swallowed and the previous selection kept.
        try
        {
            // Opens at the parent of the current selection when that folder exists, otherwise at
            // the local application data folder.
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Select Installation Directory",
                InitialDirectory = Directory.Exists(_selectedInstallDir) 
                    ? Path.GetDirectoryName(_selectedInstallDir) ?? _selectedInstallDir 
                    : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            };

            if (dialog.ShowDialog(this) == true)
            {
                string selected = dialog.FolderName;
                if (!string.IsNullOrWhiteSpace(selected))
                {
                    // Ensure we build a neat app directory inside the chosen folder
                    if (!string.Equals(
                        Path.GetFileName(selected.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
                        "QuickMute",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        // Example: choosing D:\Apps yields D:\Apps\QuickMute, while
                        // D:\Apps\QuickMute\ is kept as chosen because the trailing separator is
                        // trimmed only for the name check.
                        selected = Path.Combine(selected, "QuickMute");
                    }
                    _selectedInstallDir = selected;
                    InstallPathText.Text = _selectedInstallDir;
                }
            }
        }
        catch (Exception)
        {
        }
    }

    private async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        // Switches to the progress view before the install starts; nothing switches back to the
        // options view.
        InstallView.Visibility = Visibility.Collapsed;
        ProgressView.Visibility = Visibility.Visible;

        string targetDir = string.IsNullOrWhiteSpace(_selectedInstallDir)
            ? InstallerCommon.DefaultInstallDir
            : _selectedInstallDir;

        // Check box values are read here on the UI thread, since WPF controls cannot be accessed
        // from the Task.Run thread below.
        bool createDesktop = DesktopShortcutCheck.IsChecked ?? false;
        bool startWithWin = StartWithWindowsCheck.IsChecked ?? false;
        bool launchAfter = StartAfterInstallCheck.IsChecked ?? false;

        bool success = await Task.Run(() =>
        {
            return App.PerformInstallation(targetDir, createDesktop, startWithWin, (status, percent) =>
            {
                // Dispatcher.Invoke blocks the installing thread until the UI has been updated, so
                // progress messages appear in order.
                Dispatcher.Invoke(() =>
                {
                    StatusLabel.Text = status;
                    InstallProgressBar.Value = percent;
                    DetailLabel.Text = $"Processing: {percent}%";
                });
            });
        });

        if (success)
        {
            // The final text and a full bar stay visible for 600 ms before the window closes.
            DetailLabel.Text = launchAfter ? "Finished! Launching QuickMute..." : "Finished!";
            InstallProgressBar.Value = 100;
            await Task.Delay(600);

            if (launchAfter)
            {
                string exePath = Path.Combine(targetDir, "QuickMute.exe");
                if (File.Exists(exePath))
                {
                    Process.Start(new ProcessStartInfo { FileName = exePath, UseShellExecute = true });
                }
            }
            Close();
        }
        else
        {
            DetailLabel.Text = "Installation encountered an issue.";
            StatusLabel.Text = "Installation Incomplete";
            // FindResource throws if no Brush.Danger resource can be found.
            InstallProgressBar.Foreground = (System.Windows.Media.Brush)FindResource("Brush.Danger");
            await Task.Delay(2000);
            Close();
        }
    }
}
