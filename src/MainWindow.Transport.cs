/*
 * Carries a session between the client and the service. The relay transport connects a WebSocket
 * with the session's ticket, sends screen frames over it and receives the technician's commands and
 * peer notices, while the heartbeat goes over HTTP; when the socket closes, RunPreferredTransportAsync
 * falls back to the polling loops, which post frames, fetch commands and send the heartbeat. Both
 * transports share one command handler; replies such as the display list always go by POST. The
 * heartbeat applies the technician list, the end of the session and the documentation state, and
 * asks the customer once per documentation request. A failed request only waits for the next round.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using Drawing = System.Drawing;

namespace IxnoLix.Soforthilfe;

public partial class MainWindow : Window
{
    /// <summary>
    /// Created and disposed by RunScreenLoopAsync; RunCommandLoopAsync waits until it exists.
    /// </summary>
    private ScreenFrameEncoder? _pollingEncoder;

    /// <summary>
    /// Returns when the socket closes; a cancelled session ends it with OperationCanceledException.
    /// </summary>
    private async Task RunWebSocketTransportAsync(ConnectionResponse connection, SessionDisplayResolution displayResolution,
        CancellationToken cancellationToken)
    {
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(
            new Uri(connection.RelayUrl + (connection.RelayUrl.Contains('?') ? "&" : "?") +
                "ticket=" + Uri.EscapeDataString(connection.RelayTicket)),
            cancellationToken);
        using var encoder = new ScreenFrameEncoder(_frameMaxWidth, _frameMaxHeight, _jpegQuality);
        using var sendLock = new SemaphoreSlim(1, 1);
        using var loops = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        await SendDisplaysAsync(encoder, cancellationToken);

        var receive = ReceiveRelayAsync(socket, encoder, displayResolution, loops.Token);
        var screen = RunWebSocketScreenLoopAsync(socket, sendLock, encoder, loops.Token);
        var heartbeat = RunHeartbeatLoopAsync(encoder.ScreenWidth, encoder.ScreenHeight, loops.Token);
        // The receive and screen loops end when the socket closes; the heartbeat stops with them.
        var ended = await Task.WhenAny(receive, screen);
        loops.Cancel();
        // WhenAny waits for all three without rethrowing their cancellation.
        await Task.WhenAny(Task.WhenAll(receive, screen, heartbeat));
        await ended;
    }

    private async Task ReceiveRelayAsync(ClientWebSocket socket, ScreenFrameEncoder encoder,
        SessionDisplayResolution displayResolution, CancellationToken cancellationToken)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        var peerLeft = false;
        while (true)
        {
            var received = await socket.ReceiveAsync(buffer.AsMemory(), cancellationToken);
            if (received.MessageType == WebSocketMessageType.Close)
            {
                return;
            }

            message.Write(buffer, 0, received.Count);
            if (!received.EndOfMessage)
            {
                continue;
            }

            var data = message.ToArray();
            message.SetLength(0);
            if (received.MessageType != WebSocketMessageType.Text)
            {
                continue;
            }

            // A command also reads as a RelayMessage, with its own type.
            var relay = JsonSerializer.Deserialize<RelayMessage>(data, JsonOptions);
            if (relay?.Type != "peer")
            {
                await HandleCommandAsync(
                    JsonSerializer.Deserialize<RemoteCommand>(data, JsonOptions)!,
                    encoder,
                    displayResolution,
                    cancellationToken);
            }
            else if (!relay.PeerOnline)
            {
                peerLeft = true;
                encoder.RestoreResolution(displayResolution);
                SetStatus("Der Techniker hat die Sitzung verlassen.", false);
            }
            else if (peerLeft)
            {
                peerLeft = false;
                SetStatus("● Der Techniker ist wieder verbunden.", false);
            }
        }
    }

    /// <summary>
    /// The primary screen in physical pixels, unaffected by display scaling.
    /// </summary>
    private static Drawing.Rectangle PhysicalBounds()
    {
        var screen = GetDC(0);
        try
        {
            // DESKTOPHORZRES and DESKTOPVERTRES.
            return new Drawing.Rectangle(0, 0, GetDeviceCaps(screen, 118), GetDeviceCaps(screen, 117));
        }
        finally
        {
            ReleaseDC(0, screen);
        }
    }

    /// <summary>
    /// The polling twin of RunWebSocketScreenLoopAsync; it owns _pollingEncoder for the session.
    /// </summary>
    private async Task RunScreenLoopAsync(CancellationToken cancellationToken)
    {
        var encoder = new ScreenFrameEncoder(_frameMaxWidth, _frameMaxHeight, _jpegQuality);
        _pollingEncoder = encoder;
        try
        {
            var lastFrameTimestamp = 0L;
            while (!cancellationToken.IsCancellationRequested)
            {
                var iterationStarted = Stopwatch.GetTimestamp();
                try
                {
                    var frame = CaptureDesktopFrame(
                        encoder,
                        lastFrameTimestamp == 0 ||
                            Stopwatch.GetElapsedTime(lastFrameTimestamp).TotalMilliseconds >= _frameHeartbeatMs);
                    if (frame is not null)
                    {
                        using var content = new ByteArrayContent(frame);
                        content.Headers.ContentType = new("image/jpeg");
                        using var response = await _client!.PostAsync(
                            "api/remote/agent/frame",
                            content,
                            cancellationToken);
                        response.EnsureSuccessStatusCode();
                        lastFrameTimestamp = Stopwatch.GetTimestamp();
                    }
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // A failed frame waits for the next round.
                }

                await DelayRemainingAsync(iterationStarted, _frameIntervalMs, cancellationToken);
            }
        }
        finally
        {
            Interlocked.CompareExchange(ref _pollingEncoder, null, encoder);
            encoder.Dispose();
        }
    }

    private async Task RunCommandLoopAsync(CancellationToken cancellationToken)
    {
        var displayResolution = _sessionDisplayResolution!;
        while (!cancellationToken.IsCancellationRequested)
        {
            var started = Stopwatch.GetTimestamp();
            // Commands are delivered once, so none is fetched before the encoder exists.
            if (_pollingEncoder is { } encoder)
            {
                try
                {
                    var envelope = await _client!.GetFromJsonAsync<CommandEnvelope>(
                        "api/remote/agent/commands",
                        JsonOptions,
                        cancellationToken);
                    foreach (var command in envelope!.Commands)
                    {
                        await HandleCommandAsync(command, encoder, displayResolution, cancellationToken);
                    }
                }
                catch (Exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // A failed request waits for the next round.
                }
            }

            await DelayRemainingAsync(started, _commandPollIntervalMs, cancellationToken);
        }
    }

    /// <summary>
    /// Posts the heartbeat every two seconds until the session ends; active:false ends it here.
    /// </summary>
    private async Task RunHeartbeatLoopAsync(int width, int height, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var started = Stopwatch.GetTimestamp();
            try
            {
                using var response = await _client!.PostAsJsonAsync(
                    "api/remote/agent/heartbeat",
                    new { screenWidth = width, screenHeight = height },
                    cancellationToken);
                var heartbeat = (await response.EnsureSuccessStatusCode().Content
                    .ReadFromJsonAsync<HeartbeatResponse>(JsonOptions, cancellationToken))!;
                UpdateConnectedTechnicians(heartbeat.TechnicianNames);
                if (!heartbeat.Active)
                {
                    EndSession(false);
                    return;
                }

                ApplyDocumentationEnabled(heartbeat.DocumentationEnabled);
                if (heartbeat.DocumentationConsentStatus == "requested" &&
                    Interlocked.Exchange(ref _documentationPromptActive, 1) == 0)
                {
                    _ = AskDocumentationConsentAsync(heartbeat.DocumentationRequestedAt, cancellationToken);
                }
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                // A failed heartbeat waits for the next round.
            }

            await DelayRemainingAsync(started, 2000, cancellationToken);
        }
    }

    /// <summary>
    /// Runs while _documentationPromptActive is held and releases it. The request counts as handled
    /// only once the answer is posted, so a failed post asks again on a later heartbeat.
    /// </summary>
    private async Task AskDocumentationConsentAsync(string requestedAt, CancellationToken cancellationToken)
    {
        try
        {
            if (requestedAt == _handledDocumentationRequest)
            {
                return;
            }

            var accepted = await Dispatcher.InvokeAsync(() =>
                MessageBox.Show(
                    "Der Techniker möchte diese Sitzung zur Dokumentation aufzeichnen.\n\n" +
                    "Stimmen Sie der Aufzeichnung zu?",
                    "PRILEREN Fernwartung – Dokumentation",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.No)) == MessageBoxResult.Yes;
            using var response = await _client!.PostAsJsonAsync(
                "api/remote/agent/documentation",
                new { requestedAt, accepted },
                cancellationToken);
            var consent = (await response.EnsureSuccessStatusCode().Content
                .ReadFromJsonAsync<DocumentationConsentResponse>(JsonOptions, cancellationToken))!;
            _handledDocumentationRequest = requestedAt;
            ApplyDocumentationEnabled(consent.DocumentationEnabled);
        }
        catch (Exception)
        {
            // The request stays open for the next heartbeat.
        }
        finally
        {
            Interlocked.Exchange(ref _documentationPromptActive, 0);
        }
    }

    private void ApplyDocumentationEnabled(bool enabled)
    {
        if (_documentationEnabled == enabled)
        {
            return;
        }

        _documentationEnabled = enabled;
        _ = Dispatcher.InvokeAsync(() =>
            DocumentationNotice.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed);
    }

    /// <summary>
    /// The one handler for commands from the relay and from polling. A failed command is dropped,
    /// so the loop goes on with the next one.
    /// </summary>
    private async Task HandleCommandAsync(RemoteCommand command, ScreenFrameEncoder encoder,
        SessionDisplayResolution displayResolution, CancellationToken cancellationToken)
    {
        var payload = command.Payload;
        try
        {
            switch (command.Type)
            {
                case "mouse":
                    ApplyMouseCommand(payload, encoder.Bounds);
                    break;
                case "key":
                    ApplyKeyCommand(payload);
                    break;
                case "chat":
                    ShowRemoteChatMessage(payload.Text ?? "", payload.SentAt);
                    break;
                case "display":
                    encoder.SelectDisplay(payload.Selection ?? "");
                    await SendDisplaysAsync(encoder, cancellationToken);
                    break;
                case "displays":
                    await SendDisplaysAsync(encoder, cancellationToken);
                    break;
                case "resolution":
                    var result = encoder.ChangeResolution(
                        displayResolution,
                        new DisplayResolutionCommand(
                            payload.RequestId ?? "",
                            payload.Monitor,
                            payload.Reset,
                            payload.Width,
                            payload.Height));
                    await PostMessageAsync(
                        new { type = "resolution", requestId = payload.RequestId, result },
                        cancellationToken);
                    await SendDisplaysAsync(encoder, cancellationToken);
                    break;
                case "file":
                    HandleFileCommand(payload);
                    break;
            }
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Dropped; the next command runs as usual.
        }
    }

    private Task SendDisplaysAsync(ScreenFrameEncoder encoder, CancellationToken cancellationToken)
    {
        var info = encoder.GetDisplayInfo();
        return PostMessageAsync(new { type = "displays", info.Selected, info.Displays }, cancellationToken);
    }

    private async Task PostMessageAsync(object message, CancellationToken cancellationToken) =>
        (await _client!.PostAsJsonAsync("api/remote/agent/message", message, cancellationToken)).Dispose();

    /// <summary>
    /// Null also when the desktop cannot be copied, as on the locked or secure desktop, where
    /// CopyFromScreen throws a Win32Exception (an ExternalException).
    /// </summary>
    private byte[]? CaptureDesktopFrame(ScreenFrameEncoder encoder, bool force)
    {
        try
        {
            return encoder.Capture(force);
        }
        catch (ExternalException)
        {
            return null;
        }
    }

    /// <summary>
    /// A WebSocket allows one send at a time, so every send waits for sendLock.
    /// </summary>
    private static async Task SendRelayAsync(ClientWebSocket socket, SemaphoreSlim sendLock, byte[] data,
        WebSocketMessageType type, CancellationToken cancellationToken)
    {
        await sendLock.WaitAsync(cancellationToken);
        try
        {
            await socket.SendAsync(data, type, true, cancellationToken);
        }
        finally
        {
            sendLock.Release();
        }
    }

    /// <summary>
    /// Waits what is left of intervalMs since startedTimestamp (Stopwatch ticks). A loop that has
    /// fallen behind still yields once, so it never keeps the thread from the other loops.
    /// </summary>
    private static async Task DelayRemainingAsync(long startedTimestamp, int intervalMs, CancellationToken cancellationToken)
    {
        var remaining = intervalMs - Stopwatch.GetElapsedTime(startedTimestamp).TotalMilliseconds;
        if (remaining > 0)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(remaining), cancellationToken);
        }
        else
        {
            await Task.Yield();
        }
    }
}
