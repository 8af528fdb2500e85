/*
 * The maintenance modes of the main window and their log. --install copies the running executable
 * to the fixed per-user location, registers it under HKCU (Uninstall and App Paths entries), starts
 * the installed copy and ends this process. --uninstall asks once, removes those entries and the
 * auto-start value and deletes the installed files; a file still in use is left to Windows to
 * delete at the next restart. The log never throws, so every path can write to it.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;

namespace IxnoLix.Soforthilfe;

public partial class MainWindow : Window
{
    private const int MoveFileDelayUntilReboot = 4;
    /// <summary>
    /// SHCNE_ASSOCCHANGED with SHCNF_IDLIST: the shell reloads its program entries and icons.
    /// </summary>
    private const uint ShellAssociationsChanged = 0x08000000;
    private const uint ShellIdList = 0;

    private static void WriteMaintenanceLog(string message, Exception? error = null)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MaintenanceLogPath)!);
            File.AppendAllText(
                MaintenanceLogPath,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}" +
                (error is null ? "" : $" {error.GetType().Name}: {error.Message}") +
                Environment.NewLine);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Without a writable log the maintenance still goes on.
        }
    }

    private async Task InstallCurrentExecutableAsync()
    {
        var folder = Path.GetDirectoryName(InstalledExecutable)!;
        Directory.CreateDirectory(folder);
        // The previous version may hold its file for a moment after its process has ended.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                File.Copy(Environment.ProcessPath!, InstalledExecutable, true);
                break;
            }
            catch (Exception ex) when (
                attempt < 10 &&
                ex is IOException or UnauthorizedAccessException)
            {
                WriteMaintenanceLog($"Kopieren fehlgeschlagen (Versuch {attempt}), neuer Versuch.", ex);
                await Task.Delay(1000);
            }
        }

        using (var uninstall = Registry.CurrentUser.CreateSubKey(UninstallKeyPath))
        {
            uninstall.SetValue("DisplayName", "PRILEREN Fernwartung");
            uninstall.SetValue("DisplayVersion", CustomerUpdateManager.CurrentVersion);
            uninstall.SetValue("Publisher", "PRILEREN Service");
            uninstall.SetValue("InstallLocation", folder);
            uninstall.SetValue("DisplayIcon", InstalledExecutable);
            uninstall.SetValue("UninstallString", $"\"{InstalledExecutable}\" --uninstall");
        }
        using (var appPath = Registry.CurrentUser.CreateSubKey(AppPathKeyPath))
        {
            appPath.SetValue(string.Empty, InstalledExecutable);
            appPath.SetValue("Path", folder);
        }
        SHChangeNotify(ShellAssociationsChanged, ShellIdList, 0, 0);
        WriteMaintenanceLog($"Version {CustomerUpdateManager.CurrentVersion} nach {InstalledExecutable} installiert.");

        // A registered device goes on in the background, as it does after an automatic start.
        Process.Start(
            InstalledExecutable,
            LoadDeviceConfiguration() is null ? [] : ["--background"]).Dispose();
        _exitRequested = true;
        Application.Current.Shutdown();
    }

    private Task UninstallCurrentExecutableAsync()
    {
        _uninstalling = true;
        if (MessageBox.Show(
            "Soll PRILEREN Fernwartung von diesem Computer entfernt werden?",
            "PRILEREN Fernwartung – Deinstallation",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            _exitRequested = true;
            Application.Current.Shutdown();
            return Task.CompletedTask;
        }

        WriteMaintenanceLog("Deinstallation gestartet.");
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKeyPath, false);
        Registry.CurrentUser.DeleteSubKeyTree(AppPathKeyPath, false);
        using (var run = Registry.CurrentUser.OpenSubKey(AutoStartKeyPath, true))
        {
            run?.DeleteValue(AutoStartValueName, false);
        }

        // The logs folder stays, so the log can still be read afterwards.
        var folder = Path.GetDirectoryName(InstalledExecutable)!;
        foreach (var file in Directory.Exists(folder) ? Directory.GetFiles(folder) : [])
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The running executable cannot be deleted; Windows removes it at the next start.
                if (!MoveFileEx(file, null!, MoveFileDelayUntilReboot))
                {
                    WriteMaintenanceLog(
                        $"{file} konnte nicht zum Löschen beim Neustart vorgemerkt werden (Fehler {Marshal.GetLastWin32Error()}).",
                        ex);
                }
            }
        }
        SHChangeNotify(ShellAssociationsChanged, ShellIdList, 0, 0);
        WriteMaintenanceLog("Deinstallation abgeschlossen.");

        MessageBox.Show(
            "PRILEREN Fernwartung wurde von diesem Computer entfernt.",
            "PRILEREN Fernwartung – Deinstallation",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        _exitRequested = true;
        Application.Current.Shutdown();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The designed size can exceed a small screen; the window then takes the working area and
    /// stays inside it.
    /// </summary>
    private void FitWindowToWorkingArea()
    {
        var area = SystemParameters.WorkArea;
        Width = Math.Min(Width, area.Width);
        Height = Math.Min(Height, area.Height);
        Left = Math.Clamp(Left, area.Left, area.Right - Width);
        Top = Math.Clamp(Top, area.Top, area.Bottom - Height);
    }
}
