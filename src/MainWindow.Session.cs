/*
 * Runs the visible side of a support session in the main window: the status text, the topmost
 * session panel with its technician list and input notice, the chat window and the embedded chat
 * list, and the end of a session, which stops the transport, gives back held input, display
 * resolutions and the administrator helper, and resets the controls StartSession changed. Members
 * that transport loops call marshal themselves to the UI thread. Closing the window only hides it
 * while a tray icon runs, unless an exit was requested; the admin support button starts this
 * executable again with administrator rights.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Media;

namespace IxnoLix.Soforthilfe;

public partial class MainWindow : Window
{
    /// <summary>
    /// Only one chat window at a time; its Closed event clears the field, so the next message or
    /// chat click creates a new one.
    /// </summary>
    private ChatWindow? _chatWindow;

    /// <summary>
    /// Returns true when the caller is not on the UI thread; the action is then posted there and
    /// the caller returns.
    /// </summary>
    private bool DeferToUiThread(Action action)
    {
        if (Dispatcher.CheckAccess())
        {
            return false;
        }

        _ = Dispatcher.InvokeAsync(action);
        return true;
    }

    /// <summary>Any thread.</summary>
    private void SetStatus(string text, bool error)
    {
        if (DeferToUiThread(() => SetStatus(text, error)))
        {
            return;
        }

        StatusText.Text = text;
        StatusText.Foreground = error ? Brushes.Firebrick : SystemColors.ControlTextBrush;
    }

    /// <summary>Any thread.</summary>
    private void UpdateConnectedTechnicians(IReadOnlyList<string>? names)
    {
        if (DeferToUiThread(() => UpdateConnectedTechnicians(names)))
        {
            return;
        }

        _connectedTechnicianNames = names?.ToArray() ?? [];
        _sessionPanel?.UpdateTechnicians(_connectedTechnicianNames);
    }

    /// <summary>Any thread.</summary>
    private void UpdateInputNotice(string? notice)
    {
        if (DeferToUiThread(() => UpdateInputNotice(notice)))
        {
            return;
        }

        _sessionPanel?.SetInputNotice(notice);
    }

    private void ShowSessionPanel()
    {
        _sessionPanel = new SessionPanelWindow(
            RestoreMainWindow,
            () => OpenChatWindow().Activate(),
            () =>
            {
                // Set before showing, so RestoreMainWindow leaves the state alone.
                WindowState = WindowState.Maximized;
                RestoreMainWindow();
            },
            () => EndSession(true));
        _sessionPanel.UpdateTechnicians(_connectedTechnicianNames);
        _sessionPanel.Show();
    }

    /// <summary>
    /// Has no owner, because StartSession minimizes the main window and an owned window would be
    /// hidden with it.
    /// </summary>
    private ChatWindow OpenChatWindow()
    {
        if (_chatWindow is null)
        {
            _chatWindow = new ChatWindow(SendChatMessageAsync);
            _chatWindow.Closed += (_, _) => _chatWindow = null;
            _chatWindow.Show();
        }

        return _chatWindow;
    }

    /// <summary>
    /// The chat window's send delegate; it runs on the UI thread, so the embedded list is updated
    /// after the await. A failure reaches the chat window, which keeps the text.
    /// </summary>
    private async Task SendChatMessageAsync(string text, CancellationToken cancellationToken)
    {
        using var response = await _client!.PostAsJsonAsync(
            "api/remote/agent/message",
            new { type = "chat", text },
            cancellationToken);
        response.EnsureSuccessStatusCode();
        _chatMessages.Add(ChatEntry.Local(text));
    }

    /// <summary>Any thread: an incoming chat command.</summary>
    private void ShowRemoteChatMessage(string text, DateTimeOffset sentAt)
    {
        if (DeferToUiThread(() => ShowRemoteChatMessage(text, sentAt)))
        {
            return;
        }

        _chatMessages.Add(ChatEntry.Remote(text, sentAt));
        OpenChatWindow().AddRemoteMessage(text, sentAt);
    }

    /// <summary>
    /// Any thread. customerEnded: POST disconnect. A null _sessionCancellation means no session
    /// runs, so a second call (panel, heartbeat and closing may all end it) does nothing.
    /// </summary>
    private void EndSession(bool customerEnded)
    {
        if (DeferToUiThread(() => EndSession(customerEnded)) || _sessionCancellation is null)
        {
            return;
        }

        _sessionCancellation.Cancel();
        _sessionCancellation = null;
        if (customerEnded)
        {
            PostDisconnect(_client!);
        }

        ReleaseHeldInput();
        _remoteCursor.Hide();
        // Cleared before disposing, so a failing write on the input path no longer sees it.
        Interlocked.Exchange(ref _administratorInput, null)?.Dispose();
        // Disposing restores every display resolution the technician changed.
        _sessionDisplayResolution?.Dispose();
        _sessionDisplayResolution = null;
        _dataChannel?.Dispose();
        _dataChannel = null;
        _sessionPanel?.Close();
        _sessionPanel = null;
        _chatWindow?.Close();
        _chatWindow = null;

        SupportCode.IsEnabled = true;
        ConnectButton.IsEnabled = true;
        ConnectButton.Visibility = Visibility.Visible;
        StopButton.Visibility = Visibility.Collapsed;
        AdministratorButton.Visibility = Visibility.Collapsed;
        DocumentationNotice.Visibility = Visibility.Collapsed;
        DataTransferNotice.Visibility = Visibility.Collapsed;
        SetStatus(
            customerEnded
                ? "Sitzung beendet."
                : "Der Techniker hat die Sitzung beendet.",
            false);
        // StartSession minimized the window for a normal session; an unattended session leaves it
        // as it was, and a closing window cannot be shown again.
        if (!_isUnattendedSession && !_closingWindow)
        {
            RestoreMainWindow();
        }
    }

    /// <summary>
    /// Fire-and-forget: the session has already ended here, whatever the service answers.
    /// </summary>
    private static async void PostDisconnect(HttpClient client)
    {
        try
        {
            using var response = await client.PostAsync("api/remote/agent/disconnect", null);
        }
        catch (Exception)
        {
            // The service learns of the end through the missing heartbeat instead.
        }
    }

    /// <summary>Shows and restores this window (session panel "open", tray "Öffnen", tray double-click).</summary>
    private void RestoreMainWindow()
    {
        Show();
        ShowInTaskbar = true;
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
    }

    private void StopButton_Click(object sender, RoutedEventArgs e) => EndSession(true);

    /// <summary>
    /// With a tray icon the close button only hides the window, and a running session goes on; the
    /// tray's Beenden, an update or the maintenance paths set _exitRequested first.
    /// </summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (!_exitRequested && _trayIcon is not null)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        _closingWindow = true;
        EndSession(true);
        _deviceCancellation?.Cancel();
        _updateCancellation?.Cancel();
        if (_trayIcon is not null)
        {
            // Hidden before disposing, so no stale icon stays in the notification area.
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _trayIcon = null;
        }
    }

    private void AdminSupportButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--admin-support")
            {
                UseShellExecute = true,
                Verb = "runas"
            });
            SetStatus("Admin-Soforthilfe wird gestartet …", false);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // 1223 (ERROR_CANCELLED): the user declined the UAC prompt.
            SetStatus("Der Start mit Administratorrechten wurde abgebrochen.", false);
        }
        catch (Exception ex)
        {
            SetStatus("Admin-Soforthilfe konnte nicht gestartet werden: " + ex.Message, true);
        }
    }
}
