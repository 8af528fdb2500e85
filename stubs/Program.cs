/*
 * Stands in for the support service, which can't be had here. It answers every call of
 * PROTOCOL.md from memory and gives a person trying the client the technician's side as plain
 * HTTP endpoints under /technician/. One support session is current at a time: a new one ends
 * the previous, and the technician endpoints act on it. Without --urls it listens on
 * http://localhost:5000 and https://localhost:5001 (Kestrel's development certificate), loopback
 * only. UpdateFile and UpdateVersion name the update the manifest announces.
 */
namespace IxnoLix.Soforthilfe;

using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;

internal static class Program
{
    private static readonly string[] Technicians = ["Techniker"];

    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (builder.Configuration["urls"] is null)
        {
            builder.WebHost.UseUrls("http://localhost:5000", "https://localhost:5001");
        }
        // Keeps the per-request log lines (frames, polling) from burying the support code.
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        app.UseWebSockets();

        var sessions = new ConcurrentDictionary<string, Session>();
        var devices = new ConcurrentDictionary<string, Device>();
        var gate = new object();
        Session? current = null;
        string? code = null;
        var wrongTries = 0;
        var lockedUntil = DateTimeOffset.MinValue;

        string NewCode()
        {
            lock (gate)
            {
                code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
                wrongTries = 0;
                Console.WriteLine($"Supportcode: {code[..3]} {code[3..]}");
                return code;
            }
        }

        // Called under gate.
        object Open(HttpRequest request, bool unattended)
        {
            _ = current?.End();
            var session = new Session();
            sessions[session.Token] = session;
            current = session;
            Console.WriteLine(unattended ? "Dauerzugriffs-Sitzung gestartet." : "Sitzung gestartet.");
            return new
            {
                session.Token,
                session.RequestId,
                FrameIntervalMs = 100,
                CommandPollIntervalMs = 100,
                FrameMaxWidth = 1920,
                FrameMaxHeight = 1080,
                JpegQuality = 70,
                FrameHeartbeatMs = 2000,
                session.DocumentationEnabled,
                RelayUrl = $"{(request.IsHttps ? "wss" : "ws")}://{request.Host}/relay",
                RelayTicket = session.Ticket,
                TechnicianNames = Technicians
            };
        }

        Session? Agent(HttpRequest request) => sessions.GetValueOrDefault(Bearer(request));
        Device? DeviceOf(HttpRequest request) =>
            devices.Values.FirstOrDefault(device => device.Token == Bearer(request));
        IResult NoSession() => Results.Json(new { error = "Keine Sitzung." }, statusCode: 404);

        // Support session, as the client calls it.
        app.MapPost("/api/remote/agent/connect", (ConnectRequest body, HttpRequest request) =>
        {
            lock (gate)
            {
                if (DateTimeOffset.UtcNow < lockedUntil)
                {
                    return Results.Json(new { error = "Zu viele Versuche." }, statusCode: 429);
                }
                if (code is null || body.Code != code)
                {
                    if (++wrongTries >= 5)
                    {
                        lockedUntil = DateTimeOffset.UtcNow.AddSeconds(15);
                        wrongTries = 0;
                    }
                    return Results.Json(new { error = "Der Supportcode ist ungültig oder abgelaufen." },
                        statusCode: 404);
                }
                // A code serves one session; the technician asks for the next one.
                code = null;
                return Results.Json(Open(request, false));
            }
        });

