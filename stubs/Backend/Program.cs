// Stand-ins for the servers the launcher talks to, so that it can be tried on one machine; one
// program, bound to 127.0.0.1 only: the game server over HTTP on port 30120 (GameServer.cs), the
// update server and the VPN provisioning API over HTTPS on port 30443 (UpdateServer.cs,
// ProvisioningApi.cs) and the VPN helper's named pipe (VpnHelper.cs). The HTTPS certificate is
// self-signed, made at the first start and kept beside the program as backend.pfx, so its SHA-256,
// printed at every start, stays the same for launcher.json.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using DormeTec.Stubs;

var certificate = LoadOrCreateCertificate(Path.Combine(AppContext.BaseDirectory, "backend.pfx"));
Console.WriteLine("HTTPS certificate SHA-256: " + Convert.ToHexString(SHA256.HashData(certificate.RawData)));

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, GameServer.Port);
    kestrel.Listen(IPAddress.Loopback, UpdateServer.Port, listen => listen.UseHttps(certificate));
});
var app = builder.Build();
GameServer.Map(app);
UpdateServer.Map(app);
ProvisioningApi.Map(app);
Console.WriteLine("VPN server public key: " + ProvisioningApi.ServerPublicKey);
_ = VpnHelper.RunAsync(app.Lifetime.ApplicationStopping);
app.Run();

static X509Certificate2 LoadOrCreateCertificate(string path)
{
    if (!File.Exists(path))
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
        File.WriteAllBytes(path, created.Export(X509ContentType.Pfx));
    }

    return X509CertificateLoader.LoadPkcs12FromFile(path, null);
}
