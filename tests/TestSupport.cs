using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace DormeTec.Tests;

internal static class TestSupport
{
    /// <summary>
    /// LocalApplicationData is XDG_DATA_HOME on Linux: the services' files go to a temporary folder,
    /// never into the machine's home.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataHome() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("dormetec-data-").FullName);

    public static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObvaVexRP");

    public static string NewDirectory() => Directory.CreateTempSubdirectory("dormetec-test-").FullName;

    public static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    public static string Fingerprint(X509Certificate2 certificate) =>
        Convert.ToHexString(SHA256.HashData(certificate.RawData));
}

/// <summary>
/// A small HTTP or HTTPS server on 127.0.0.1 with a free port, answering every request with the
/// given handler.
/// </summary>
internal sealed class LocalServer : IAsyncDisposable
{
    private readonly WebApplication application;

    private LocalServer(WebApplication application) => this.application = application;

    public string Url => application.Urls.First();

    public static async Task<LocalServer> StartAsync(RequestDelegate handler, X509Certificate2? certificate = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen =>
        {
            if (certificate is not null) listen.UseHttps(certificate);
        }));
        var application = builder.Build();
        application.Run(handler);
        await application.StartAsync();
        return new LocalServer(application);
    }

    public async ValueTask DisposeAsync() => await application.DisposeAsync();
}

/// <summary>
/// Records each report at once, where Progress&lt;T&gt; would post it later.
/// </summary>
internal sealed class Recorder<T>(List<T> reports) : IProgress<T>
{
    public void Report(T value)
    {
        lock (reports) reports.Add(value);
    }
}

internal static class Packages
{
    /// <summary>
    /// Writes a zip of the given entries and returns its path.
    /// </summary>
    public static string Zip(string path, params (string Name, byte[] Data)[] entries)
    {
        using (var archive = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create))
        {
            foreach (var (name, data) in entries)
            {
                using var stream = archive.CreateEntry(name).Open();
                stream.Write(data);
            }
        }

        return path;
    }

    public static string Sha256(byte[] data) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data));

    public static string Sha256(string path) => Sha256(File.ReadAllBytes(path));

    /// <summary>
    /// FiveM.app\plugins under a new folder, as the main window hands it to the mod services.
    /// </summary>
    public static string NewPluginsDirectory() =>
        Directory.CreateDirectory(Path.Combine(TestSupport.NewDirectory(), "FiveM.app", "plugins")).FullName;
}
