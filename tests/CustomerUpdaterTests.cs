/*
 * Drives the update check as the main window does (manifest, version comparison, download) against
 * one loopback HTTPS service for the whole run. Its self-signed certificate is trusted through the
 * current user's root store while the tests run.
 */
namespace IxnoLix.Soforthilfe.Tests;

using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

/// <summary>
/// Sets PRILEREN_SERVICE_URL before CustomerUpdateManager is first touched, since its static
/// initializer reads it once.
/// </summary>
public sealed class UpdateService : IDisposable
{
    /// <summary>
    /// Each run draws 300,000 fresh random bytes, and PayloadHash is their lowercase hex SHA-256,
    /// so a manifest can match them only by carrying this hash.
    /// </summary>
    public static readonly byte[] Payload = RandomNumberGenerator.GetBytes(300_000);
    public static readonly string PayloadHash = Convert.ToHexStringLower(SHA256.HashData(Payload));
    /// <summary>
    /// This is the folder under common application data where downloads land;
    /// FaultyDownloadLeavesNoFile looks for leftovers in its Fernwartung\Updates subfolder.
    /// </summary>
    public static readonly string Updates = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PRILEREN Service");
    /// <summary>
    /// This is captured before any test runs, so Dispose deletes the folder only if the run created
    /// it.
    /// </summary>
    private readonly bool _updatesExisted = Directory.Exists(Updates);
    private readonly X509Certificate2 _certificate;
    private readonly WebApplication _app;
    /// <summary>
    /// Each test sets this JSON before calling GetManifestAsync, and the manifest endpoint returns
    /// whatever it holds at request time.
    /// </summary>
    public string Manifest = "{}";
    public string BaseUrl { get; }

    public UpdateService()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // The certificate is round-tripped through PFX so that it carries a private key SslStream
        // can use for a server; the ephemeral key from CreateSelfSigned is known not to work for
        // that on Windows.
        _certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            // Only the public part, RawData, goes into the current user's Root store, which is
            // enough for the client to accept the server.
            store.Add(X509CertificateLoader.LoadCertificate(_certificate.RawData));
        }

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(_certificate)));
        _app = builder.Build();
        _app.MapGet("/api/remote/client/update", () => Results.Text(Manifest, "application/json"));
        _app.MapGet("/update.exe", () => Results.Bytes(Payload));
        // Sent without Content-Length, so only the download's own byte count applies.
        _app.MapGet("/chunked.exe", (HttpContext context) => context.Response.Body.WriteAsync(Payload).AsTask());
        // The server is started synchronously because a constructor cannot await, and the server
        // must be running before its address can be read.
        _app.StartAsync().GetAwaiter().GetResult();
        // Single() holds because Listen is called once, and the trailing slash lets tests append
        // "update.exe".
        BaseUrl = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!
            .Addresses.Single() + "/";
        Environment.SetEnvironmentVariable("PRILEREN_SERVICE_URL", BaseUrl);
    }

    public void Dispose()
    {
        // The server stops first, then the certificate it used leaves the Root store; Remove
        // matches the copy added above by certificate.
        _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            store.Remove(_certificate);
        }
        if (!_updatesExisted && Directory.Exists(Updates))
        {
            Directory.Delete(Updates, true);
        }
    }
}

public sealed class CustomerUpdaterTests(UpdateService service) : IClassFixture<UpdateService>
{
    [Fact]
    public async Task NewerBuildIsDownloadedVerifiedAndKept()
    {
        // The version contains '+' and '/', while hash and size match Payload and the URL points
        // to this service.
        service.Manifest = JsonSerializer.Serialize(new
        {
            version = "2.1.0+build/7",
            sha256 = UpdateService.PayloadHash,
            downloadUrl = service.BaseUrl + "update.exe",
            size = UpdateService.Payload.Length,
            publishedAt = DateTimeOffset.UtcNow
        });
        var manifest = await CustomerUpdateManager.GetManifestAsync(default);
        Assert.True(await CustomerUpdateManager.IsUpdateAvailableAsync(manifest, default));
        var progress = new Progress();
        var path = await CustomerUpdateManager.DownloadAsync(manifest, progress, default);

        // The version loses its path separator and '+' in the file name.
        Assert.Equal("PRILEREN-Soforthilfe-2.1.0build7.exe", Path.GetFileName(path));
        Assert.Equal(UpdateService.Payload, await File.ReadAllBytesAsync(path));
        // Progress must include at least one value strictly between 0 and 100 and must end at
        // exactly 100.
        Assert.Contains(progress, percent => percent is > 0 and < 100);
        Assert.Equal(100, progress[^1]);
        // A verified earlier download is reused without asking the service again.
        Assert.Equal(path, await CustomerUpdateManager.DownloadAsync(
            Manifest(manifest.Version, manifest.Sha256, service.BaseUrl + "missing", manifest.Size), null, default));
        // This removes the kept download, so the shared Updates folder holds nothing from this
        // test.
        File.Delete(path);
    }

