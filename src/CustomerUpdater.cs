/*
 * Checks a service for a newer build of this program, downloads it and starts it. GetManifestAsync
 * fetches and validates the manifest. IsUpdateAvailableAsync compares versions and, on a tie, file
 * hashes. DownloadAsync streams into a uniquely named temporary file, checks length and SHA-256,
 * then moves it into the update folder. StartUpdate launches the result. Callers pass the same
 * manifest through these steps in that order, and every request builds and disposes its own
 * HttpClient.
 */
namespace IxnoLix.Soforthilfe;

using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

internal static class CustomerUpdateManager
{
    /// <summary>
    /// The support service, as in MainWindow: PRILEREN_SERVICE_URL when set.
    /// </summary>
    private static readonly Uri ServiceUri = new(
        Environment.GetEnvironmentVariable("PRILEREN_SERVICE_URL") is { Length: > 0 } serviceUrl
            ? serviceUrl
            : "https://help.prileren.example/", UriKind.Absolute);
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly string UpdateDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "PRILEREN Service",
        "Fernwartung",
        "Updates");
    /// <summary>
    /// 250 MiB, or 262,144,000 bytes. This cap limits both the announced size and the bytes
    /// actually received.
    /// </summary>
    private const long MaximumUpdateBytes = 250L * 1024L * 1024L;

    /// <summary>
    /// ToString(3) gives major.minor.build, for example "2.4.1". An assembly without a version
    /// counts as "0.0.0".
    /// </summary>
    public static string CurrentVersion =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    public static async Task<CustomerUpdateManifest> GetManifestAsync(CancellationToken cancellationToken)
    {
        using var client = CreateClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/remote/client/update");
        // No-cache and no-store keep an intermediary from returning an older manifest.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        using var response = await client.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        var manifest = JsonSerializer.Deserialize<CustomerUpdateManifest>(
            await response.Content.ReadAsStringAsync(cancellationToken), JsonOptions)
            ?? throw new InvalidOperationException("Der Update-Server hat keine gültige Antwort geliefert.");
        // The download URL must be absolute HTTPS with the same host as the service, compared
        // case-insensitively. Port and path are not compared.
        if (!Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out var downloadUri)
            || downloadUri.Scheme != Uri.UriSchemeHttps
            || !string.Equals(downloadUri.Host, ServiceUri.Host, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Die Update-Adresse ist nicht vertrauenswürdig.");
        }
        // Only the length of the hash is checked here, not whether it is hex.
        if (manifest.Size <= 0 || manifest.Size > MaximumUpdateBytes || manifest.Sha256.Length != 64)
        {
            throw new InvalidOperationException("Die Update-Angaben sind ungültig.");
        }
        return manifest;
    }

    public static async Task<bool> IsUpdateAvailableAsync(CustomerUpdateManifest manifest,
        CancellationToken cancellationToken)
    {
        // If either version fails to parse, no update is reported.
        if (!System.Version.TryParse(NormalizeVersion(manifest.Version), out var latestVersion)
            || !System.Version.TryParse(NormalizeVersion(CurrentVersion), out var currentVersion))
        {
            return false;
        }
        // For example, 2.5.0 against a running 2.4.1 gives true, and 2.4.0 against 2.4.1 gives
        // false, so an older build is never offered.
        if (latestVersion != currentVersion)
        {
            return latestVersion > currentVersion;
        }

        // Even the same semantic version requires an update when the published
        // executable differs from the one currently running.
        var currentExecutable = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(currentExecutable) || !File.Exists(currentExecutable))
        {
            return false;
        }
        // ComputeHashAsync returns uppercase hex. The comparison ignores case, so the manifest may
        // use either.
        var currentHash = await ComputeHashAsync(currentExecutable, cancellationToken);
        return !string.Equals(currentHash, manifest.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    public static async Task<string> DownloadAsync(CustomerUpdateManifest manifest, IProgress<int>? progress,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(UpdateDirectory);
        // Only letters, digits, '-', '.' and '_' are kept, so the version cannot add path
        // separators. For example, "2.4.1+build/7" becomes "2.4.1build7".
        var safeVersion = new string(manifest.Version.Where(character =>
            char.IsLetterOrDigit(character) || character is '-' or '.' or '_').ToArray());
        var destination = Path.Combine(UpdateDirectory, "PRILEREN-Soforthilfe-" + safeVersion + ".exe");
        // An earlier download whose hash already matches is reused without any network access.
        if (File.Exists(destination) && string.Equals(await ComputeHashAsync(destination, cancellationToken),
            manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            return destination;
        }

        // The process id plus a GUID makes the temporary name unique, so concurrent downloads do
        // not share a file. CreateNew below fails instead of overwriting.
        var temporary = destination + $".download.{Environment.ProcessId}.{Guid.NewGuid():N}";
        try
        {
            using var client = CreateClient();
            // ResponseHeadersRead lets the length header be checked before the body is read, and
            // the body is then streamed rather than buffered.
            using var response = await client.GetAsync(manifest.DownloadUrl,
                HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            // The download aborts if Content-Length is above the cap, or if it is positive and
            // differs from the manifest. A missing or zero header skips this check, and the loop's
            // byte count applies instead.
            if (response.Content.Headers.ContentLength is > MaximumUpdateBytes
                || response.Content.Headers.ContentLength is > 0
                    && response.Content.Headers.ContentLength != manifest.Size)
            {
                throw new InvalidOperationException("Die Größe des Updates stimmt nicht.");
            }

            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 128 * 1024, useAsync: true))
            {
                var buffer = new byte[128 * 1024];
                long written = 0;
                while (true)
                {
                    var read = await source.ReadAsync(buffer, cancellationToken);
                    if (read == 0)
                    {
                        break;
                    }
                    written += read;
                    // Checked per chunk, so an oversized body stops as soon as it passes the
                    // announced size.
                    if (written > MaximumUpdateBytes || written > manifest.Size)
                    {
                        throw new InvalidOperationException("Das Update ist größer als angekündigt.");
                    }
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    // For example, 50 MiB written of 200 MiB gives 25. Size is positive whenever
                    // the manifest passed GetManifestAsync.
                    progress?.Report((int)Math.Min(100, written * 100 / manifest.Size));
                }
                await target.FlushAsync(cancellationToken);
                // A body shorter than announced is caught here.
                if (written != manifest.Size)
                {
                    throw new InvalidOperationException("Das Update wurde nicht vollständig geladen.");
                }
            }

            // The hash is computed after the write stream is disposed, so it reads the complete
            // file.
            if (!string.Equals(await ComputeHashAsync(temporary, cancellationToken), manifest.Sha256,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Die SHA-256-Prüfsumme des Updates stimmt nicht.");
            }
            // Only a fully verified file reaches the final name. The overwrite replaces a stale
            // copy that failed the hash check above.
            File.Move(temporary, destination, overwrite: true);
            progress?.Report(100);
            return destination;
        }
        finally
        {
            // Removes a leftover temporary file after any failure or cancellation. After a
            // successful move the file no longer exists. Delete errors are ignored so they cannot
            // replace the original exception.
            try
            {
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
            catch
            {
            }
        }
    }

    public static void StartUpdate(string updateExecutable, bool installed)
    {
        // UseShellExecute is required for the "runas" verb to request elevation.
        var startInfo = new ProcessStartInfo(updateExecutable) { UseShellExecute = true };
        // When not installed, the executable starts with no arguments and no elevation.
        if (installed)
        {
            startInfo.Verb = "runas";
            startInfo.ArgumentList.Add("--install");
            startInfo.ArgumentList.Add("--wait-pid");
            startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
        }
        // With shell execute, Start can return null when no new process was created.
        if (Process.Start(startInfo) is null)
        {
            throw new InvalidOperationException("Das Updateprogramm konnte nicht gestartet werden.");
        }
    }

    /// <summary>
    /// Each call creates a new handler owned by the returned client, so disposing the client
    /// releases the connection.
    /// </summary>
    private static HttpClient CreateClient()
    {
        var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(10),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        };
        return new HttpClient(handler)
        {
            BaseAddress = ServiceUri,
            Timeout = TimeSpan.FromMinutes(5),
            DefaultRequestVersion = System.Net.HttpVersion.Version20,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower
        };
    }

    /// <summary>
    /// Returns 64 uppercase hex characters.
    /// </summary>
    private static async Task<string> ComputeHashAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            128 * 1024, useAsync: true);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Drops everything from the first '+' or '-' and pads a two-part version to three parts. For
    /// example, "2.4-beta" becomes "2.4" and then "2.4.0". Without the padding, System.Version
    /// treats the missing build as -1, so 2.4 would compare lower than 2.4.0.
    /// </summary>
    private static string NormalizeVersion(string value)
    {
        var separator = value.IndexOfAny(['+', '-']);
        var normal = separator < 0 ? value : value[..separator];
        return normal.Count(character => character == '.') == 1 ? normal + ".0" : normal;
    }
}

/// <summary>
/// Missing JSON properties leave the strings empty, so a manifest without Sha256 fails the length
/// check in GetManifestAsync.
/// </summary>
internal sealed class CustomerUpdateManifest
{
    public string Version { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
    public string DownloadUrl { get; init; } = string.Empty;
    public long Size { get; init; }
    public DateTimeOffset PublishedAt { get; init; }
}
