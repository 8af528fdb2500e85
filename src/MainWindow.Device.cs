/*
 * The registered device behind the persistent access panel. device.json, left in ProgramData by a
 * technician's deployment, holds the device id and its token. With it the window keeps a tray icon
 * and posts a device heartbeat every 30 seconds; the answer sets the tray text, the unattended
 * access box and may carry a pending request, which is accepted and becomes an unattended session
 * when none runs. The panel's boxes and button post their changes with the device token; the
 * auto-start box writes the HKCU Run value instead.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace IxnoLix.Soforthilfe;

public partial class MainWindow : Window
{
    /// <summary>HKCU Run key and value name of the auto-start entry (also removed by uninstall).</summary>
    private const string AutoStartKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AutoStartValueName = "PRILEREN-Fernwartung";

    /// <summary>
    /// Beside the Updates folder that CustomerUpdateManager uses.
    /// </summary>
    private static readonly string DeviceConfigurationPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "PRILEREN Service",
        "Fernwartung",
        "device.json");

    private static DeviceConfiguration? LoadDeviceConfiguration()
    {
        try
        {
            var device = JsonSerializer.Deserialize<DeviceConfiguration>(
                File.ReadAllText(DeviceConfigurationPath),
                JsonOptions);
            return device is { DeviceId.Length: > 0, Token.Length: > 0 } ? device : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private void UpdateInstallationView()
    {
        var registered = _device is not null;
        InstallationStatusText.Text =
            (File.Exists(InstalledExecutable)
                ? "PRILEREN Fernwartung ist auf diesem Computer installiert. "
                : "PRILEREN Fernwartung ist auf diesem Computer nicht installiert. ") +
            (registered
                ? "Das Gerät ist für den Dauerzugriff registriert."
                : "Das Gerät ist nicht für den Dauerzugriff registriert; das richtet Ihr Techniker ein.");
        UnattendedAccessCheckBox.IsEnabled = registered;
        AutoStartCheckBox.IsEnabled = registered;
        ResetPasswordButton.IsEnabled = registered;

        _updatingAutoStart = true;
        using (var run = Registry.CurrentUser.OpenSubKey(AutoStartKeyPath))
        {
            AutoStartCheckBox.IsChecked = run?.GetValue(AutoStartValueName) is not null;
        }
        _updatingAutoStart = false;
    }

    private async Task RepairRegistrationAsync()
    {
        if (_device is null)
        {
            SetStatus("Keine Geräteregistrierung gefunden – bitte wenden Sie sich an Ihren Techniker.", true);
            return;
        }

        try
        {
            using var client = CreateDeviceClient();
            var repaired = await PostDeviceAsync<DeviceConfiguration>(
                client,
                "api/remote/device/register",
                new
                {
                    deviceId = _device.DeviceId,
                    version = CustomerUpdateManager.CurrentVersion,
                    machineName = Environment.MachineName
                });
            if (repaired is not { DeviceId.Length: > 0, Token.Length: > 0 })
            {
                throw new InvalidOperationException("Ungültige Serverantwort.");
            }
            File.WriteAllText(DeviceConfigurationPath, JsonSerializer.Serialize(repaired, JsonOptions));
            _device = LoadDeviceConfiguration();
            UpdateInstallationView();
            SetStatus("Die Geräteregistrierung wurde repariert.", false);
        }
        catch (Exception ex)
        {
            SetStatus("Die Geräteregistrierung konnte nicht repariert werden: " + ex.Message, true);
        }
    }

    private void InitializeTrayIcon()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Öffnen", null, (_, _) => RestoreMainWindow());
        menu.Items.Add("Beenden", null, (_, _) =>
        {
            _exitRequested = true;
            Close();
        });
        _trayIcon = new Forms.NotifyIcon
        {
            Icon = Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
            Text = "PRILEREN Fernwartung",
            ContextMenuStrip = menu,
            Visible = true
        };
        _trayIcon.DoubleClick += (_, _) => RestoreMainWindow();
    }

    private void StartDeviceHeartbeat()
    {
        var client = CreateDeviceClient();
        _deviceClient = client;
        _deviceCancellation = new CancellationTokenSource();
        var cancellationToken = _deviceCancellation.Token;
        var deviceId = _device!.DeviceId;

        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    DeviceHeartbeatResponse? heartbeat = null;
                    ConnectionResponse? connection = null;
                    try
                    {
                        heartbeat = await PostDeviceAsync<DeviceHeartbeatResponse>(
                            client,
                            "api/remote/device/heartbeat",
                            new
                            {
                                deviceId,
                                version = CustomerUpdateManager.CurrentVersion,
                                machineName = Environment.MachineName
                            },
                            cancellationToken);
                        // EndSession sets _sessionCancellation back to null.
                        if (!string.IsNullOrEmpty(heartbeat.PendingRequestId) && _sessionCancellation is null)
                        {
                            connection = await PostDeviceAsync<ConnectionResponse>(
                                client,
                                $"api/remote/device/requests/{heartbeat.PendingRequestId}/accept",
                                null,
                                cancellationToken);
                        }
                    }
                    catch (Exception) when (!cancellationToken.IsCancellationRequested)
                    {
                        // Shown as offline; the next heartbeat tries again.
                    }

                    await Dispatcher.InvokeAsync(() =>
                    {
                        _trayIcon!.Text = heartbeat?.Online == true
                            ? "PRILEREN Fernwartung – online"
                            : "PRILEREN Fernwartung – offline";
                        if (heartbeat is not null)
                        {
                            ShowUnattendedAccess(heartbeat.UnattendedEnabled);
                        }
                        if (connection is not null)
                        {
                            _client = CreateHttpClient();
                            StartSession(connection, true);
                        }
                    });
                    await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // The window is closing.
            }
        });
    }

    private async void UnattendedAccessCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_updatingUnattendedAccess)
        {
            return;
        }

        var enabled = UnattendedAccessCheckBox.IsChecked == true;
        try
        {
            var state = await PostDeviceAsync<DeviceHeartbeatResponse>(
                _deviceClient!,
                "api/remote/device/unattended",
                new { enabled });
            ShowUnattendedAccess(state.UnattendedEnabled);
        }
        catch (Exception ex)
        {
            ShowUnattendedAccess(!enabled);
            MessageBox.Show(
                this,
                "Der unbeaufsichtigte Zugriff konnte nicht geändert werden.\n\n" + ex.Message,
                "PRILEREN Fernwartung",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void AutoStartCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_updatingAutoStart)
        {
            return;
        }

        using var run = Registry.CurrentUser.CreateSubKey(AutoStartKeyPath);
        if (AutoStartCheckBox.IsChecked == true)
        {
            run.SetValue(AutoStartValueName, $"\"{InstalledExecutable}\" --background");
        }
        else
        {
            run.DeleteValue(AutoStartValueName, false);
        }
    }

    private async void ResetPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var reset = await PostDeviceAsync<PasswordResetResponse>(
                _deviceClient!,
                "api/remote/device/password",
                null);
            MessageBox.Show(
                this,
                "Das neue Zugangspasswort lautet:\n\n" + reset.AccessPassword +
                "\n\nBitte geben Sie es nur an autorisierte Techniker weiter.",
                "PRILEREN Fernwartung – Zugangspasswort",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                "Das Zugangspasswort konnte nicht erneuert werden.\n\n" + ex.Message,
                "PRILEREN Fernwartung",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void DeviceSecurityNavigationButton_Click(object sender, RoutedEventArgs e)
    {
        PersistentAccessPanel.BringIntoView();
    }

    /// <summary>
    /// Sets the box without posting the change back to the service.
    /// </summary>
    private void ShowUnattendedAccess(bool enabled)
    {
        _updatingUnattendedAccess = true;
        UnattendedAccessCheckBox.IsChecked = enabled;
        _updatingUnattendedAccess = false;
    }

    private HttpClient CreateDeviceClient()
    {
        var client = CreateHttpClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _device!.Token);
        return client;
    }

    /// <summary>
    /// Posts body as JSON (nothing when null) and reads the answer; a failure status throws.
    /// </summary>
    private static async Task<T> PostDeviceAsync<T>(
        HttpClient client,
        string path,
        object? body,
        CancellationToken cancellationToken = default)
    {
        using var response = body is null
            ? await client.PostAsync(path, null, cancellationToken)
            : await client.PostAsJsonAsync(path, body, JsonOptions, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("Ungültige Serverantwort.");
    }
}