        app.Map("/relay", async context =>
        {
            var session = current;
            if (!context.WebSockets.IsWebSocketRequest || session is not { Active: true }
                || context.Request.Query["ticket"] != session.Ticket)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await session.Attach(socket);
            var buffer = new byte[64 * 1024];
            using var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(buffer.AsMemory(), context.RequestAborted);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                    {
                        continue;
                    }
                    // Binary messages are frames; text messages are the same as a message POST.
                    if (result.MessageType == WebSocketMessageType.Binary)
                    {
                        session.Frame = message.ToArray();
                    }
                    else
                    {
                        session.AddMessage(JsonSerializer.Deserialize<JsonElement>(message.ToArray()));
                    }
                    message.SetLength(0);
                }
            }
            catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
            {
            }
            finally
            {
                await session.Detach();
            }
        });

        app.MapPost("/api/remote/agent/frame", async (HttpRequest request) =>
        {
            if (Agent(request) is not { } session)
            {
                return Results.Unauthorized();
            }
            session.Frame = await ReadBody(request);
            return Results.NoContent();
        });

        app.MapGet("/api/remote/agent/commands", async (HttpRequest request) =>
            Agent(request) is { } session
                ? Results.Json(new { commands = await session.Take() })
                : Results.Unauthorized());

        app.MapPost("/api/remote/agent/heartbeat", (HttpRequest request) =>
            Agent(request) is { } session
                ? Results.Json(new
                {
                    session.Active,
                    session.DocumentationEnabled,
                    DocumentationConsentStatus = session.ConsentStatus,
                    DocumentationRequestedAt = session.RequestedAt,
                    TechnicianNames = Technicians
                })
                : Results.Unauthorized());

        app.MapPost("/api/remote/agent/message", (JsonElement body, HttpRequest request) =>
        {
            if (Agent(request) is not { } session)
            {
                return Results.Unauthorized();
            }
            session.AddMessage(body);
            return Results.NoContent();
        });

        app.MapPost("/api/remote/agent/documentation", (ConsentAnswer answer, HttpRequest request) =>
        {
            if (Agent(request) is not { } session)
            {
                return Results.Unauthorized();
            }
            // Only an answer to the open request counts.
            if (session.ConsentStatus == "requested" && answer.RequestedAt == session.RequestedAt)
            {
                session.ConsentStatus = answer.Accepted ? "accepted" : "declined";
                session.DocumentationEnabled = answer.Accepted;
                Console.WriteLine($"Dokumentation: {session.ConsentStatus}");
            }
            return Results.Json(new
            {
                session.DocumentationEnabled,
                DocumentationConsentStatus = session.ConsentStatus
            });
        });

        app.MapGet("/api/remote/agent/files/{id}", (string id, HttpRequest request) =>
            Agent(request) is not { } session ? Results.Unauthorized()
            : session.Files.TryGetValue(id, out var data) ? Results.File(data, "application/octet-stream")
            : Results.NotFound());

        app.MapPost("/api/remote/agent/disconnect", (HttpRequest request) =>
        {
            if (Agent(request) is not { } session)
            {
                return Results.Unauthorized();
            }
            if (session.Active)
            {
                session.Active = false;
                Console.WriteLine("Der Kunde hat die Sitzung beendet.");
            }
            return Results.NoContent();
        });

        // Registered device, as the client calls it.
        app.MapPost("/api/remote/device/heartbeat", (HttpRequest request) =>
            DeviceOf(request) is { } device ? Results.Json(device.State()) : Results.Unauthorized());

        app.MapPost("/api/remote/device/requests/{id}/accept", (string id, HttpRequest request) =>
        {
            if (DeviceOf(request) is not { } device)
            {
                return Results.Unauthorized();
            }
            lock (gate)
            {
                if (id.Length == 0 || device.PendingRequestId != id)
                {
                    return Results.Json(new { error = "Die Anfrage ist nicht mehr offen." }, statusCode: 404);
                }
                device.PendingRequestId = "";
                return Results.Json(Open(request, true));
            }
        });

        app.MapPost("/api/remote/device/register", (HttpRequest request) =>
        {
            if (DeviceOf(request) is not { } device)
            {
                return Results.Unauthorized();
            }
            device.Token = NewSecret();
            return Results.Json(new { device.DeviceId, device.Token });
        });

        app.MapPost("/api/remote/device/unattended", (UnattendedRequest body, HttpRequest request) =>
        {
            if (DeviceOf(request) is not { } device)
            {
                return Results.Unauthorized();
            }
            device.UnattendedEnabled = body.Enabled;
            if (!body.Enabled)
            {
                device.PendingRequestId = "";
            }
            return Results.Json(device.State());
        });

        app.MapPost("/api/remote/device/password", (HttpRequest request) =>
            DeviceOf(request) is null ? Results.Unauthorized() : Results.Json(new
            {
                AccessPassword = RandomNumberGenerator.GetString(
                    "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789", 12)
            }));

        // Update: the file named by UpdateFile, announced as UpdateVersion, downloaded over HTTPS
        // from the host the client used.
        app.MapGet("/api/remote/client/update", async (HttpRequest request, CancellationToken cancellationToken) =>
        {
            var https = app.Urls.Select(url => new Uri(url)).FirstOrDefault(url => url.Scheme == "https");
            if (app.Configuration["UpdateFile"] is not { } path || app.Configuration["UpdateVersion"] is not { } version
                || https is null)
            {
                return Results.NotFound();
            }
            await using var stream = File.OpenRead(path);
            return Results.Json(new
            {
                version,
                Sha256 = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken)),
                DownloadUrl = $"https://{request.Host.Host}:{https.Port}/api/remote/client/update/file",
                Size = stream.Length,
                PublishedAt = File.GetLastWriteTimeUtc(path)
            });
        });

        app.MapGet("/api/remote/client/update/file", () =>
            app.Configuration["UpdateFile"] is { } path
                ? Results.File(Path.GetFullPath(path), "application/octet-stream")
                : Results.NotFound());

        // The technician's side.
        app.MapPost("/technician/code", () => Results.Json(new { code = NewCode() }));

        app.MapPost("/technician/commands", async (JsonElement command) =>
        {
            if (command.ValueKind != JsonValueKind.Object || !command.TryGetProperty("type", out var type)
                || type.ValueKind != JsonValueKind.String)
            {
                return Results.Json(new { error = "Ein Befehl ist {type, payload}." }, statusCode: 400);
            }
            if (current is not { } session)
            {
                return NoSession();
            }
            await session.Queue(command);
            return Results.NoContent();
        });

        app.MapGet("/technician/frame", () =>
            current?.Frame is { } frame ? Results.File(frame, "image/jpeg") : Results.NotFound());

        app.MapGet("/technician/messages", () =>
            current is { } session ? Results.Json(session.ReadMessages()) : NoSession());

        app.MapPost("/technician/documentation", () =>
        {
            if (current is not { } session)
            {
                return NoSession();
            }
            session.RequestedAt = DateTimeOffset.UtcNow.ToString("O");
            session.ConsentStatus = "requested";
            return Results.Json(new
            {
                DocumentationConsentStatus = session.ConsentStatus,
                DocumentationRequestedAt = session.RequestedAt
            });
        });

        app.MapPost("/technician/end", async () =>
        {
            if (current is not { Active: true } session)
            {
                return NoSession();
            }
            await session.End();
            Console.WriteLine("Der Techniker hat die Sitzung beendet.");
            return Results.NoContent();
        });

        app.MapPost("/technician/files", async (string name, HttpRequest request) =>
        {
            if (current is not { } session)
            {
                return NoSession();
            }
            var id = Guid.NewGuid().ToString("N");
            var data = await ReadBody(request);
            session.Files[id] = data;
            var payload = new { id, name, size = data.LongLength };
            await session.Queue(JsonSerializer.SerializeToElement(new { type = "file", payload }));
            return Results.Json(payload);
        });

        app.MapPost("/technician/devices", () =>
        {
            var device = new Device();
            devices[device.DeviceId] = device;
            return Results.Json(new { device.DeviceId, device.Token });
        });

        app.MapPost("/technician/devices/{id}/request", (string id) =>
        {
            if (!devices.TryGetValue(id, out var device))
            {
                return Results.NotFound();
            }
            if (!device.UnattendedEnabled)
            {
                return Results.Json(new { error = "Das Gerät hat den Dauerzugriff nicht freigegeben." },
                    statusCode: 409);
            }
            device.PendingRequestId = Guid.NewGuid().ToString("N");
            return Results.Json(new { pendingRequestId = device.PendingRequestId });
        });

        NewCode();
        app.Run();
    }

    private static string Bearer(HttpRequest request) =>
        request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ")
            ? header["Bearer ".Length..]
            : "";

    public static string NewSecret() => RandomNumberGenerator.GetHexString(48, true);

    private static async Task<byte[]> ReadBody(HttpRequest request)
    {
        using var buffer = new MemoryStream();
        await request.Body.CopyToAsync(buffer);
        return buffer.ToArray();
    }
}

