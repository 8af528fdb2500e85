/*
 * SCRATCH (issue 7): file transfers in the main window.
 */
using System.ComponentModel;
using System.Windows;
using Drawing = System.Drawing;

namespace IxnoLix.Soforthilfe;

public partial class MainWindow : Window
{
    /// <summary>A file command; any thread.</summary>
    private void HandleFileCommand(CommandPayload payload) => throw new NotImplementedException("Issue 7");
}
