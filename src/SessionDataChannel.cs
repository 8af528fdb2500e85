/*
 * Receives the files a technician sends during a session. Receive starts one background transfer
 * per file command: GET files/{id} through the session's HttpClient, streamed into a temporary file
 * in the target folder and then moved to a free name there. Each transfer reports its progress
 * while receiving and once at the end (done, cancelled or failed). Cancel stops one transfer and
 * Dispose stops all; a transfer that does not finish deletes its temporary file.
 */
namespace IxnoLix.Soforthilfe;

using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;

internal sealed class SessionDataChannel : IDisposable
{
    private readonly HttpClient _client;
    private readonly string _folder;
    private readonly Action<CustomerFileTransferProgress> _report;
    /// <summary>
    /// The running transfers by id. Their sources hold no timer or handle, so they are not disposed,
    /// and a late Cancel cannot hit a disposed one.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _transfers = new();
    /// <summary>
    /// Choosing a free name and moving onto it happen under this lock, so two transfers of the same
    /// name cannot pick the same file.
    /// </summary>
    private readonly object _nameGate = new();

    internal SessionDataChannel(HttpClient client, string folder, Action<CustomerFileTransferProgress> report)
    {
        _client = client;
        _folder = folder;
        _report = report;
    }

    /// <summary>
    /// Returns at once; an id that is already being received is ignored.
    /// </summary>
    internal void Receive(string id, string? name, long size)
    {
        var cancellation = new CancellationTokenSource();
        if (_transfers.TryAdd(id, cancellation))
        {
            _ = Task.Run(() => ReceiveAsync(id, FileName(name), size, cancellation.Token));
        }
    }

    internal void Cancel(string id)
    {
        if (_transfers.TryGetValue(id, out var cancellation))
        {
            cancellation.Cancel();
        }
    }

    public void Dispose()
    {
        foreach (var cancellation in _transfers.Values)
        {
            cancellation.Cancel();
        }
    }

    private async Task ReceiveAsync(string id, string name, long size, CancellationToken cancellationToken)
    {
        var temporary = Path.Combine(_folder, $"{Guid.NewGuid():N}.download");
        long received = 0;
        var percent = 0;
        string status;
        _report(new(id, name, "Wird übertragen", 0, size, 0, true));
        try
        {
            Directory.CreateDirectory(_folder);
            using var response = await _client.GetAsync("api/remote/agent/files/" + Uri.EscapeDataString(id),
                HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 81920, useAsync: true))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    received += read;
                    // Reported only when the percentage changes, so a large file sends at most
                    // about a hundred reports. A size of 0 (unknown) keeps it at 0 until the end.
                    var current = size > 0 ? (int)Math.Min(100, received * 100 / size) : 0;
                    if (current != percent)
                    {
                        percent = current;
                        _report(new(id, name, "Wird übertragen", received, size, percent, true));
                    }
                }
            }

            lock (_nameGate)
            {
                // "c.txt" taken gives "c (1).txt", then "c (2).txt", and so on.
                var destination = Path.Combine(_folder, name);
                for (var number = 1; Path.Exists(destination); number++)
                {
                    destination = Path.Combine(_folder,
                        $"{Path.GetFileNameWithoutExtension(name)} ({number}){Path.GetExtension(name)}");
                }
                File.Move(temporary, destination);
                name = Path.GetFileName(destination);
            }
            percent = 100;
            status = "Abgeschlossen";
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            status = "Abgebrochen";
        }
        catch
        {
            status = "Fehlgeschlagen";
        }

        // After a successful move the temporary file no longer exists.
        try
        {
            File.Delete(temporary);
        }
        catch
        {
        }
        _transfers.TryRemove(id, out _);
        _report(new(id, name, status, received, size, percent, false));
    }

    /// <summary>
    /// Keeps only the last part of a sent name on every platform, so "a/b\c.txt" gives "c.txt" and
    /// no name can leave the folder. Invalid characters become '_'; trailing dots and spaces, which
    /// Windows drops, are removed, so ".." or a blank name gives "Datei".
    /// </summary>
    private static string FileName(string? name)
    {
        var last = (name ?? "").Split('/', '\\')[^1];
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            last = last.Replace(invalid, '_');
        }
        last = last.Trim().TrimEnd('.', ' ');
        return last.Length > 0 ? last : "Datei";
    }
}
