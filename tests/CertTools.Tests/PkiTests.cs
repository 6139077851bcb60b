using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace CertTools.Tests;

public class CsrTests
{
    private static Pki.Subject Subj(string cn, string country = "cl") => new()
    {
        CommonName = cn, Organization = "Acme/Sur", Country = country, Locality = "Santiago"
    };

    [Fact]
    public void GenerateCsr_RsaWithSans_DecodesBackWithCommand()
    {
        var g = Pki.GenerateCsr(Subj("www.ejemplo.cl"), new[] { "api.ejemplo.cl, 10.1.2.3\nmail@ejemplo.cl" },
                                Pki.KeyAlgo.Rsa, 2048, "", HashAlgorithmName.SHA384);

        Assert.StartsWith("-----BEGIN CERTIFICATE REQUEST-----", g.CsrPem);
        Assert.StartsWith("-----BEGIN PRIVATE KEY-----", g.PrivateKeyPem);
        var info = Pki.DecodeCsr(g.CsrPem);
        Assert.Equal(new[] { "www.ejemplo.cl", "api.ejemplo.cl" }, info.DnsNames);
        Assert.Equal(new[] { "10.1.2.3" }, info.IpAddresses);
        Assert.Equal(new[] { "mail@ejemplo.cl" }, info.Emails);
        Assert.Equal("RSA", info.KeyAlgorithm);
        Assert.Equal(2048, info.KeySize);
        Assert.Equal("SHA384withRSA", info.SignatureAlgorithm);
        Assert.True(info.SignatureValid);
        Assert.Equal("CL", info.SubjectParts["País (C)"]);

        Assert.Contains("-sha384", g.OpenSslCommand);
        Assert.Contains("-newkey rsa:2048", g.OpenSslCommand);
        Assert.Contains("-subj \"/C=CL/L=Santiago/O=Acme\\/Sur/CN=www.ejemplo.cl/\"", g.OpenSslCommand);
        Assert.Contains("-addext \"subjectAltName=DNS:www.ejemplo.cl,DNS:api.ejemplo.cl,IP:10.1.2.3,email:mail@ejemplo.cl\"", g.OpenSslCommand);
    }

    [Fact]
    public void GenerateCsr_EcdsaCurveHonoured_CnNotFqdnLeftOut_BadInputRefused()
    {
        var g = Pki.GenerateCsr(Subj("Mi Servidor"), Array.Empty<string>(), Pki.KeyAlgo.Ecdsa, 0, "P-384", HashAlgorithmName.SHA256);
        var info = Pki.DecodeCsr(g.CsrPem);
        Assert.Equal("ECDSA", info.KeyAlgorithm);
        Assert.Equal(384, info.KeySize);
        Assert.Equal("ECDSAwithSHA256", info.SignatureAlgorithm);
        Assert.Empty(info.DnsNames);
        Assert.Contains("ec_paramgen_curve:secp384r1", g.OpenSslCommand);
        Assert.Contains("-sha256", g.OpenSslCommand);
        Assert.DoesNotContain("subjectAltName", g.OpenSslCommand);
        using var ec = ECDsa.Create();
        ec.ImportFromPem(g.PrivateKeyPem);
        Assert.Equal(384, ec.KeySize);

        Assert.Throws<ArgumentException>(() => Pki.GenerateCsr(Subj(" "), Array.Empty<string>(), Pki.KeyAlgo.Rsa, 2048, "", HashAlgorithmName.SHA256));
        Assert.Throws<ArgumentException>(() => Pki.GenerateCsr(Subj("a.cl", "CHL"), Array.Empty<string>(), Pki.KeyAlgo.Rsa, 2048, "", HashAlgorithmName.SHA256));
    }

