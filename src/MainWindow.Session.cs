/*
 * SCRATCH (issue 4): session status, panel, chat, ending a session, closing, admin support start.
 */
using System.ComponentModel;
using System.Windows;
using Drawing = System.Drawing;

namespace IxnoLix.Soforthilfe;

public partial class MainWindow : Window
{
    /// <summary>Any thread.</summary>
    private void SetStatus(string text, bool error) => throw new NotImplementedException("Issue 4");

    /// <summary>Any thread.</summary>
    private void UpdateConnectedTechnicians(IReadOnlyList<string>? names) => throw new NotImplementedException("Issue 4");

    /// <summary>Any thread.</summary>
    private void UpdateInputNotice(string? notice) => throw new NotImplementedException("Issue 4");

    private void ShowSessionPanel() => throw new NotImplementedException("Issue 4");

    /// <summary>Any thread: an incoming chat command.</summary>
    private void ShowRemoteChatMessage(string text, DateTimeOffset sentAt) => throw new NotImplementedException("Issue 4");

    /// <summary>Any thread. customerEnded: POST disconnect.</summary>
    private void EndSession(bool customerEnded) => throw new NotImplementedException("Issue 4");

    /// <summary>Shows and restores this window (session panel "open", tray "Öffnen", tray double-click).</summary>
    private void RestoreMainWindow() => throw new NotImplementedException("Issue 4");

    private void StopButton_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("Issue 4");

    private void Window_Closing(object? sender, CancelEventArgs e) => throw new NotImplementedException("Issue 4");

    private void AdminSupportButton_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("Issue 4");
}
