/*
 * Drives SessionDisplayResolution with an in-memory display standing in for the Win32 calls: the
 * mode choice, the test run before the real change, and restoring the mode from before the session.
 */
namespace IxnoLix.Soforthilfe.Tests;

using Xunit;
using Mode = SessionDisplayResolution.DisplayMode;

public sealed class SessionDisplayResolutionTests
{
    private const string Device = @"\\.\DISPLAY1";
    private const uint TestMode = 2;
    private readonly List<Mode> _modes =
    [
        M(1920, 1080, 60), M(1280, 720, 75), M(1280, 720, 59), M(1280, 720, 60, bits: 16),
        M(1280, 720, 60, orientation: 1), M(1024, 768, 60), M(7680, 4320, 30),
        // Sizes outside the allowed range, offered so that only the range check refuses them.
        M(319, 720, 60), M(1280, 7681, 60), M(7680, 4400, 60)
    ];
    private readonly List<(uint Flags, Mode Mode)> _applied = [];
    private readonly List<string> _errors = [];
    private Mode _current = M(1920, 1080, 60);
    private Func<uint, int> _result = _ => 0;

    [Fact]
    public void SessionChangesResolutionAndDisposeRestoresIt()
    {
        var resolution = Create();
        Assert.Equal("applied", resolution.Set(Device, 1280, 720));
        // 59 Hz is nearest to the current 60 Hz; the 60 Hz modes differ in depth or orientation.
        Assert.Equal(new[] { (TestMode, "1280x720@59"), (0u, "1280x720@59") },
            _applied.Select(apply => (apply.Flags, Text(apply.Mode))));

        resolution.Dispose();
        Assert.Equal("1920x1080@60", Text(_current));
        // Only the mode fields are marked for a change, the restore included.
        Assert.All(_applied, apply => Assert.Equal(0x007C0000u, apply.Mode.Fields));
        Assert.Equal("failed", resolution.Set(Device, 1024, 768));
        Assert.Equal("failed", resolution.Reset(Device));
        Assert.Equal(3, _applied.Count);
    }

    [Theory]
    // Equal distance to 60 Hz: the first enumerated wins.
    [InlineData(new uint[] { 61, 59 }, 61u)]
    [InlineData(new uint[] { 75, 60, 59 }, 60u)]
    public void RefreshRateStaysAsCloseAsPossible(uint[] rates, uint chosen)
    {
        _modes.RemoveAll(mode => mode.Width == 1280);
        _modes.AddRange(rates.Select(rate => M(1280, 720, rate)));
        Assert.Equal("applied", Create().Set(Device, 1280, 720));
        Assert.Equal($"1280x720@{chosen}", Text(_current));
    }

    [Theory]
    [InlineData(7680, 4320, "applied", 2)]
    // Already active: nothing to change or restore.
    [InlineData(1920, 1080, "applied", 0)]
    [InlineData(319, 720, "unsupported", 0)]
    [InlineData(1280, 7681, "unsupported", 0)]
    [InlineData(7680, 4400, "unsupported", 0)]
    // No mode of that size.
    [InlineData(800, 600, "unsupported", 0)]
    public void RequestedSizeIsChecked(int width, int height, string result, int applies)
    {
        Assert.Equal(result, Create().Set(Device, width, height));
        Assert.Equal(applies, _applied.Count);
    }

    [Theory]
    [InlineData(-2, 0, "unsupported")]
    [InlineData(-1, 0, "failed")]
    [InlineData(0, -1, "failed")]
    public void FailedChangeIsReported(int test, int apply, string result)
    {
        _result = flags => flags == TestMode ? test : apply;
        Assert.Equal(result, Create().Set(Device, 1280, 720));
        // A failed test run stops before the real change.
        Assert.Equal(test == 0 ? 2 : 1, _applied.Count);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ResetAndRestoreAllBringBackTheFirstMode(bool reset)
    {
        var resolution = Create();
        resolution.Set(Device, 1280, 720);
        resolution.Set(Device, 1024, 768);
        // Device names compare case-insensitively.
        Assert.True(reset ? resolution.Reset(@"\\.\display1") == "restored" : resolution.RestoreAll());
        Assert.Equal("1920x1080@60", Text(_current));
        // Once restored, nothing is left to restore.
        Assert.False(resolution.RestoreAll());
    }

    [Fact]
    public void FailedRestoreIsReportedAndTriedAgain()
    {
        var resolution = Create();
        resolution.Set(Device, 1280, 720);
        _result = _ => -1;
        Assert.Equal("failed", resolution.Reset(Device));
        Assert.False(resolution.RestoreAll());
        Assert.Contains(Device, Assert.Single(_errors));

        _result = _ => 0;
        Assert.True(resolution.RestoreAll());
        Assert.Equal("1920x1080@60", Text(_current));
    }

    private SessionDisplayResolution Create() => new(Read, Apply, _errors.Add);

    private bool Read(string deviceName, int index, out Mode mode)
    {
        mode = index < 0 ? _current : index < _modes.Count ? _modes[index] : default;
        return index < _modes.Count;
    }

    private int Apply(string deviceName, ref Mode mode, uint flags)
    {
        _applied.Add((flags, mode));
        var result = _result(flags);
        if (result == 0 && flags == 0)
        {
            _current = mode;
        }
        return result;
    }

    private static Mode M(uint width, uint height, uint frequency, uint bits = 32, uint orientation = 0) => new()
    {
        Width = width, Height = height, Frequency = frequency, BitsPerPixel = bits, Orientation = orientation,
        Fields = uint.MaxValue
    };

    private static string Text(Mode mode) => $"{mode.Width}x{mode.Height}@{mode.Frequency}";
}