    [Fact]
    public void DecodeCsr_CaRequestWarns_CommaInOrganization_LabelsAndBase64()
    {
        using var key = RSA.Create(2048);
        var req = TestCerts.MakeReq("CN=Mi CA, O=\"Comercial Ejemplo, S.A.\", C=CL", key, ca: true, aia: null);
        var pem = req.CreateSigningRequestPem();

        var info = Pki.DecodeCsr(pem);
        Assert.Equal("Comercial Ejemplo, S.A.", info.SubjectParts["Organización (O)"]);
        Assert.Equal("Mi CA", info.SubjectParts["Nombre común (CN)"]);
        Assert.True(info.SignatureValid);
        Assert.Contains("CSR de tipo CA", info.Warning);

        var legacy = pem.Replace("CERTIFICATE REQUEST", "NEW CERTIFICATE REQUEST");
        Assert.Equal("Mi CA", Pki.DecodeCsr(legacy).SubjectParts["Nombre común (CN)"]);
        var bare = string.Concat(pem.Split('\n').Where(l => !l.StartsWith("-----")));
        Assert.Equal("Mi CA", Pki.DecodeCsr(bare).SubjectParts["Nombre común (CN)"]);

        Assert.Throws<ArgumentException>(() => Pki.DecodeCsr("  "));
        Assert.ThrowsAny<CryptographicException>(() => Pki.DecodeCsr("AAAA"));
    }

