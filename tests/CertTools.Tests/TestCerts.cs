using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CertTools.Tests;

/// <summary>Certificados de prueba creados en memoria: raíz → intermedia → hoja.</summary>
internal sealed class TestCerts
{
    public X509Certificate2 Root = null!, Inter = null!, Leaf = null!;
    public string LeafKeyPem = "";

    public string LeafPem => Leaf.ExportCertificatePem();
    public string InterPem => Inter.ExportCertificatePem();
    public string RootPem => Root.ExportCertificatePem();

    /// <summary>Arma la cadena; con aiaBase, la hoja apunta a aiaBase/inter.cer y la intermedia a aiaBase/root.cer.</summary>
    public static TestCerts Create(bool ecLeaf = false, string? aiaBase = null, string leafCn = "www.ejemplo.cl")
    {
        var t = new TestCerts();
        var now = DateTimeOffset.UtcNow;
        using var rootKey = RSA.Create(2048);
        t.Root = MakeReq("CN=Raiz Prueba", rootKey, ca: true, aia: null).CreateSelfSigned(now.AddDays(-1), now.AddYears(5));
        using var interKey = RSA.Create(2048);
        t.Inter = MakeReq("CN=Intermedia Prueba", interKey, ca: true, aia: aiaBase == null ? null : aiaBase + "root.cer")
            .Create(t.Root, now.AddDays(-1), now.AddYears(2), new byte[] { 2 });
        using AsymmetricAlgorithm leafKey = ecLeaf ? ECDsa.Create(ECCurve.NamedCurves.nistP256) : RSA.Create(2048);
        var req = MakeReq("CN=" + leafCn, leafKey, ca: false, aia: aiaBase == null ? null : aiaBase + "inter.cer");
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(leafCn);
        san.AddIpAddress(IPAddress.Parse("192.0.2.7"));
        req.CertificateExtensions.Add(san.Build());
        var pub = req.Create(t.Inter.SubjectName, X509SignatureGenerator.CreateForRSA(interKey, RSASignaturePadding.Pkcs1),
                             now.AddDays(-1), now.AddYears(1), new byte[] { 3 });
        t.Leaf = leafKey is RSA r ? pub.CopyWithPrivateKey(r) : pub.CopyWithPrivateKey((ECDsa)leafKey);
        t.LeafKeyPem = leafKey.ExportPkcs8PrivateKeyPem();
        return t;
    }

    public static CertificateRequest MakeReq(string dn, AsymmetricAlgorithm key, bool ca, string? aia)
    {
        var req = key is RSA rsa
            ? new CertificateRequest(dn, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            : new CertificateRequest(dn, (ECDsa)key, HashAlgorithmName.SHA256);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(ca, false, 0, true));
        if (aia != null)
            req.CertificateExtensions.Add(new X509AuthorityInformationAccessExtension(null, new[] { aia }));
        return req;
    }
}

/// <summary>Repositorio AIA de una CA, servido en 127.0.0.1 en un puerto libre.</summary>
internal sealed class AiaServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _files = new();
    public string BaseUrl { get; }

    public AiaServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    public void Publish(string name, X509Certificate2 cert) => _files[name] = cert.RawData;

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            if (_files.TryGetValue(ctx.Request.Url!.AbsolutePath.TrimStart('/'), out var der))
            {
                ctx.Response.ContentType = "application/pkix-cert";
                await ctx.Response.OutputStream.WriteAsync(der);
            }
            else ctx.Response.StatusCode = 404;
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
