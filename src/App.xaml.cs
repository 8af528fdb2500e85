/*
 * Starts the program. "--administrator-input <pipe>" runs the elevated input helper of a session
 * without any window and ends with it; every other start shows the main window, in admin support
 * mode when "--admin-support" is given. MainWindow reads the remaining arguments itself.
 */
using System.Windows;

namespace IxnoLix.Soforthilfe;

public partial class App : Application
{
    private async void Application_Startup(object sender, StartupEventArgs e)
    {
        var pipeIndex = Array.FindIndex(
            e.Args,
            argument => string.Equals(
                argument,
                "--administrator-input",
                StringComparison.OrdinalIgnoreCase));
        if (pipeIndex >= 0 && pipeIndex + 1 < e.Args.Length)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            await AdministratorInputSession.RunHelperAsync(e.Args[pipeIndex + 1]);
            Shutdown();
            return;
        }

        var adminSupportMode = e.Args.Contains(
            "--admin-support",
            StringComparer.OrdinalIgnoreCase);
        MainWindow = new MainWindow(adminSupportMode);
        MainWindow.Show();
    }
}