    [Fact]
    public void DecodeCsr_TwoExtensionRequestAttributes_MergedWithWarning()
    {
        using var key = RSA.Create(2048);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("dup.ejemplo.cl");
        san.AddEmailAddress("x@ejemplo.cl");
        X509Extension[] exts = { san.Build(), new X509BasicConstraintsExtension(true, false, 0, true) };

        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())
        {
            w.WriteInteger(0);
            w.WriteEncodedValue(new X500DistinguishedName("CN=dup.ejemplo.cl").RawData);
            w.WriteEncodedValue(key.ExportSubjectPublicKeyInfo());
            using (w.PushSetOf(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
                foreach (var ext in exts)
                    using (w.PushSequence())
                    {
                        w.WriteObjectIdentifier("1.2.840.113549.1.9.14");
                        using (w.PushSetOf())
                        using (w.PushSequence())
                        using (w.PushSequence())
                        {
                            w.WriteObjectIdentifier(ext.Oid!.Value!);
                            w.WriteOctetString(ext.RawData);
                        }
                    }
        }
        byte[] cri = w.Encode();
        var csr = new AsnWriter(AsnEncodingRules.DER);
        using (csr.PushSequence())
        {
            csr.WriteEncodedValue(cri);
            using (csr.PushSequence()) { csr.WriteObjectIdentifier("1.2.840.113549.1.1.11"); csr.WriteNull(); }
            csr.WriteBitString(key.SignData(cri, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        var info = Pki.DecodeCsr(PemEncoding.WriteString("CERTIFICATE REQUEST", csr.Encode()));
        Assert.Equal(new[] { "dup.ejemplo.cl" }, info.DnsNames);
        Assert.Equal(new[] { "x@ejemplo.cl" }, info.Emails);
        Assert.False(info.SignatureValid);
        Assert.Contains("más de un atributo", info.Warning);
        Assert.Contains("CSR de tipo CA", info.Warning);
    }
}

public class CertificateTests
{
    [Fact]
    public void DecodeCertificate_ReadsSubjectIssuerKeySansAndFlags()
    {
        var t = TestCerts.Create(ecLeaf: true);
        var info = Pki.DecodeCertificate(t.LeafPem);
        Assert.Equal("CN=www.ejemplo.cl", info.Subject);
        Assert.Equal("CN=Intermedia Prueba", info.Issuer);
        Assert.Equal("ECDSA", info.KeyAlgorithm);
        Assert.Equal(256, info.KeySize);
        Assert.Equal(new[] { "www.ejemplo.cl" }, info.DnsNames);
        Assert.Equal(new[] { "192.0.2.7" }, info.IpAddresses);
        Assert.False(info.SelfSigned);
        Assert.False(info.Expired);

        Assert.True(Pki.DecodeCertificate(t.RootPem).SelfSigned);
        using var key = RSA.Create(2048);
        var old = TestCerts.MakeReq("CN=viejo.cl", key, false, null)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddYears(-2), DateTimeOffset.UtcNow.AddYears(-1));
        var oldInfo = Pki.DecodeCertificate(old.ExportCertificatePem());
        Assert.True(oldInfo.Expired);
        Assert.Equal("RSA", oldInfo.KeyAlgorithm);
        Assert.Equal(2048, oldInfo.KeySize);
    }

    [Fact]
    public void ExportCertDer_OnlyTheLeaf()
    {
        var t = TestCerts.Create();
        Assert.Equal(t.Leaf.RawData, Pki.ExportCertDer(t.LeafPem + "\n" + t.InterPem));
    }

    [Fact]
    public void ExportPkcs7_LeafFirst_RootByIncludeRoot()
    {
        var t = TestCerts.Create();
        string[] Subjects(byte[] p7)
        {
            var cms = new SignedCms();
            cms.Decode(p7);
            return cms.Certificates.Select(c => c.Subject).ToArray();
        }
        var chain = t.RootPem + "\n" + t.InterPem;
        Assert.Equal(new[] { "CN=www.ejemplo.cl", "CN=Intermedia Prueba", "CN=Raiz Prueba" },
                     Subjects(Pki.ExportPkcs7(t.LeafPem, chain, false)));
        Assert.Equal(new[] { "CN=www.ejemplo.cl", "CN=Intermedia Prueba" },
                     Subjects(Pki.ExportPkcs7(t.LeafPem, chain, false, includeRoot: false)));
    }
}

public class StoreTests
{
    [Fact]
    public void BuildPfx_ThenReadPfx_LeafKeyAndChainRootLast()
    {
        var t = TestCerts.Create();
        // The intermediate comes appended to the leaf field, the root in the chain field.
        byte[] pfx = Pki.BuildPfx(t.LeafPem + "\n" + t.InterPem, t.LeafKeyPem, null, t.RootPem, "clave");

        var r = Pki.ReadPfx(pfx, "clave");
        Assert.True(r.HasPrivateKey);
        Assert.Equal("RSA", r.KeyAlgorithm);
        Assert.Equal("www.ejemplo.cl", r.LeafCommonName);
        Assert.Equal(t.Leaf.RawData, X509Certificate2.CreateFromPem(r.LeafPem).RawData);
        using var key = RSA.Create();
        key.ImportFromPem(r.PrivateKeyPem);
        Assert.Equal(t.Leaf.GetRSAPublicKey()!.ExportSubjectPublicKeyInfo(), key.ExportSubjectPublicKeyInfo());
        Assert.Equal(new[] { ("Intermedia Prueba", false), ("Raiz Prueba", true) }, r.Chain.Select(c => (c.CommonName, c.IsRoot)));

        Assert.ThrowsAny<CryptographicException>(() => Pki.ReadPfx(pfx, "otra"));
        Assert.Throws<ArgumentException>(() => Pki.ReadPfx(Array.Empty<byte>(), "clave"));
    }

    [Fact]
    public void BuildPfx_EncryptedKeys_ModernEncryption()
    {
        var t = TestCerts.Create(ecLeaf: true);
        using var ec = t.Leaf.GetECDsaPrivateKey()!;
        var pbe = new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1000);
        string encPem = PemEncoding.WriteString("ENCRYPTED PRIVATE KEY", ec.ExportEncryptedPkcs8PrivateKey("llave", pbe));

        byte[] pfx = Pki.BuildPfx(t.LeafPem, encPem, "llave", t.InterPem, "clave", modernEncryption: true);
        var r = Pki.ReadPfx(pfx, "clave");
        Assert.Equal("ECDSA", r.KeyAlgorithm);
        Assert.Single(r.Chain);
        // AES-256-CBC (2.16.840.1.101.3.4.1.42) protects a modern PFX, 3DES (1.2.840.113549.1.12.1.3) the default one.
        const string Aes256 = "060960864801650304012A", TripleDes = "060A2A864886F70D010C0103";
        Assert.Contains(Aes256, Convert.ToHexString(pfx));
        Assert.DoesNotContain(TripleDes, Convert.ToHexString(pfx));

        var rsaCerts = TestCerts.Create();
        var bcKey = Org.BouncyCastle.Security.DotNetUtilities.GetRsaKeyPair(rsaCerts.Leaf.GetRSAPrivateKey()!.ExportParameters(true));
        var sw = new StringWriter();
        var pw = new Org.BouncyCastle.OpenSsl.PemWriter(sw);
        pw.WriteObject(new Org.BouncyCastle.OpenSsl.MiscPemGenerator(bcKey.Private, "AES-256-CBC", "llave".ToCharArray(), new Org.BouncyCastle.Security.SecureRandom()));
        pw.Writer.Flush();
        Assert.Contains("Proc-Type: 4,ENCRYPTED", sw.ToString());
        byte[] legacyPfx = Pki.BuildPfx(rsaCerts.LeafPem, sw.ToString(), "llave", "", "clave");
        Assert.True(Pki.ReadPfx(legacyPfx, "clave").HasPrivateKey);
        Assert.Contains(TripleDes, Convert.ToHexString(legacyPfx));
    }

    [Fact]
    public void BuildPfx_MessagesForWrongInput()
    {
        var t = TestCerts.Create();
        var other = TestCerts.Create();
        var ecCerts = TestCerts.Create(ecLeaf: true);
        using var rsa = t.Leaf.GetRSAPrivateKey()!;
        var pbe = new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1000);
        string encPem = PemEncoding.WriteString("ENCRYPTED PRIVATE KEY", rsa.ExportEncryptedPkcs8PrivateKey("llave", pbe));
        string csr = Pki.GenerateCsr(new Pki.Subject { CommonName = "a.cl" }, Array.Empty<string>(), Pki.KeyAlgo.Rsa, 2048, "", HashAlgorithmName.SHA256).CsrPem;

        string Msg(string cert, string key, string? pw = null) =>
            Assert.Throws<ArgumentException>(() => Pki.BuildPfx(cert, key, pw, "", "clave")).Message;
        Assert.Contains("intercambiados", Msg(t.LeafKeyPem, t.LeafPem));
        Assert.Contains("hay un CSR", Msg(csr, t.LeafKeyPem));
        Assert.Contains("hay un CSR", Msg(t.LeafPem, csr));
        Assert.Contains("hay un certificado", Msg(t.LeafPem, t.InterPem));
        Assert.Contains("llave de otro certificado", Msg(t.LeafPem, other.LeafKeyPem));
        Assert.Contains("la llave es ECDSA y el certificado es RSA", Msg(t.LeafPem, ecCerts.LeafKeyPem));
        Assert.Contains("CIFRADA", Msg(t.LeafPem, encPem));
        Assert.Contains("contraseña de la llave privada es incorrecta", Msg(t.LeafPem, encPem, "mala"));
    }

    [Fact]
    public void BuildJks_ThenReadJks_KeyEntryWithChain()
    {
        var t = TestCerts.Create();
        byte[] jks = Pki.BuildJks(t.LeafPem, t.LeafKeyPem, null, t.InterPem + "\n" + t.RootPem, "clave");
        Assert.True(Pki.LooksLikeJks(jks));
        var store = new Org.BouncyCastle.Security.JksStore();
        store.Load(new MemoryStream(jks), "clave".ToCharArray());
        Assert.True(store.IsKeyEntry("www.ejemplo.cl"));

        var r = Pki.ReadJks(jks, "clave");
        Assert.True(r.HasPrivateKey);
        Assert.Equal("RSA", r.KeyAlgorithm);
        Assert.Equal("www.ejemplo.cl", r.LeafCommonName);
        Assert.Equal(new[] { "Intermedia Prueba", "Raiz Prueba" }, r.Chain.Select(c => c.CommonName));
        using var key = RSA.Create();
        key.ImportFromPem(r.PrivateKeyPem);
        Assert.Equal(t.Leaf.GetRSAPublicKey()!.ExportSubjectPublicKeyInfo(), key.ExportSubjectPublicKeyInfo());

        // The same store in version 1, whose certificates carry no type string: MAC over the password
        // (UTF-16BE), "Mighty Aphrodite" and the body.
        var v1 = new List<byte>(jks[..^20]);
        byte[] type = { 0, 5, (byte)'X', (byte)'.', (byte)'5', (byte)'0', (byte)'9' };
        for (int i = 12; i <= v1.Count - type.Length; i++)
            if (v1.Skip(i).Take(type.Length).SequenceEqual(type)) v1.RemoveRange(i, type.Length);
        v1[7] = 1;
        v1.AddRange(SHA1.HashData([.. Encoding.BigEndianUnicode.GetBytes("clave"), .. "Mighty Aphrodite"u8, .. v1]));
        var r1 = Pki.ReadJks(v1.ToArray(), "clave");
        Assert.Equal(r.PrivateKeyPem, r1.PrivateKeyPem);
        Assert.Equal(new[] { "Intermedia Prueba", "Raiz Prueba" }, r1.Chain.Select(c => c.CommonName));
    }

    [Fact]
    public void ReadJks_EcdsaAlias_WrongPasswordAndNonJksRefused()
    {
        var t = TestCerts.Create(ecLeaf: true);
        byte[] jks = Pki.BuildJks(t.LeafPem, t.LeafKeyPem, null, "", "clave", alias: "mi-alias");
        var store = new Org.BouncyCastle.Security.JksStore();
        store.Load(new MemoryStream(jks), "clave".ToCharArray());
        Assert.True(store.IsKeyEntry("mi-alias"));
        var r = Pki.ReadJks(jks, "clave");
        Assert.Equal("ECDSA", r.KeyAlgorithm);
        Assert.Empty(r.Chain);

        Assert.ThrowsAny<CryptographicException>(() => Pki.ReadJks(jks, "otra"));
        byte[] pfx = Pki.BuildPfx(t.LeafPem, t.LeafKeyPem, null, "", "clave");
        Assert.False(Pki.LooksLikeJks(pfx));
        Assert.ThrowsAny<CryptographicException>(() => Pki.ReadJks(pfx, "clave"));
    }
}

public class ChainTests
{
    [Fact]
    public void GetChainCerts_SuppliedChainDeduplicatedRootLast()
    {
        var t = TestCerts.Create();
        var chain = Pki.GetChainCerts(t.LeafPem + "\n" + t.InterPem, t.RootPem + "\n" + t.InterPem + "\n" + t.LeafPem, false);
        Assert.Equal(new[] { ("Intermedia Prueba", false), ("Raiz Prueba", true) }, chain.Select(c => (c.CommonName, c.IsRoot)));
        Assert.Empty(Pki.GetChainCerts("", null, false));
    }

