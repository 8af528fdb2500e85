/*
 * SCRATCH (issue 5): transport, polling loops, heartbeat, commands.
 */
using System.ComponentModel;
using System.Windows;
using Drawing = System.Drawing;

namespace IxnoLix.Soforthilfe;

public partial class MainWindow : Window
{
    private Task RunWebSocketTransportAsync(ConnectionResponse connection, SessionDisplayResolution displayResolution,
        CancellationToken cancellationToken) => throw new NotImplementedException("Issue 5");

    private static Drawing.Rectangle PhysicalBounds() => throw new NotImplementedException("Issue 5");

    private Task RunScreenLoopAsync(CancellationToken cancellationToken) => throw new NotImplementedException("Issue 5");

    private Task RunCommandLoopAsync(CancellationToken cancellationToken) => throw new NotImplementedException("Issue 5");

    private Task RunHeartbeatLoopAsync(int width, int height, CancellationToken cancellationToken) => throw new NotImplementedException("Issue 5");

    private byte[]? CaptureDesktopFrame(ScreenFrameEncoder encoder, bool force) => throw new NotImplementedException("Issue 5");

    private static Task SendRelayAsync(System.Net.WebSockets.ClientWebSocket socket, SemaphoreSlim sendLock, byte[] data,
        System.Net.WebSockets.WebSocketMessageType type, CancellationToken cancellationToken) => throw new NotImplementedException("Issue 5");

    private static Task DelayRemainingAsync(long startedTimestamp, int intervalMs, CancellationToken cancellationToken)
        => throw new NotImplementedException("Issue 5");
}