    [Theory]
    [InlineData("http://127.0.0.1/update.exe", 1000, 64, "vertrauenswürdig")]
    [InlineData("https://updates.example.invalid/update.exe", 1000, 64, "vertrauenswürdig")]
    // The port differs from the service's, which is not compared; the size or hash fails instead.
    [InlineData("https://127.0.0.1:1/update.exe", 0, 64, "ungültig")]
    [InlineData("https://127.0.0.1:1/update.exe", 250L * 1024 * 1024 + 1, 64, "ungültig")]
    [InlineData("https://127.0.0.1:1/update.exe", 1000, 63, "ungültig")]
    public async Task UntrustedOrInvalidManifestIsRejected(string url, long size, int hashLength, string message)
    {
        // The hash is hashLength copies of 'a', so 64 passes a length check and 63 fails it.
        service.Manifest = JsonSerializer.Serialize(new
        {
            version = "2.1.0",
            sha256 = new string('a', hashLength),
            downloadUrl = url,
            size
        });
        // The rejection is expected from fetching the manifest itself, before any download starts.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => CustomerUpdateManager.GetManifestAsync(default));
        Assert.Contains(message, error.Message);
    }

    /// <summary>
    /// With the running version 2.0.0, a higher patch is offered even as a pre-release or with
    /// build metadata, 1.9.9 is not, and the unparseable "zwei" is not.
    /// </summary>
    [Theory]
    [InlineData("2.1.0", false, true)]
    [InlineData("1.9.9", false, false)]
    [InlineData("2.0.1-beta.2", false, true)]
    [InlineData("2.0.1+build.7", false, true)]
    [InlineData("zwei", false, false)]
    // The running version 2.0.0: "2.0" counts as 2.0.0, and then the executable's hash decides.
    [InlineData("2.0-rc", false, true)]
    [InlineData("2.0.0", true, false)]
    public async Task OnlyNewerOrDifferentBuildIsOffered(string version, bool sameExecutable, bool offered)
    {
        // sameExecutable hashes the test process's own executable. Otherwise the hash is 64 zeros,
        // which differs from it.
        var hash = sameExecutable
            ? Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Environment.ProcessPath!)))
            : new string('0', 64);
        // The manifest is built directly, so the empty URL and size 1 never meet
        // GetManifestAsync's checks.
        Assert.Equal(offered, await CustomerUpdateManager.IsUpdateAvailableAsync(
            Manifest(version, hash, "", 1), default));
    }

    /// <summary>
    /// The first row serves the announced length but announces a wrong hash.
    /// </summary>
    [Theory]
    [InlineData("update.exe", 0, false)]
    // Shorter than announced, with the hash of what arrived.
    [InlineData("chunked.exe", 1, true)]
    public async Task FaultyDownloadLeavesNoFile(string file, int missing, bool rightHash)
    {
        var manifest = Manifest("2.1.0-faulty", rightHash ? UpdateService.PayloadHash : new string('a', 64),
            service.BaseUrl + file, UpdateService.Payload.Length + missing);
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => CustomerUpdateManager.DownloadAsync(manifest, null, default));
        // The wildcard also catches partial files that carry an extra suffix. Directory.GetFiles
        // throws if the folder does not exist by now.
        Assert.Empty(Directory.GetFiles(Path.Combine(UpdateService.Updates, "Fernwartung", "Updates"),
            "PRILEREN-Soforthilfe-2.1.0-faulty*"));
    }

    /// <summary>
    /// This builds a manifest without the service and without GetManifestAsync's validation.
    /// </summary>
    private static CustomerUpdateManifest Manifest(string version, string hash, string url, long size) =>
        new() { Version = version, Sha256 = hash, DownloadUrl = url, Size = size };

    /// <summary>
    /// Report adds each value synchronously, unlike the library's Progress&lt;T&gt;, which posts to
    /// a synchronization context. So every value is present once the awaited call returns.
    /// </summary>
    private sealed class Progress : List<int>, IProgress<int>
    {
        public void Report(int value) => Add(value);
    }
}