    [Fact]
    public void AutoComplete_DownloadsIssuersByAia()
    {
        using var aia = new AiaServer();
        var t = TestCerts.Create(aiaBase: aia.BaseUrl);
        aia.Publish("root.cer", t.Root);
        // With inter.cer not served yet, BuildPfx goes on from the supplied intermediate.
        var fromSupplied = Pki.ReadPfx(Pki.BuildPfx(t.LeafPem, t.LeafKeyPem, null, t.InterPem, "clave", autoCompleteChain: true), "clave");
        Assert.Equal(new[] { "Intermedia Prueba", "Raiz Prueba" }, fromSupplied.Chain.Select(c => c.CommonName));
        aia.Publish("inter.cer", t.Inter);

        var chain = Pki.GetChainCerts(t.LeafPem, null, true);
        Assert.Equal(new[] { ("Intermedia Prueba", false), ("Raiz Prueba", true) }, chain.Select(c => (c.CommonName, c.IsRoot)));

        Assert.Equal(new[] { t.Inter.RawData }, Certs(Pki.BuildChainAuto(t.LeafPem, includeRoot: false)));
        Assert.Equal(new[] { t.Inter.RawData, t.Root.RawData }, Certs(Pki.BuildChainAuto(t.LeafPem, includeRoot: true)));

        var pfx = Pki.ReadPfx(Pki.BuildPfx(t.LeafPem, t.LeafKeyPem, null, "", "clave", autoCompleteChain: true), "clave");
        Assert.Equal(new[] { "Intermedia Prueba", "Raiz Prueba" }, pfx.Chain.Select(c => c.CommonName));

        var cms = new SignedCms();
        cms.Decode(Pki.ExportPkcs7(t.LeafPem, null, true, includeRoot: false));
        Assert.Equal(new[] { "CN=www.ejemplo.cl", "CN=Intermedia Prueba" }, cms.Certificates.Select(c => c.Subject));

        var jks = Pki.ReadJks(Pki.BuildJks(t.LeafPem, t.LeafKeyPem, null, "", "clave", autoCompleteChain: true), "clave");
        Assert.Equal(new[] { "Intermedia Prueba", "Raiz Prueba" }, jks.Chain.Select(c => c.CommonName));
    }

    private static IEnumerable<byte[]> Certs(string pem)
    {
        var col = new X509Certificate2Collection();
        col.ImportFromPem(pem);
        return col.Select(c => c.RawData);
    }
}
