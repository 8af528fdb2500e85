/*
 * Replays the technician's mouse and key commands on this desktop. A mouse position arrives as a
 * fraction of the shared area and is sent through SendInput as an absolute point on the virtual
 * desktop; keys go through keybd_event. Pressed buttons and keys are remembered, so the end of a
 * session releases them. Windows keeps a standard process from sending input to an elevated
 * window, so while one is in front the input goes to the elevated helper the customer granted with
 * AdministratorButton, or is dropped with a notice in the session panel. The static senders are
 * shared with that helper.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace IxnoLix.Soforthilfe;

public partial class MainWindow : Window
{
    private const uint MouseEventMove = 0x0001, MouseEventWheel = 0x0800,
        MouseEventVirtualDesk = 0x4000, MouseEventAbsolute = 0x8000;

    private static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>"active", "standard" or "pending"; any thread.</summary>
    private void UpdateAdministratorButton(string state)
    {
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.InvokeAsync(() => UpdateAdministratorButton(state));
            return;
        }

        AdministratorButton.Visibility = Visibility.Visible;
        AdministratorButton.IsEnabled = state == "standard";
        AdministratorButton.Content = state switch
        {
            "active" => "✓ Administratorrechte für den Techniker aktiv",
            "pending" => "Administratorrechte werden angefordert …",
            _ => "Administratorrechte für den Techniker freigeben"
        };
    }

    private async void AdministratorButton_Click(object sender, RoutedEventArgs e)
    {
        if (Interlocked.Exchange(ref _administratorRequestPending, 1) != 0)
        {
            return;
        }

        // The UAC prompt can outlast the session; a late helper then ends at once.
        var session = _sessionCancellation;
        UpdateAdministratorButton("pending");
        AdministratorInputSession? administratorInput = null;
        var failure = "";
        var error = true;
        try
        {
            administratorInput = await AdministratorInputSession.StartAsync();
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            failure = "Die Administratorrechte wurden nicht freigegeben.";
            error = false;
        }
        catch (Exception ex)
        {
            failure = "Administratorrechte konnten nicht freigegeben werden: " + ex.Message;
        }
        _administratorRequestFinishedAt = Stopwatch.GetTimestamp();
        Interlocked.Exchange(ref _administratorRequestPending, 0);

        if (session?.IsCancellationRequested != false)
        {
            administratorInput?.Dispose();
        }
        else if (administratorInput is null)
        {
            UpdateAdministratorButton("standard");
            SetStatus(failure, error);
        }
        else
        {
            _administratorInput = administratorInput;
            UpdateAdministratorButton("active");
        }
    }

    /// <summary>A mouse command; area is the shared area in physical pixels (ScreenFrameEncoder.Bounds). Any thread.</summary>
    private void ApplyMouseCommand(CommandPayload payload, Drawing.Rectangle area)
    {
        var x = area.Left + Math.Clamp((int)(payload.X * area.Width), 0, area.Width - 1);
        var y = area.Top + Math.Clamp((int)(payload.Y * area.Height), 0, area.Height - 1);
        var button = payload.Button is "right" or "middle" ? payload.Button : "left";
        var flags = MouseEventMove | MouseEventAbsolute | MouseEventVirtualDesk | payload.Action switch
        {
            "down" => ButtonFlags(button, true),
            "up" => ButtonFlags(button, false),
            "wheel" => MouseEventWheel,
            _ => 0u
        };
        var data = payload.Action == "wheel" ? payload.Delta : 0;
        // SendInput spreads 0..65535 over the whole virtual desktop; taken in physical pixels like
        // the encoder's area, each value aims at the middle of its pixel.
        var desk = Forms.Screen.AllScreens
            .Select(screen => SessionDisplayResolution.GetBounds(screen.DeviceName) ?? screen.Bounds)
            .Aggregate(Drawing.Rectangle.Union);
        var deskX = (int)Math.Clamp(((x - desk.Left) * 65536L + 32768) / desk.Width, 0, 65535);
        var deskY = (int)Math.Clamp(((y - desk.Top) * 65536L + 32768) / desk.Height, 0, 65535);

        lock (_nativeInputGate)
        {
            if (payload.Action == "down")
            {
                _standardButtonsDown.Add(button);
            }
            else if (payload.Action == "up")
            {
                _standardButtonsDown.Remove(button);
            }
        }
        SendRemoteInput(
            () => SendMouseInput(deskX, deskY, flags, data),
            administratorInput => administratorInput.SendMouse(deskX, deskY, flags, data));
        _remoteCursor.MoveTo(x, y);
    }

    /// <summary>A key command. Any thread.</summary>
    private void ApplyKeyCommand(CommandPayload payload)
    {
        if (payload.Key is < 1 or > 254)
        {
            return;
        }

        lock (_nativeInputGate)
        {
            if (payload.Down)
            {
                _standardKeysDown.Add(payload.Key);
            }
            else
            {
                _standardKeysDown.Remove(payload.Key);
            }
        }
        SendRemoteInput(
            () =>
            {
                SendKeyInput(payload.Key, payload.Down);
                return true;
            },
            administratorInput => administratorInput.SendKey(payload.Key, payload.Down));
    }

    /// <summary>Releases held buttons and keys; called when a session ends.</summary>
    private void ReleaseHeldInput()
    {
        // Sent both ways, since a press may have gone through either; a spare release does no harm.
        lock (_nativeInputGate)
        {
            var administratorInput = _administratorInput;
            foreach (var button in _standardButtonsDown)
            {
                administratorInput?.SendMouse(0, 0, ButtonFlags(button, false), 0);
                SendMouseInput(0, 0, ButtonFlags(button, false), 0);
            }
            foreach (var key in _standardKeysDown)
            {
                administratorInput?.SendKey(key, false);
                SendKeyInput(key, false);
            }
            _standardButtonsDown.Clear();
            _standardKeysDown.Clear();
        }
    }

    /// <summary>
    /// Sends one input here, or through the elevated helper while an elevated window is in front
    /// and this process is not elevated; without the helper the input is dropped. local and
    /// forward return false when the input did not go out.
    /// </summary>
    private void SendRemoteInput(Func<bool> local, Func<AdministratorInputSession, bool> forward)
    {
        if (IsAdministrator() || !IsForegroundElevated())
        {
            bool sent;
            lock (_nativeInputGate)
            {
                sent = local();
            }
            if (!sent)
            {
                if (Interlocked.Exchange(ref _lastMouseInputError, Stopwatch.GetTimestamp()) == 0)
                {
                    UpdateInputNotice(
                        "● Windows nimmt gerade keine Mauseingaben an (z. B. Sperrbildschirm oder Sicherheitsabfrage).");
                }
                return;
            }
        }
        else if (_administratorInput is { } administratorInput)
        {
            bool sent;
            lock (_nativeInputGate)
            {
                sent = forward(administratorInput);
            }
            if (!sent)
            {
                // The helper is gone; the next input is blocked until the customer grants it again.
                if (Interlocked.CompareExchange(ref _administratorInput, null, administratorInput)
                    == administratorInput)
                {
                    administratorInput.Dispose();
                    UpdateAdministratorButton("standard");
                }
                return;
            }
        }
        else
        {
            if (Interlocked.Exchange(ref _inputBlocked, 1) == 0)
            {
                UpdateInputNotice("● Eingaben blockiert – ein Fenster mit Administratorrechten ist aktiv. " +
                    "Bitte im Hauptfenster Administratorrechte für den Techniker freigeben.");
            }
            return;
        }

        var wasBlocked = Interlocked.Exchange(ref _inputBlocked, 0) != 0;
        if (Interlocked.Exchange(ref _lastMouseInputError, 0) != 0 || wasBlocked)
        {
            UpdateInputNotice(null);
        }
    }

    private static bool IsForegroundElevated()
    {
        GetWindowThreadProcessId(GetForegroundWindow(), out var processId);
        // PROCESS_QUERY_LIMITED_INFORMATION, TOKEN_QUERY and TokenElevation; an unreadable process
        // counts as not elevated.
        using var process = OpenProcess(0x1000, false, processId);
        if (process.IsInvalid || !OpenProcessToken(process, 8, out var token))
        {
            return false;
        }
        using (token)
        {
            return GetTokenInformation(token, 20, out var elevated, sizeof(int), out _) && elevated != 0;
        }
    }

    private static uint ButtonFlags(string button, bool down) => button switch
    {
        "right" => down ? 0x0008u : 0x0010u,
        "middle" => down ? 0x0020u : 0x0040u,
        _ => down ? 0x0002u : 0x0004u
    };

    /// <summary>
    /// One mouse event as SendInput takes it (with MouseEventAbsolute, x and y are 0..65535);
    /// false when Windows refused it. Also called by the elevated helper.
    /// </summary>
    internal static unsafe bool SendMouseInput(int x, int y, uint flags, int data)
    {
        // Type 0 is INPUT_MOUSE.
        var input = new MouseInputEvent
        {
            Mouse = new MouseInputEvent.MouseInput
            {
                X = x,
                Y = y,
                MouseData = (uint)data,
                Flags = flags,
                ExtraInfo = GetMessageExtraInfo()
            }
        };
        return SendInput(1, &input, sizeof(MouseInputEvent)) == 1;
    }

    /// <summary>One key press or release of a virtual-key code. Also called by the elevated helper.</summary>
    internal static void SendKeyInput(int key, bool down)
    {
        // Navigation block, arrows, Print, Windows and menu keys, numpad divide, Num Lock, right
        // Ctrl and right Alt are extended keys (KEYEVENTF_EXTENDEDKEY 1); KEYEVENTF_KEYUP is 2.
        var extended = key is (>= 0x21 and <= 0x28) or (>= 0x2C and <= 0x2E) or (>= 0x5B and <= 0x5D)
            or 0x6F or 0x90 or 0xA3 or 0xA5;
        keybd_event((byte)key, 0, (extended ? 1u : 0) | (down ? 0 : 2u), GetMessageExtraInfo());
    }
}