internal sealed record ConnectRequest(string? Code);

internal sealed record ConsentAnswer(string? RequestedAt, bool Accepted);

internal sealed record UnattendedRequest(bool Enabled);

/// <summary>
/// One support session. Commands go over the relay while it is connected and wait in the queue
/// otherwise; the queue is flushed to the relay when it connects. sendLock orders both.
/// </summary>
internal sealed class Session
{
    private readonly Queue<JsonElement> _commands = new();
    private readonly List<JsonElement> _messages = [];
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private WebSocket? _relay;

    public string Token { get; } = Program.NewSecret();
    public string Ticket { get; } = Program.NewSecret();
    public string RequestId { get; } = Guid.NewGuid().ToString("N");
    public volatile bool Active = true;
    public bool DocumentationEnabled { get; set; }
    public string ConsentStatus { get; set; } = "none";
    public string RequestedAt { get; set; } = "";
    public byte[]? Frame { get; set; }
    public ConcurrentDictionary<string, byte[]> Files { get; } = new();

    public void AddMessage(JsonElement message)
    {
        lock (_messages)
        {
            _messages.Add(message);
        }
    }

    public JsonElement[] ReadMessages()
    {
        lock (_messages)
        {
            return [.. _messages];
        }
    }

    public async Task Queue(JsonElement command)
    {
        await _sendLock.WaitAsync();
        try
        {
            if (_relay is { State: WebSocketState.Open } relay)
            {
                try
                {
                    await Send(relay, command);
                    return;
                }
                catch (WebSocketException)
                {
                }
            }
            _commands.Enqueue(command);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public async Task<JsonElement[]> Take()
    {
        await _sendLock.WaitAsync();
        try
        {
            var commands = _commands.ToArray();
            _commands.Clear();
            return commands;
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public async Task Attach(WebSocket relay)
    {
        await _sendLock.WaitAsync();
        try
        {
            _relay = relay;
            await Send(relay, new { type = "peer", peerOnline = true });
            while (_commands.TryDequeue(out var command))
            {
                await Send(relay, command);
            }
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public async Task Detach()
    {
        await _sendLock.WaitAsync();
        _relay = null;
        _sendLock.Release();
    }

    /// <summary>
    /// The heartbeat reports the end; a connected relay hears first that the technician left.
    /// </summary>
    public async Task End()
    {
        Active = false;
        await _sendLock.WaitAsync();
        try
        {
            if (_relay is { State: WebSocketState.Open } relay)
            {
                await Send(relay, new { type = "peer", peerOnline = false });
            }
        }
        catch (WebSocketException)
        {
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private static Task Send<T>(WebSocket relay, T message) => relay.SendAsync(
        JsonSerializer.SerializeToUtf8Bytes(message, JsonSerializerOptions.Web),
        WebSocketMessageType.Text, true, CancellationToken.None);
}

internal sealed class Device
{
    public string DeviceId { get; } = Guid.NewGuid().ToString();
    public string Token { get; set; } = Program.NewSecret();
    public bool UnattendedEnabled { get; set; }
    public string PendingRequestId { get; set; } = "";

    public object State() => new
    {
        online = true,
        deviceId = DeviceId,
        unattendedEnabled = UnattendedEnabled,
        pendingRequestId = PendingRequestId
    };
}
