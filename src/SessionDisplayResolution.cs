/*
 * Changes a display's resolution during a session and remembers each device's mode from before its
 * first change, so Reset, RestoreAll or Dispose can restore it. Set checks the requested size and
 * reads the current mode. It then enumerates modes by index until a read fails and picks one with
 * the same size, orientation and bit depth, preferring the current refresh rate or the nearest
 * one. It tests that mode before applying it. Reads and applies go through delegates, which the
 * one-argument constructor binds to the Win32 calls. All operations share one lock, and after
 * Dispose, Set and Reset return "failed".
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace IxnoLix.Soforthilfe;

/// <summary>
/// Temporarily switches a physical display while a remote session is active. The
/// desired mode must not change desktop orientation, and the current mode is
/// restored when the session closes.
/// </summary>
internal sealed class SessionDisplayResolution : IDisposable
{
    /// <summary>
    /// Used as the mode index, it reads the active mode instead of an enumerated one.
    /// </summary>
    private const int CurrentSettings = -1;
    private const int DisplayChangeSucceeded = 0;
    private const int DisplayChangeBadMode = -2;
    private const uint TestMode = 0x00000002;
    private const uint SizeFields = 0x00180000; // HEIGHT | WIDTH
    private const uint ModeFields = 0x007C0000; // BITSPERPEL | WIDTH | HEIGHT | DISPLAYFLAGS | DISPLAYFREQUENCY

    private readonly Action<string> _reportRestoreError;
    private readonly ReadDisplayMode _readMode;
    private readonly ApplyDisplayMode _applyMode;
    /// <summary>
    /// Device name maps to the mode before the first change; case-insensitive, and the entry is
    /// removed once restored.
    /// </summary>
    private readonly Dictionary<string, DisplayMode> _originalModes = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();
    private bool _closed;

    internal SessionDisplayResolution(Action<string> reportRestoreError)
        : this(TryReadMode, Apply, reportRestoreError)
    {
    }

    internal SessionDisplayResolution(
        ReadDisplayMode readMode, ApplyDisplayMode applyMode, Action<string> reportRestoreError)
    {
        _readMode = readMode;
        _applyMode = applyMode;
        _reportRestoreError = reportRestoreError;
    }

    internal string Set(string deviceName, int width, int height)
    {
        lock (_sync)
        {
            if (_closed) return "failed";
            // Each side must be 320 to 7680, and the area at most 7680×4320; 7680×4320 passes,
            // while 7680×4400 is rejected as "unsupported".
            if (width is < 320 or > 7680 || height is < 320 or > 7680
                || (long)width * height > 7680 * 4320)
                return "unsupported";
            if (!_readMode(deviceName, CurrentSettings, out var current))
                return "failed";
            // Already at the requested size: success with nothing recorded for restoring.
            if (current.Width == width && current.Height == height)
                return "applied";

            DisplayMode? candidate = null;
            int score = int.MinValue;
            var index = 0;
            while (_readMode(deviceName, index, out var mode))
            {
                // Prefer the current refresh rate, otherwise stay as close to it as
                // possible for this exact size.
                if (mode.Width == width && mode.Height == height
                    && mode.Orientation == current.Orientation
                    && mode.BitsPerPixel == current.BitsPerPixel)
                {
                    // Example: at 60 Hz, modes of 59 and 75 Hz score -1 and -15, so 59 wins; an
                    // exact 60 Hz scores MaxValue and ends the search.
                    int candidateScore = mode.Frequency == current.Frequency
                        ? int.MaxValue
                        : -Math.Abs((int)(mode.Frequency - current.Frequency));
                    // Strict comparison keeps the first of equal scores, so for 59 and 61 Hz at 60
                    // the earlier-enumerated mode wins.
                    if (candidateScore > score)
                    {
                        candidate = mode;
                        score = candidateScore;
                        if (candidateScore == int.MaxValue) break;
                    }
                }
                index++;
            }
            if (candidate is not { } selected) return "unsupported";

            // Only the fields in ModeFields are marked for the change.
            selected.Fields &= ModeFields;
            // A test run first; if it fails, nothing is recorded and the mode stays unchanged.
            var test = _applyMode(deviceName, ref selected, TestMode);
            if (test != DisplayChangeSucceeded)
                return test == DisplayChangeBadMode
                    ? "unsupported" : "failed";

            // TryAdd keeps the first mode, so after several Set calls the pre-session mode is
            // still restored. It is recorded before the real change is applied.
            _originalModes.TryAdd(deviceName, current);
            return _applyMode(deviceName, ref selected, 0) == DisplayChangeSucceeded
                ? "applied" : "failed";
        }
    }

    internal string Reset(string deviceName)
    {
        lock (_sync)
        {
            if (_closed) return "failed";
            return TryReset(deviceName) ? "restored"
                : "failed";
        }
    }

    private bool TryReset(string deviceName)
    {
        // A device with nothing recorded counts as restored.
        if (!_originalModes.TryGetValue(deviceName, out var original)) return true;
        original.Fields &= ModeFields;
        // On failure the entry stays, so a later RestoreAll tries again.
        if (_applyMode(deviceName, ref original, 0) != DisplayChangeSucceeded) return false;
        _originalModes.Remove(deviceName);
        return true;
    }

    /// <summary>
    /// Reads the live mode directly rather than through the delegate; returns null if the read
    /// fails or the size is not positive.
    /// </summary>
    internal static Rectangle? GetBounds(string deviceName)
    {
        if (!TryReadMode(deviceName, CurrentSettings, out var mode)
            || mode.Width <= 0 || mode.Height <= 0) return null;
        return new Rectangle(mode.X, mode.Y, (int)mode.Width, (int)mode.Height);
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_closed) return;
            _closed = true;
            // RestoreAll takes the same lock again, which works because lock is re-entrant.
            RestoreAll();
        }
    }

    internal bool RestoreAll()
    {
        lock (_sync)
        {
            // True if at least one device was restored; false when nothing was recorded or all
            // failed, and each failure is reported through the callback.
            var restored = false;
            // The keys are copied first, because TryReset removes entries during the loop.
            foreach (var deviceName in _originalModes.Keys.ToArray())
                if (TryReset(deviceName)) restored = true;
                else _reportRestoreError(
                    $"Windows konnte die ursprüngliche Auflösung für {deviceName} nicht wiederherstellen.");
            return restored;
        }
    }

    private static bool TryReadMode(string deviceName, int index, out DisplayMode mode)
    {
        // EnumDisplaySettingsEx reads the Size field to learn the structure's size.
        mode = new DisplayMode { Size = (ushort)Marshal.SizeOf<DisplayMode>() };
        return EnumDisplaySettingsEx(deviceName, index, ref mode, 0);
    }

    private static int Apply(string deviceName, ref DisplayMode mode, uint flags) =>
        ChangeDisplaySettingsEx(deviceName, ref mode, IntPtr.Zero, flags, IntPtr.Zero);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "EnumDisplaySettingsExW",
        ExactSpelling = true)]
    private static extern bool EnumDisplaySettingsEx(
        string? deviceName, int modeNumber, ref DisplayMode mode, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "ChangeDisplaySettingsExW",
        ExactSpelling = true)]
    private static extern int ChangeDisplaySettingsEx(
        string deviceName, ref DisplayMode mode, IntPtr window, uint flags, IntPtr parameter);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DisplayMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public ushort SpecVersion, DriverVersion, Size, DriverExtra;
        public uint Fields;
        public int X, Y;
        public uint Orientation, FixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public ushort LogPixels;
        public uint BitsPerPixel, Width, Height, DisplayFlags, Frequency;
        public uint ICMMethod, ICMIntent, MediaType, DitherType;
        public uint Reserved1, Reserved2, PanningWidth, PanningHeight;
    }

    internal delegate bool ReadDisplayMode(
        string deviceName, int index, out DisplayMode mode);

    internal delegate int ApplyDisplayMode(
        string deviceName, ref DisplayMode mode, uint flags);
}
