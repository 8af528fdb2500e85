/*
 * SCRATCH (issue 3): maintenance modes and log.
 */
using System.ComponentModel;
using System.Windows;
using Drawing = System.Drawing;

namespace IxnoLix.Soforthilfe;

public partial class MainWindow : Window
{
    private static void WriteMaintenanceLog(string message, Exception? error = null) => throw new NotImplementedException("Issue 3");

    private Task InstallCurrentExecutableAsync() => throw new NotImplementedException("Issue 3");

    private Task UninstallCurrentExecutableAsync() => throw new NotImplementedException("Issue 3");

    private void FitWindowToWorkingArea() => throw new NotImplementedException("Issue 3");
}
