/*
 * SCRATCH (issue 6): remote mouse and keys, administrator input.
 */
using System.ComponentModel;
using System.Windows;
using Drawing = System.Drawing;

namespace IxnoLix.Soforthilfe;

public partial class MainWindow : Window
{
    private static bool IsAdministrator() => throw new NotImplementedException("Issue 6");

    /// <summary>"active", "standard" or "pending"; any thread.</summary>
    private void UpdateAdministratorButton(string state) => throw new NotImplementedException("Issue 6");

    private void AdministratorButton_Click(object sender, RoutedEventArgs e) => throw new NotImplementedException("Issue 6");

    /// <summary>A mouse command; area is the shared area in physical pixels (ScreenFrameEncoder.Bounds). Any thread.</summary>
    private void ApplyMouseCommand(CommandPayload payload, Drawing.Rectangle area) => throw new NotImplementedException("Issue 6");

    /// <summary>A key command. Any thread.</summary>
    private void ApplyKeyCommand(CommandPayload payload) => throw new NotImplementedException("Issue 6");

    /// <summary>Releases held buttons and keys; called when a session ends.</summary>
    private void ReleaseHeldInput() => throw new NotImplementedException("Issue 6");
}
