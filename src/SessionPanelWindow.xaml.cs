/*
 * Keeps a borderless, topmost panel on screen and moves it in physical pixels through
 * GetWindowRect and SetWindowPos, with positions taken from Windows Forms cursor and screen
 * coordinates. A left press on the title bar or on the collapsed tab stores the pointer and window
 * origin and captures the mouse. Moves past the system drag threshold then move the window, and
 * release or loss of capture ends the drag. Collapsing shrinks the window to a tab docked on the
 * nearer edge of the working area. The buttons only invoke the callbacks passed to the
 * constructor.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;
using WpfMessageBox = System.Windows.MessageBox;
using WpfSize = System.Windows.Size;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace IxnoLix.Soforthilfe;

/// <summary>
/// Small, always topmost control surface for an active remote‑control session.
/// It can be dragged out of the way.
/// </summary>
public partial class SessionPanelWindow : Window
{
    /// <summary>
    /// Callbacks supplied by the owner; the panel never acts on the session itself.
    /// </summary>
    private readonly Action _openApplication, _openChat, _maximizeApplication, _endSession;
    /// <summary>
    /// _pointerPressed holds only while capture from a press is active; _dragging tells a drag from
    /// a click on the tab; _dockLeft picks the docking edge; _positioned limits the initial
    /// placement to the first Loaded event.
    /// </summary>
    private bool _collapsed, _pointerPressed, _dragging, _dockLeft, _positioned;
    /// <summary>
    /// Screen positions in physical pixels taken at the press; every move is computed as an offset
    /// from these.
    /// </summary>
    private Drawing.Point _dragStartPointer, _dragStartWindow;

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr window, out WindowBounds bounds);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(
        IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

    public SessionPanelWindow(
        Action openApplication, Action openChat, Action maximizeApplication, Action endSession)
    {
        InitializeComponent();
        _openApplication = openApplication;
        _openChat = openChat;
        _maximizeApplication = maximizeApplication;
        _endSession = endSession;
    }

    /// <summary>Shows the technicians connected to the session.</summary>
    public void UpdateTechnicians(IReadOnlyList<string> names)
    {
        // Example: ["A","B"] gives "2 Techniker: A, B"; an empty list brings back the placeholder
        // text.
        TechnicianText.Text = names.Count switch
        {
            0 => "Techniker wird ermittelt …",
            1 => $"Techniker: {names[0]}",
            _ => $"{names.Count} Techniker: {string.Join(", ", names)}"
        };
        TechnicianText.ToolTip = names.Count == 0 ? null
            : "Verbunden: " + string.Join(", ", names);
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (_positioned) return;
        _positioned = true;
        // Places the panel on the monitor under the cursor, 16 px from the right edge, with its
        // top at a third of the spare height; for a 1080 px area and a 158 px panel, top = (1080 -
        // 158) / 3 = 307.
        var area = Forms.Screen.FromPoint(Forms.Cursor.Position).WorkingArea;
        var size = PanelSize();
        MovePanel(area, area.Right - size.Width - 16, area.Top + (area.Height - size.Height) / 3);
    }

    private void DragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Buttons keep their normal click behaviour. Dragging is left to the title bar
        // and to the tab while collapsed.
        if (e.ChangedButton != MouseButton.Left || e.ButtonState != MouseButtonState.Pressed) return;
        var handle = new WindowInteropHelper(this).Handle;
        // Without the real window position no drag starts.
        if (!GetWindowRect(handle, out var bounds)) return;
        _dragStartPointer = Forms.Cursor.Position;
        _dragStartWindow = new Drawing.Point(bounds.Left, bounds.Top);
        // Focusing the tab lets Enter or Space expand it afterwards.
        if (_collapsed) CollapsedPanel.Focus();
        // Capture can fail; then _pointerPressed stays false and moves are ignored.
        _pointerPressed = Mouse.Capture(this);
        e.Handled = true;
    }

    private void Window_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (!_pointerPressed || e.LeftButton != MouseButtonState.Pressed) return;
        var cursor = Forms.Cursor.Position;
        int dx = cursor.X - _dragStartPointer.X, dy = cursor.Y - _dragStartPointer.Y;
        var threshold = Forms.SystemInformation.DragSize;
        // Until the pointer leaves the DragSize box in either axis the window stays put; for a 4×4
        // size, a 3 px move is ignored. Once dragging starts, the threshold no longer applies.
        if (!_dragging && Math.Abs(dx) < threshold.Width && Math.Abs(dy) < threshold.Height) return;
        _dragging = true;
        // The area comes from the cursor's monitor, so a drag onto another screen is clamped to
        // that screen.
        var area = Forms.Screen.FromPoint(cursor).WorkingArea;
        int left = _dragStartWindow.X + dx;
        if (_collapsed)
        {
            // While collapsed the tab stays docked and switches sides as soon as the
            // pointer moves to the other half of the workspace.
            _dockLeft = cursor.X < area.Left + area.Width / 2;
            // While collapsed, horizontal pointer movement only chooses the side; only the
            // vertical offset moves the tab.
            left = DockedLeft(area);
        }
        MovePanel(area, left, _dragStartWindow.Y + dy);
    }

    private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_pointerPressed || e.ChangedButton != MouseButton.Left) return;
        // Read before EndDrag, which clears _dragging.
        bool clickTab = _collapsed && !_dragging;
        EndDrag();
        if (clickTab) SetCollapsed(false);
        e.Handled = true;
    }

    private void Window_LostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // LostMouseCapture bubbles up from child elements; only the window's own loss of capture
        // resets the drag.
        if (e.OriginalSource == this) EndDrag();
    }

    private void EndDrag()
    {
        _pointerPressed = false;
        _dragging = false;
        // Releasing capture raises LostMouseCapture again, which only repeats the reset.
        if (Mouse.Captured == this) Mouse.Capture(null);
    }

    private void CollapseButton_Click(object sender, RoutedEventArgs e) => SetCollapsed(true);

    private void CollapsedPanel_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key is not Key.Enter and not Key.Space) return;
        SetCollapsed(false);
        e.Handled = true;
    }

    private void SetCollapsed(bool collapsed)
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (!GetWindowRect(handle, out var bounds)) return;
        // The centre of the current bounds picks the monitor and, on collapse, the side, before
        // the size changes.
        var oldCenter = new Drawing.Point((bounds.Left + bounds.Right) / 2, (bounds.Top + bounds.Bottom) / 2);
        var area = Forms.Screen.FromPoint(oldCenter).WorkingArea;
        // Expanding keeps the side, so the full panel opens flush with the edge the tab was on.
        if (collapsed) _dockLeft = oldCenter.X < area.Left + area.Width / 2;
        _collapsed = collapsed;
        ExpandedPanel.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        CollapsedPanel.Visibility = collapsed ? Visibility.Visible : Visibility.Collapsed;
        // Sizes are in device-independent units; PanelSize converts them.
        Width = collapsed ? 58 : 340;
        Height = collapsed ? 110 : 158;
        // The top is kept, and MovePanel's clamp pulls the panel up if its larger height would
        // overflow the bottom.
        MovePanel(area, DockedLeft(area), bounds.Top);
    }

    private int DockedLeft(Drawing.Rectangle area) =>
        _dockLeft ? area.Left : area.Right - PanelSize().Width;

    private Drawing.Size PanelSize()
    {
        // Example: 340 wide at a 1.5 scale gives 510 physical pixels.
        var dpi = VisualTreeHelper.GetDpi(this);
        return new Drawing.Size(
            (int)Math.Round(Width * dpi.DpiScaleX),
            (int)Math.Round(Height * dpi.DpiScaleY));
    }

    private void MovePanel(Drawing.Rectangle area, int left, int top)
    {
        const uint SwpNoZOrder = 0x0004, SwpNoActivate = 0x0010;
        var size = PanelSize();
        // Math.Max keeps the upper bound at least the lower one, because Math.Clamp throws
        // otherwise; a panel wider than the area is pinned to its left edge.
        int x = Math.Clamp(left, area.Left, Math.Max(area.Left, area.Right - size.Width));
        int y = Math.Clamp(top, area.Top, Math.Max(area.Top, area.Bottom - size.Height));
        // The size is set here as well, in physical pixels; the flags keep the z-order and leave
        // activation unchanged.
        SetWindowPos(new WindowInteropHelper(this).Handle, IntPtr.Zero, x, y, size.Width, size.Height,
            SwpNoZOrder | SwpNoActivate);
        ExpandArrow.Text = _dockLeft ? "›" : "‹";
    }

    private void OpenButton_Click(object sender, RoutedEventArgs e) => _openApplication();
    private void MaximizeButton_Click(object sender, RoutedEventArgs e) => _maximizeApplication();
    private void EndSessionButton_Click(object sender, RoutedEventArgs e) => _endSession();
    private void ChatButton_Click(object sender, RoutedEventArgs e) => _openChat();

    public void SetInputNotice(string? notice)
    {
        // A null notice restores the green connected status and clears the tooltip.
        SessionStatusText.Text = notice ?? "● Mit diesem Gerät verbunden";
        SessionStatusText.ToolTip = notice;
        SessionStatusText.Foreground = notice == null ? System.Windows.Media.Brushes.SeaGreen : System.Windows.Media.Brushes.SaddleBrown;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WindowBounds
    {
        /// <summary>
        /// Same field order as the Win32 RECT.
        /// </summary>
        public int Left, Top, Right, Bottom;
    }
}
