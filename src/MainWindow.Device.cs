/*
 * SCRATCH (issue 8): registered device, tray icon, device heartbeat, persistent access panel.
 */
using System.ComponentModel;
using System.Windows;
using Drawing = System.Drawing;

namespace IxnoLix.Soforthilfe;

public partial class MainWindow : Window
{
    /// <summary>HKCU Run key and value name of the auto-start entry (also removed by uninstall).</summary>
    private const string AutoStartKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AutoStartValueName = "PRILEREN-Fernwartung";

    private static DeviceConfiguration? LoadDeviceConfiguration() => throw new NotImplementedException("Issue 8");

    private void UpdateInstallationView() => throw new NotImplementedException("Issue 8");

    private Task RepairRegistrationAsync() => throw new NotImplementedException("Issue 8");

    private void InitializeTrayIcon() => throw new NotImplementedException("Issue 8");

    private void StartDeviceHeartbeat() => throw new NotImplementedException("Issue 8");

    private void UnattendedAccessCheckBox_Changed(object sender, RoutedEventArgs e) => throw new NotImplementedException("Issue 8");

    private void AutoStartCheckBox_Changed(object sender, RoutedEventArgs e) => throw new NotImplementedException("Issue 8");

    private void ResetPasswordButton_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("Issue 8");

    private void DeviceSecurityNavigationButton_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("Issue 8");
}
