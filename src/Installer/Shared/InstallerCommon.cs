/*
 * Holds the locations and Windows steps that both install paths share: the default install folder
 * and shortcut paths, closing running copies of the app, writing shortcuts through the Windows
 * Script Host, and the per-user uninstall and autostart entries in the registry. The uninstall
 * entry also records the install folder, so a later silent install finds it again.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace QuickMute.Installer.Shared;

public static class InstallerCommon
{
    private const string AppName = "QuickMute";
    private const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\QuickMute";
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static string DefaultInstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppName);

    public static string StartMenuShortcutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName + ".lnk");

    public static string DesktopShortcutPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk");

    /// <summary>
    /// Ends every running QuickMute process; one that has already exited or cannot be ended is
    /// passed over.
    /// </summary>
    public static void CloseRunningInstances()
    {
        foreach (var process in Process.GetProcessesByName(AppName))
        {
            using (process)
            {
                try
                {
                    process.Kill();
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
                {
                }
            }
        }
    }

    /// <summary>
    /// Writes a .lnk file through the WScript.Shell COM object, creating the shortcut's folder when
    /// it is missing; the shortcut starts in the target's folder.
    /// </summary>
    public static void CreateShortcut(string shortcutPath, string targetPath, string iconPath, string description)
    {
        string? shortcutDir = Path.GetDirectoryName(shortcutPath);
        if (!string.IsNullOrEmpty(shortcutDir))
        {
            Directory.CreateDirectory(shortcutDir);
        }

        Type shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("The Windows Script Host shell is not available.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = targetPath;
        shortcut.WorkingDirectory = Path.GetDirectoryName(targetPath) ?? string.Empty;
        shortcut.IconLocation = iconPath + ",0";
        shortcut.Description = description;
        shortcut.Save();
    }

    /// <summary>
    /// The uninstall command is a single cmd.exe line that ends running copies, then deletes the
    /// install folder, both shortcuts, the autostart value and this entry itself.
    /// </summary>
    public static void RegisterUninstall(string installDir)
    {
        string exePath = Path.Combine(installDir, AppName + ".exe");
        string uninstall =
            $"cmd.exe /c taskkill /f /im {AppName}.exe" +
            $" & rmdir /s /q \"{installDir}\"" +
            $" & del /f /q \"{StartMenuShortcutPath}\" \"{DesktopShortcutPath}\"" +
            $" & reg delete \"HKCU\\{RunKeyPath}\" /v {AppName} /f" +
            $" & reg delete \"HKCU\\{UninstallKeyPath}\" /f";

        using var key = Registry.CurrentUser.CreateSubKey(UninstallKeyPath);
        key.SetValue("DisplayName", AppName);
        key.SetValue("DisplayIcon", exePath);
        key.SetValue("InstallLocation", installDir);
        key.SetValue("UninstallString", uninstall);
    }

    public static void SetStartup(bool enable, string installDir)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (enable)
            key.SetValue(AppName, $"\"{Path.Combine(installDir, AppName + ".exe")}\"");
        else
            key.DeleteValue(AppName, false);
    }

    public static bool IsInstalled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(UninstallKeyPath);
        return key is not null;
    }

    public static bool IsStartupEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return key?.GetValue(AppName) is not null;
    }

    /// <summary>
    /// The folder recorded by an earlier install, else DefaultInstallDir.
    /// </summary>
    public static string ResolveInstallDir()
    {
        using var key = Registry.CurrentUser.OpenSubKey(UninstallKeyPath);
        return key?.GetValue("InstallLocation") is string dir && !string.IsNullOrWhiteSpace(dir)
            ? dir
            : DefaultInstallDir;
    }
}
