/*
 * Drives SessionDataChannel against a loopback HttpListener standing in for the service's
 * files/{id} call. Each test gets its own temporary target folder.
 */
namespace IxnoLix.Soforthilfe.Tests;

using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Xunit;

public sealed class SessionDataChannelTests : IDisposable
{
    /// <summary>
    /// The two payloads are 200,000 and 90,000 random bytes, served as "one" and "two/2".
    /// </summary>
    private static readonly byte[] One = RandomNumberGenerator.GetBytes(200_000), Two = RandomNumberGenerator.GetBytes(90_000);
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets a fresh folder, which Dispose
    /// deletes.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("sdc-").FullName;
    private readonly HttpListener _listener = new();
    private readonly HttpClient _client;
    private readonly SessionDataChannel _channel;
    /// <summary>
    /// Every report is kept in order. _started completes an id's source at its first active report
    /// with bytes, and _ended completes it at its first inactive report.
    /// </summary>
    private readonly ConcurrentQueue<CustomerFileTransferProgress> _reports = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource> _started = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<CustomerFileTransferProgress>> _ended = new();

    public SessionDataChannelTests()
    {
        // HttpListener needs a concrete port, so a TcpListener on port 0 borrows a free one and
        // releases it just before HttpListener claims it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        // The serving loop runs in the background and returns once Close makes GetContextAsync
        // throw.
        _ = ServeAsync();
        _client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        _channel = new SessionDataChannel(_client, _folder, progress =>
        {
            _reports.Enqueue(progress);
            if (progress.Active && progress.Bytes > 0)
            {
                // GetOrAdd lets either this callback or a waiting test create the source first,
                // and TrySetResult ignores later reports.
                _started.GetOrAdd(progress.Id, _ => new(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult();
            }
            if (!progress.Active)
            {
                _ended.GetOrAdd(progress.Id, _ => new(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult(progress);
            }
        });
    }

    [Fact]
    public async Task ReceivesFilesWithProgressToTheEnd()
    {
        _channel.Receive("one", "one.bin", One.Length);
        // The slash must reach the service escaped, as part of the id.
        _channel.Receive("two/2", "two.bin", Two.Length);

        foreach (var (id, name, bytes) in new[] { ("one", "one.bin", One), ("two/2", "two.bin", Two) })
        {
            // A finished transfer must report "Abgeschlossen", bytes equal to size, 100 percent
            // and no longer active.
            Assert.Equal(new CustomerFileTransferProgress(id, name, "Abgeschlossen", bytes.Length, bytes.Length, 100, false),
                await Ended(id));
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(_folder, name)));
        }
        // Requires at least one report taken mid-transfer for "one".
        Assert.Contains(_reports, progress => progress is { Id: "one", Active: true, Bytes: > 0 and < 200_000 });
        // Exactly the two received files remain, with no temporary entries.
        Assert.Equal(2, Directory.GetFileSystemEntries(_folder).Length);
    }

    [Fact]
    public async Task CancelledOrFailedTransfersReportSoAndLeaveNothing()
    {
        // Each slow id gets 1000 bytes and then stalls for 30 seconds, longer than any wait here,
        // so these transfers end only by cancel or dispose.
        _channel.Receive("slow1", "a.bin", 100_000);
        _channel.Receive("slow2", "b.bin", 100_000);
        _channel.Receive("missing", "c.bin", 10);
        // The test waits for received bytes so that Cancel and Dispose hit running transfers.
        await Started("slow1");
        await Started("slow2");

        _channel.Cancel("slow1");
        Assert.Equal("Abgebrochen", (await Ended("slow1")).Status);
        // Cancelling "slow1" must not end "slow2".
        Assert.False(_ended.TryGetValue("slow2", out var other) && other.Task.IsCompleted);
        _channel.Dispose();
        // Disposing the channel ends the rest. 1000 of 100,000 bytes gives 1 percent.
        Assert.Equal(new CustomerFileTransferProgress("slow2", "b.bin", "Abgebrochen", 1000, 100_000, 1, false),
            await Ended("slow2"));
        // "missing" is answered with 404.
        Assert.Equal("Fehlgeschlagen", (await Ended("missing")).Status);
        // Neither cancelled nor failed transfers may leave files behind.
        Assert.Empty(Directory.GetFileSystemEntries(_folder));
    }

    [Fact]
    public async Task NameKeepsItsLastPartAndTakesAFreeOne()
    {
        File.WriteAllText(Path.Combine(_folder, "c.txt"), "alt");
        // Only "c.txt" from the path may be kept, and since c.txt exists the expected name is "c
        // (1).txt".
        _channel.Receive("two/2", "../a/b\\c.txt", Two.Length);
        Assert.Equal("c (1).txt", (await Ended("two/2")).Name);
        // A name of only spaces and dots is expected to fall back to "Datei".
        _channel.Receive("one", " .. ", One.Length);
        Assert.Equal("Datei", (await Ended("one")).Name);

        Assert.Equal("alt", File.ReadAllText(Path.Combine(_folder, "c.txt")));
        Assert.Equal(Two, File.ReadAllBytes(Path.Combine(_folder, "c (1).txt")));
        Assert.Equal(One, File.ReadAllBytes(Path.Combine(_folder, "Datei")));
        Assert.Equal(3, Directory.GetFileSystemEntries(_folder).Length);
    }

    public void Dispose()
    {
        // The channel stops its transfers before the listener closes and the folder is deleted.
        // One test has already disposed it, so this is a second call there.
        _channel.Dispose();
        _listener.Close();
        _client.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// These helpers wait at most 10 seconds; WaitAsync then throws TimeoutException and fails the
    /// test.
    /// </summary>
    private Task<CustomerFileTransferProgress> Ended(string id)
        => _ended.GetOrAdd(id, _ => new(TaskCreationOptions.RunContinuationsAsynchronously)).Task
            .WaitAsync(TimeSpan.FromSeconds(10));

    private Task Started(string id)
        => _started.GetOrAdd(id, _ => new(TaskCreationOptions.RunContinuationsAsynchronously)).Task
            .WaitAsync(TimeSpan.FromSeconds(10));

    /// <summary>
    /// "one" and "two/2" serve their bytes, "slow…" sends 1000 bytes and then stalls, anything else
    /// is 404.
    /// </summary>
    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch
            {
                return;
            }
            _ = Task.Run(async () =>
            {
                // RawUrl keeps percent escapes, so an unescaped '/' in the id leaves it empty,
                // which leads to 404. "two/2" therefore succeeds only if sent as two%2F2.
                var rawId = context.Request.RawUrl!["/api/remote/agent/files/".Length..];
                var id = rawId.Contains('/') ? "" : Uri.UnescapeDataString(rawId);
                try
                {
                    var body = id switch { "one" => One, "two/2" => Two, _ => null };
                    if (id.StartsWith("slow"))
                    {
                        context.Response.SendChunked = true;
                        await context.Response.OutputStream.WriteAsync(new byte[1000]);
                        await context.Response.OutputStream.FlushAsync();
                        await Task.Delay(TimeSpan.FromSeconds(30));
                    }
                    else if (body is null)
                    {
                        context.Response.StatusCode = 404;
                    }
                    else
                    {
                        await context.Response.OutputStream.WriteAsync(body);
                    }
                    // For slow ids this runs only after the 30-second delay. The empty catch
                    // swallows errors once the client has gone.
                    context.Response.Close();
                }
                catch
                {
                }
            });
        }
    }
}
