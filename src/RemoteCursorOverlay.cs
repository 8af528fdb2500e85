/*
 * Shows the customer where the technician points: an arrow in a small borderless, transparent,
 * topmost window that never takes focus and lets every click through to the window below. The
 * window is made on first use, on the UI thread that created the overlay; MoveTo puts the arrow's
 * tip on a point in physical pixels and Hide closes the window again. Both may be called from any
 * thread.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace IxnoLix.Soforthilfe;

internal sealed class RemoteCursorOverlay
{
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
    private Window? _window;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(nint window, int index);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint window, int index, int value);

    public void MoveTo(int x, int y) => _dispatcher.InvokeAsync(() =>
    {
        if (_window is null)
        {
            var window = new Window
            {
                AllowsTransparency = true,
                WindowStyle = WindowStyle.None,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                ShowActivated = false,
                ShowInTaskbar = false,
                Topmost = true,
                Width = 16,
                Height = 24,
                Content = new Path
                {
                    Data = Geometry.Parse("M0,0 L0,17 L4,13 L7,20 L10,19 L7,12 L12,12 Z"),
                    Fill = Brushes.OrangeRed,
                    Stroke = Brushes.White,
                    StrokeThickness = 1
                }
            };
            window.SourceInitialized += (_, _) =>
            {
                // GWL_EXSTYLE += WS_EX_TRANSPARENT, WS_EX_TOOLWINDOW and WS_EX_NOACTIVATE.
                var handle = new WindowInteropHelper(window).Handle;
                SetWindowLong(handle, -20, GetWindowLong(handle, -20) | 0x20 | 0x80 | 0x08000000);
            };
            window.Show();
            _window = window;
        }
        // HWND_TOPMOST; SWP_NOSIZE and SWP_NOACTIVATE.
        MainWindow.SetWindowPos(new WindowInteropHelper(_window).Handle, -1, x, y, 0, 0, 0x0001 | 0x0010);
    });

    public void Hide() => _dispatcher.InvokeAsync(() =>
    {
        _window?.Close();
        _window = null;
    });
}
