/*
 * Generates certificate signing requests with an in-process RSA or ECDSA key and an equivalent
 * OpenSSL command line. It also decodes CSRs and certificates into display records, packages a
 * certificate, its key and its chain as PKCS#12, PKCS#7, DER or JKS, and reads PFX and JKS files
 * back into PEM. Pasted certificate text goes through SplitPemCerts, where the first block is the
 * leaf and any further blocks are chain. LoadLeafWithKey checks the formats and key type before
 * pairing the leaf with its private key. GetChainCerts merges the appended blocks, a separate
 * chain field and, optionally, issuers found by X509Chain; it removes duplicates by thumbprint and
 * puts self-signed certificates last, and ExportPkcs7 and BuildJks reuse it. JKS files are read by
 * a hand-written binary parser and written through BouncyCastle, and returned PEM text passes
 * through NormalizePem for CRLF line ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

namespace CertTools
{
    /// <summary>
    /// Holds no mutable static state. Its only statics are the JKS protector OID and the read-only
    /// byte array hashed into the JKS integrity check.
    /// </summary>
    public static class Pki
    {
        // OIDs Sun/JKS (entradas de tipo PrivateKey en un archivo .jks):
        private const string JksKeyProtectorOid = "1.3.6.1.4.1.42.2.17.1.1";

        // ============================================================ CSR
        public sealed class Subject
        {
            /// <summary>
            /// Every field defaults to an empty string. GenerateCsr requires a non-blank
            /// CommonName, and a non-blank Country must be two characters after trimming. Blank
            /// fields are left out of both the DN and the OpenSSL -subj string.
            /// </summary>
            public string CommonName = "", Organization = "", OrganizationalUnit = "", Locality = "",
                State = "", Country = "", Email = "";
        }

        /// <summary>
        /// Rsa uses the rsaBits argument of GenerateCsr and Ecdsa uses its ecdsaCurve name. Each
        /// method ignores the argument that does not belong to the chosen algorithm.
        /// </summary>
        public enum KeyAlgo { Rsa, Ecdsa }

        /// <summary>
        /// Output of GenerateCsr. Both PEM strings are CRLF-normalized, and the key PEM is
        /// unencrypted PKCS#8.
        /// </summary>
        public sealed class GenResult
        {
            /// <summary>
            /// PrivateKeyPem is the only copy of the generated key that survives, because the key
            /// object is disposed when GenerateCsr returns.
            /// </summary>
            public string CsrPem = "", PrivateKeyPem = "";
            /// <summary>
            /// Built only for display and copying. It plays no part in creating the CSR or the key
            /// returned with it.
            /// </summary>
            public string OpenSslCommand = "";
        }

        /// <summary>
        /// Validates the subject, builds the DN and SAN list, creates a fresh key, exports it, then
        /// adds the SAN extension and signs the request with that key. s and sans must not be null.
        /// A curve name other than "P-256", "P-384" or "P-521" silently falls back to P-256. An RSA
        /// size the platform rejects throws from RSA.Create. The key lives only inside this call,
        /// so the request must be signed before the method returns.
        /// </summary>
        public static GenResult GenerateCsr(Subject s, IEnumerable<string> sans,
                                            KeyAlgo algo, int rsaBits, string ecdsaCurve, HashAlgorithmName hash)
        {
            // The CN is the one required field. BuildDn always adds it, and NormalizeSans may also
            // copy it into the SAN list.
            if (string.IsNullOrWhiteSpace(s.CommonName))
                throw new ArgumentException("El Nombre Común (CN) es obligatorio.");
            // Only the trimmed length is checked, so "CL" passes and "Chile" is rejected. BuildDn
            // then upper-cases the value.
            if (!string.IsNullOrWhiteSpace(s.Country) && s.Country.Trim().Length != 2)
                throw new ArgumentException("El País debe ser el código ISO de 2 letras (ej.: CL).");

            // The DN is built before the key because CertificateRequest needs it at construction.
            X500DistinguishedName dn = BuildDn(s);

            // SANs: sólo se incluye el Nombre Común si es un FQDN (nunca una IP).
            var allSans = NormalizeSans(sans, s.CommonName);

            using AsymmetricAlgorithm key = algo == KeyAlgo.Rsa ? RSA.Create(rsaBits)
                                                                : ECDsa.Create(ecdsaCurve switch
                                                                {
                                                                    "P-256" => ECCurve.NamedCurves.nistP256,
                                                                    "P-384" => ECCurve.NamedCurves.nistP384,
                                                                    "P-521" => ECCurve.NamedCurves.nistP521,
                                                                    _ => ECCurve.NamedCurves.nistP256
                                                                });

            // RSA requests are signed with PKCS#1 v1.5 padding. The cast in the ECDSA branch holds
            // because the key is created either by RSA.Create or by ECDsa.Create.
            CertificateRequest req = key is RSA rsa
                ? new CertificateRequest(dn, rsa, hash, RSASignaturePadding.Pkcs1)
                : new CertificateRequest(dn, (ECDsa)key, hash);
            // Exported as unencrypted PKCS#8, which gives a "BEGIN PRIVATE KEY" block.
            string keyPem = key.ExportPkcs8PrivateKeyPem();

            // An empty list adds no SAN extension at all. For example, a CN of "localhost" with no
            // SAN input has no dot, so NormalizeSans returns nothing.
            if (allSans.Count > 0)
            {
                // One builder collects every entry, so the request carries a single SAN extension.
                var sanBuilder = new SubjectAlternativeNameBuilder();
                foreach (var san in allSans)
                {
                    // The kind was decided in NormalizeSans. IPAddress.Parse therefore gets only
                    // values that already passed IPAddress.TryParse.
                    switch (san.Kind)
                    {
                        case SanKind.Dns:   sanBuilder.AddDnsName(san.Value); break;
                        case SanKind.Ip:    sanBuilder.AddIpAddress(System.Net.IPAddress.Parse(san.Value)); break;
                        case SanKind.Email: sanBuilder.AddEmailAddress(san.Value); break;
                    }
                }
                // Marked non-critical. The subject always carries a CN here, so the SAN is never
                // the request's only name.
                req.CertificateExtensions.Add(sanBuilder.Build(critical: false));
            }

            // Signing happens here with the still-open key. That is why this call comes before the
            // method returns and the key is disposed.
            string csrPem = req.CreateSigningRequestPem();
            // The OpenSSL command receives the same normalized SAN list, so it lists the same
            // names in the same order as the CSR.
            return new GenResult
            {
                CsrPem = NormalizePem(csrPem), PrivateKeyPem = NormalizePem(keyPem),
                OpenSslCommand = BuildOpenSslCommand(s, allSans, algo, rsaBits, ecdsaCurve, hash)
            };
        }

        /// <summary>
        /// Adds the RDNs from country down to common name and encodes them in the order they are
        /// added. Each blank optional field is skipped, and every value is trimmed.
        /// </summary>
        private static X500DistinguishedName BuildDn(Subject s)
        {
            var b = new X500DistinguishedNameBuilder();
            // Upper-cased, so "cl" is encoded as "CL".
            if (!string.IsNullOrWhiteSpace(s.Country))          b.AddCountryOrRegion(s.Country.Trim().ToUpperInvariant());
            if (!string.IsNullOrWhiteSpace(s.State))            b.AddStateOrProvinceName(s.State.Trim());
            if (!string.IsNullOrWhiteSpace(s.Locality))         b.AddLocalityName(s.Locality.Trim());
            if (!string.IsNullOrWhiteSpace(s.Organization))     b.AddOrganizationName(s.Organization.Trim());
            if (!string.IsNullOrWhiteSpace(s.OrganizationalUnit)) b.AddOrganizationalUnitName(s.OrganizationalUnit.Trim());
            // This puts the address in the subject as an emailAddress attribute. It is separate
            // from any e-mail SAN.
            if (!string.IsNullOrWhiteSpace(s.Email))             b.AddEmailAddress(s.Email.Trim());
            // Adding the CN without a blank check is safe only because GenerateCsr has already
            // rejected a blank CommonName.
            b.AddCommonName(s.CommonName.Trim());  // OBLIGATORIO y SIEMPRE el último
            return b.Build();
        }

        /// <summary>
        /// Pairs the kind with the trimmed value in its original casing.
        /// </summary>
        private readonly record struct SanEntry(SanKind Kind, string Value);
        /// <summary>
        /// Decides which SubjectAlternativeNameBuilder call GenerateCsr makes and which prefix
        /// BuildOpenSslCommand writes.
        /// </summary>
        private enum SanKind { Dns, Ip, Email }

        /// <summary>Construye la lista de SANs normalizada. Regla vinculante: sólo va como DNS si es un FQDN —una IP nunca se declara como DNS—.</summary>
        private static List<SanEntry> NormalizeSans(IEnumerable<string> sans, string commonName)
        {
            // Keeps the order in which entries are first seen: the CN first, then the input in the
            // order it was given.
            var list = new List<SanEntry>();
            // Deduplicates on the string built below, so "Example.org" and "example.org" count as
            // one entry. The first spelling is kept.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Classifies and records one token. Tokens that are blank after trimming are dropped.
            void Add(string raw)
            {
                string v = raw.Trim();
                if (v.Length == 0) return;
                SanKind kind = System.Net.IPAddress.TryParse(v, out _) ? SanKind.Ip
                             : v.Contains('@') ? SanKind.Email
                             : SanKind.Dns;
                // The kind is part of the key, so the same text under two kinds would be kept
                // twice. The value is lower-cased for case-insensitive matching.
                string key = kind + ":" + v.ToLowerInvariant();
                if (seen.Add(key)) list.Add(new SanEntry(kind, v));
            }

            string cn = commonName.Trim();
            if (cn.Length > 0 && !cn.Contains(' ') && cn.Contains('.') && !System.Net.IPAddress.TryParse(cn, out _))
                Add(cn);

            // Each input string may hold several names separated by newlines, commas, semicolons
            // or spaces. For example, "a.example.org, b.example.org\nc.example.org" yields three
            // entries. A SAN that repeats the CN is dropped as a duplicate.
            foreach (var raw in sans)
                foreach (var part in raw.Split(new[] { '\n', '\r', ',', ';', ' ' },
                                               StringSplitOptions.RemoveEmptyEntries))
                    Add(part);

            // The order of this list is the order used in both the CSR and the OpenSSL command.
            return list;
        }

        /// <summary>Ejemplo de comando OpenSSL equivalente (para mostrar y copiar al portapapeles); la generación se hace en proceso.</summary>
        private static string BuildOpenSslCommand(Subject s, List<SanEntry> sans, KeyAlgo algo,
                                                  int rsaBits, string ecdsaCurve, HashAlgorithmName hash)
        {
            // The -subj value starts with "/" and each present field appends "key=value/", with a
            // "/" inside a value escaped as "\/". Country "cl" and CN "a.example.org" give
            // "/C=CL/CN=a.example.org/".
            var subj = new StringBuilder("/");
            void P(string k, string v) { if (!string.IsNullOrWhiteSpace(v)) subj.Append($"{k}={v.Trim().Replace("/", "\\/")}/"); }
            // Country is upper-cased here, and the local function P trims it and skips it when
            // blank.
            P("C", s.Country?.ToUpperInvariant() ?? ""); P("ST", s.State); P("L", s.Locality);
            P("O", s.Organization); P("OU", s.OrganizationalUnit); P("CN", s.CommonName);
            P("emailAddress", s.Email);

            // RSA gives "rsa:2048" for 2048 bits. For EC, P-256 maps to prime256v1 and P-384 to
            // secp384r1, and any other curve name to secp521r1.
            string keygen = algo == KeyAlgo.Rsa ? $"rsa:{rsaBits}"
                            : "ec -pkeyopt ec_paramgen_curve:" + (ecdsaCurve == "P-256" ? "prime256v1"
                                  : ecdsaCurve == "P-384" ? "secp384r1" : "secp521r1");
            // SHA512 and SHA384 map to their own flags, and every other hash name gives -sha256.
            string hashFlag = hash == HashAlgorithmName.SHA512 ? "-sha512"
                            : hash == HashAlgorithmName.SHA384 ? "-sha384" : "-sha256";

            string san = "";
            if (sans.Count > 0)
            {
                // Uses OpenSSL's subjectAltName prefixes: DNS:, IP: and email:.
                IEnumerable<string> parts = sans.Select(x => x.Kind switch
                {
                    SanKind.Dns => "DNS:" + x.Value,
                    SanKind.Ip => "IP:" + x.Value,
                    _ => "email:" + x.Value
                });
                // Left empty when there are no SANs, so the command then has no -addext option.
                san = " -addext \"subjectAltName=" + string.Join(",", parts) + "\"";
            }
            // -newkey makes OpenSSL generate the key, and -nodes leaves it unencrypted, matching
            // the unencrypted PKCS#8 returned in PrivateKeyPem.
            string keyargs = "-newkey " + keygen;
            // A full example: openssl req -new -nodes -sha256 -newkey rsa:2048 -keyout privada.key
            // -out solicitud.csr -subj "/CN=a.example.org/" -addext
            // "subjectAltName=DNS:a.example.org".
            return $"openssl req -new -nodes {hashFlag} {keyargs} " +
                   $"-keyout privada.key -out solicitud.csr " +
                   $"-subj \"{subj}\"{san}";
        }

        // --- validaciones / decodificación ---
        public sealed class CsrInfo
        {
            /// <summary>
            /// The DN exactly as .NET formats it.
            /// </summary>
            public string SubjectFull = "";
            /// <summary>
            /// Filled by ParseDn. The keys are Spanish display labels, and a repeated attribute
            /// keeps only its last value.
            /// </summary>
            public Dictionary<string, string> SubjectParts = new();
            /// <summary>
            /// SignatureAlgorithm is a readable name from OidName, or the dotted OID when the name
            /// is unknown.
            /// </summary>
            public string KeyAlgorithm = "", SignatureAlgorithm = "";
            /// <summary>
            /// Stays 0 when the public key is neither RSA nor ECDSA.
            /// </summary>
            public int KeySize;
            /// <summary>
            /// Emails comes from the SAN extension only. A subject emailAddress appears in
            /// SubjectParts instead.
            /// </summary>
            public List<string> DnsNames = new(), IpAddresses = new(), Emails = new();
            /// <summary>
            /// Empty for key types other than RSA and ECDSA.
            /// </summary>
            public string PublicKeyPem = "";
            /// <summary>
            /// False whenever the first, signature-checking load failed, even if a later load
            /// succeeded.
            /// </summary>
            public bool SignatureValid;
            /// <summary>
            /// Several warnings are joined with a newline and an indented arrow. The value stays
            /// null when there are none.
            /// </summary>
            public string? Warning;   // advertencias no fatales (CSR inusual pero decodificado)
        }

        /// <summary>
        /// Loads the CSR in up to three attempts. The first checks the signature. The second skips
        /// the signature check. The third re-encodes the DER with repeated extensionRequest
        /// attributes merged. If all three fail, the exception from the first attempt is rethrown.
        /// The method then reads the key, the signature algorithm and the SAN, BasicConstraints and
        /// KeyUsage extensions, and adds warnings.
        /// </summary>
        public static CsrInfo DecodeCsr(string pem)
        {
            if (string.IsNullOrWhiteSpace(pem)) throw new ArgumentException("Pega el contenido del CSR (PEM).");
            // Accepts both PEM text and bare base64, and rewrites the old "NEW CERTIFICATE
            // REQUEST" label.
            pem = EnsureCsrPem(pem);
            // mergedDuplicate is set only by the third attempt, through NormalizeCsrDer's out
            // parameter.
            bool sigValid = true, mergedDuplicate = false;
            CertificateRequest req;
            try
            {
                // The SHA256 argument is only the hash .NET would use when signing a certificate
                // from this request; the CSR's own algorithm is read later by
                // ReadSignatureAlgorithm. UnsafeLoadCertificateExtensions puts the requested
                // extensions into CertificateExtensions, which the loop below reads.
                req = CertificateRequest.LoadSigningRequestPem(pem, HashAlgorithmName.SHA256,
                          CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
            }
            catch (CryptographicException crypExcep)
            {
                // Set before any retry, so every later path reports the signature as not verified.
                sigValid = false;
                // Si la firma no valida, se reintenta sin verificarla; si aun así no carga, se intenta
                // unificando los atributos extensionRequest repetidos. Si nada funciona, se informa el error original.
                try
                {
                    // Second attempt: the same text, with signature validation skipped.
                    req = CertificateRequest.LoadSigningRequestPem(pem, HashAlgorithmName.SHA256,
                              CertificateRequestLoadOptions.SkipSignatureValidation
                              | CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
                }
                catch (CryptographicException)
                {
                    try
                    {
                        // Third attempt: the re-encoded DER no longer matches the original
                        // signature, so validation has to be skipped here as well.
                        req = CertificateRequest.LoadSigningRequest(NormalizeCsrDer(PemToDer(pem), out mergedDuplicate),
                                  HashAlgorithmName.SHA256,
                                  CertificateRequestLoadOptions.SkipSignatureValidation
                                  | CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
                    }
                    catch { throw crypExcep; }
                }
            }
            // SubjectParts is derived from the same Name string that is stored in SubjectFull.
            var info = new CsrInfo
            {
                SubjectFull = req.SubjectName.Name,
                SubjectParts = ParseDn(req.SubjectName.Name),
                SignatureValid = sigValid
            };

            PublicKey pub = req.PublicKey;
            // RSA is tried first, and the ECDSA accessor is called only when the key is not RSA.
            // Both objects are disposed after their values are copied.
            using (RSA? rsa = pub.GetRSAPublicKey())
            using (ECDsa? ec = rsa is null ? pub.GetECDsaPublicKey() : null)
            {
                // For other key types the OID's friendly name or its dotted value is shown, with
                // no size and no PEM.
                if (rsa is not null)      { info.KeyAlgorithm = "RSA";   info.KeySize = rsa.KeySize; info.PublicKeyPem = rsa.ExportSubjectPublicKeyInfoPem(); }
                else if (ec is not null)  { info.KeyAlgorithm = "ECDSA"; info.KeySize = ec.KeySize;  info.PublicKeyPem = ec.ExportSubjectPublicKeyInfoPem(); }
                else                      { info.KeyAlgorithm = pub.Oid?.FriendlyName ?? pub.Oid?.Value ?? "desconocido"; }
            }
            // Read from the original text rather than from the re-encoded request. A parse failure
            // yields "(no determinado)" and does not fail the decode.
            info.SignatureAlgorithm = ReadSignatureAlgorithm(pem);
            // Normalized only when a key PEM was exported, so the field stays empty for
            // unsupported key types.
            if (!string.IsNullOrEmpty(info.PublicKeyPem)) info.PublicKeyPem = NormalizePem(info.PublicKeyPem);

            // Set by either a BasicConstraints extension with CA true or a KeyUsage extension that
            // includes keyCertSign.
            bool hasCaConstraints = false;
            // A malformed extension is skipped by the empty catch blocks. A SAN that fails partway
            // keeps whatever names were already added.
            foreach (X509Extension ex in req.CertificateExtensions)
            {
                switch (ex.Oid?.Value)
                {
                    // DNS names and IP addresses come from the .NET SAN extension class, which has
                    // no accessor for e-mail names; those are read separately below.
                    case "2.5.29.17": // Subject Alternative Name
                        try
                        {
                            // Re-wrapping the raw bytes gives the typed SAN accessors.
                            var san = new X509SubjectAlternativeNameExtension(ex.RawData, ex.Critical);
                            info.DnsNames.AddRange(san.EnumerateDnsNames());
                            info.IpAddresses.AddRange(san.EnumerateIPAddresses().Select(ip => ip.ToString()));
                            // E-mail SANs are the rfc822Name entries ([1] IA5String) of the same
                            // GeneralNames sequence.
                            var names = new AsnReader(ex.RawData, AsnEncodingRules.DER).ReadSequence();
                            // In the GeneralNames sequence an rfc822Name carries the
                            // context-specific tag 1.
                            var rfc822 = new Asn1Tag(TagClass.ContextSpecific, 1);
                            // Every other kind of name is read as an opaque value so that the
                            // reader stays positioned on the next name.
                            while (names.HasData)
                                if (names.PeekTag().HasSameClassAndValue(rfc822)) info.Emails.Add(names.ReadCharacterString(UniversalTagNumber.IA5String, rfc822));
                                else names.ReadEncodedValue();
                        }
                        catch { }
                        break;
                    // Only the CA flag matters. A path-length constraint is ignored.
                    case "2.5.29.19": // Basic Constraints — CA:TRUE es atípico en un CSR de servidor web
                        try
                        {
                            // Built from AsnEncodedData so the decoding is done by the typed
                            // extension class.
                            var bc = new X509BasicConstraintsExtension(new AsnEncodedData(ex.Oid, ex.RawData), ex.Critical);
                            if (bc.CertificateAuthority) hasCaConstraints = true;
                        }
                        catch { }
                        break;
                    // Key Usage. The keyCertSign bit marks a request for a key that signs
                    // certificates.
                    case "2.5.29.15":
                        try
                        {
                            var ku = new X509KeyUsageExtension(new AsnEncodedData(ex.Oid, ex.RawData), ex.Critical);
                            if ((ku.KeyUsages & X509KeyUsageFlags.KeyCertSign) != 0) hasCaConstraints = true;
                        }
                        catch { }
                        break;
                }
            }

            // Each warning adds to the list independently, so a CSR can receive both.
            var warnings = new List<string>();
            // True only when NormalizeCsrDer found more than one extensionRequest attribute.
            if (mergedDuplicate)
                warnings.Add("Trae el bloque de extensiones partido en más de un atributo (CSR inusual); se unificó para poder mostrarlo, por eso la firma no se verificó. Una entidad certificadora con parser estricto podría rechazarlo al emitir.");
            if (hasCaConstraints)
                warnings.Add("Es un CSR de tipo CA (pide BasicConstraints CA:TRUE / firmar certificados), no de servidor web. Algunas entidades certificadoras lo rechazan o ignoran ese pedido al emitir; para HTTPS conviene regenerarlo como servidor (CA:FALSE, EKU serverAuth).");
            // Two warnings give "first\n  ⤷ second", with no arrow before the first warning.
            if (warnings.Count > 0) info.Warning = string.Join("\n  ⤷ ", warnings);
            return info;
        }

        /// <summary>
        /// Re-codifica el CSR consolidando en uno solo los atributos extensionRequest (1.2.840.113549.1.9.14)
        /// repetidos. El resto de los atributos, la firma y su algoritmo se copian tal cual.
        /// mergedDuplicate = true si había más de un atributo extensionRequest.
        /// </summary>
        private static byte[] NormalizeCsrDer(byte[] der, out bool mergedDuplicate)
        {
            // Assigned first so the out parameter has a value on every path, including exceptions
            // from the reader.
            mergedDuplicate = false;
            // The attributes field is [0], a constructed context-specific SET OF. It is read as
            // required, so a request without it throws here, and DecodeCsr then reports its first
            // error.
            var attrsTag = new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true);
            // CertificationRequest ::= SEQUENCE { CertificationRequestInfo, signatureAlgorithm, signature }
            var top = new AsnReader(der, AsnEncodingRules.DER)
                          .ReadSequence();
            // Version, subject and public key are taken as raw encoded values and written back
            // byte for byte.
            var cri = top.ReadSequence();
            // The signature algorithm and the signature are kept unchanged. The signature then no
            // longer matches the rebuilt request info, which is why DecodeCsr skips validation for
            // this result.
            var sigAlg = top.ReadEncodedValue();   // signatureAlgorithm (bytes originales, intactos)
            var sig  = top.ReadEncodedValue();   // signature (bytes originales, intactos)
            ReadOnlyMemory<byte> ver  = cri.ReadEncodedValue();
            ReadOnlyMemory<byte> subj = cri.ReadEncodedValue();
            ReadOnlyMemory<byte> spki = cri.ReadEncodedValue();
            var attrs = cri.ReadSetOf(attrsTag);

            var keepAttrs = new List<byte[]>();   // atributos tal cual venían, en su orden original
            var exts = new List<byte[]>();
            int extensionRequestCount = 0;
            // Each attribute is a SEQUENCE of a type OID and a SET OF values. Attributes other
            // than extensionRequest are kept whole.
            while (attrs.HasData)
            {
                ReadOnlyMemory<byte> attr = attrs.ReadEncodedValue();
                var ar = new AsnReader(attr, AsnEncodingRules.DER).ReadSequence();
                // Dentro del Attribute: su Type y su lista de valores
                // (SET OF: para extensionRequest, una SEQUENCE de Extensions).
                if (ar.ReadObjectIdentifier() == "1.2.840.113549.1.9.14")
                {
                    extensionRequestCount++;
                    // Every value of every extensionRequest attribute is a SEQUENCE of Extension
                    // entries, and all of them are flattened into one list. For example, two
                    // attributes holding 2 and 1 extensions give three extensions and set
                    // mergedDuplicate to true.
                    var vals = ar.ReadSetOf();
                    while (vals.HasData)
                    {
                        var ext = vals.ReadSequence();              // Extensions de este valor
                        while (ext.HasData) exts.Add(ext.ReadEncodedValue().ToArray());
                    }
                }
                else keepAttrs.Add(attr.ToArray());
            }

            // A request with a single extensionRequest is still rebuilt, but it is not reported as
            // merged.
            mergedDuplicate = extensionRequestCount > 1;
            // Under DER rules the writer sorts the members of a SET OF when the set is closed. The
            // final order of the attributes therefore follows their encoding, not the order of the
            // list.
            var w = new AsnWriter(AsnEncodingRules.DER);
            using (w.PushSequence())
            {
                using (w.PushSequence())   // CertificationRequestInfo
                {
                    w.WriteEncodedValue(ver.Span);
                    w.WriteEncodedValue(subj.Span);
                    w.WriteEncodedValue(spki.Span);
                    using (w.PushSetOf(attrsTag))
                    {
                        foreach (var a in keepAttrs) w.WriteEncodedValue(a);
                        // When no extensions were found, no extensionRequest attribute is written,
                        // even if an empty one was present.
                        if (exts.Count > 0)
                        {
                            // One attribute with one value holds every collected extension.
                            using (w.PushSequence())   // el (único) atributo extensionRequest
                            {
                                w.WriteObjectIdentifier("1.2.840.113549.1.9.14");
                                using (w.PushSetOf())
                                    using (w.PushSequence())   // Extensions: todas, del primer y de los siguientes atributos
                                        foreach (var e in exts) w.WriteEncodedValue(e);
                            }
                        }
                    }
                }
                // The original signature algorithm and signature bytes close the outer SEQUENCE
                // unchanged.
                w.WriteEncodedValue(sigAlg.Span);
                w.WriteEncodedValue(sig.Span);
            }
            return w.Encode();
        }

        /// <summary>Extrae el algoritmo de la firma del CSR (2.º elemento de la SEQUENCE raíz) usando ASN.1 DER.</summary>
        private static string ReadSignatureAlgorithm(string pem)
        {
            // Any failure, such as a bad base64 string or an unexpected structure, returns "(no
            // determinado)".
            try
            {
                // The outer SEQUENCE holds request info, signature algorithm and signature. The
                // info is skipped whole.
                var outer = new AsnReader(PemToDer(pem), AsnEncodingRules.DER).ReadSequence(); // CertificationRequest
                outer.ReadEncodedValue();                                                      // CertificationRequestInfo
                var algSeq = outer.ReadSequence();                                             // signatureAlgorithm
                // The first field of the AlgorithmIdentifier is the algorithm OID. Parameters are
                // not read.
                return OidName(algSeq.ReadObjectIdentifier());
            }
            catch { return "(no determinado)"; }
        }

        private static Dictionary<string, string> ParseDn(string dn)
        {
            // A later part with the same label overwrites an earlier one. With two OU values, only
            // the last is kept.
            var d = new Dictionary<string, string>();
            // The name is split on commas outside double quotes: .NET writes a value that holds a
            // comma in quotes, so that value stays whole and its quotes are then taken off.
            foreach (var part in Regex.Split(dn, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)"))
            {
                // The regex split itself keeps values that contain commas intact; this line only
                // trims spaces.
                var p = part.Trim();
                int eq = p.IndexOf('=');
                // Parts with no key, meaning no '=' or '=' in the first position, are skipped.
                if (eq <= 0) continue;
                string key = p.Substring(0, eq).Trim().ToUpperInvariant();
                // An escaped comma "\," is turned back into a plain comma.
                string val = p.Substring(eq + 1).Trim().Replace("\\,", ",");
                // Surrounding quotes are removed and a doubled quote becomes one. For example,
                // O="Sales, North" gives Sales, North.
                if (val.Length > 1 && val[0] == '"' && val[^1] == '"') val = val[1..^1].Replace("\"\"", "\"");
                // Both ST and S map to the same label, as do the three e-mail spellings. An
                // unknown key such as SERIALNUMBER is used as its own label.
                string label = key switch
                {
                    "CN" => "Nombre común (CN)", "O" => "Organización (O)", "OU" => "Unidad (OU)",
                    "L" => "Localidad (L)", "ST" or "S" => "Región/Estado (ST)", "C" => "País (C)",
                    "EMAILADDRESS" or "OID.1.2.840.113549.1.9.1" or "E" => "Correo (E)",
                    _ => key
                };
                d[label] = val;
            }
            return d;
        }

        // ============================================================ Certificados
        public sealed class CertInfo
        {
            /// <summary>
            /// Text as .NET returns it. Serial is the hexadecimal serial number.
            /// </summary>
            public string Subject = "", Issuer = "", Serial = "", KeyAlgorithm = "", SignatureAlgorithm = "";
            public int KeySize, Version;
            public DateTime NotBefore, NotAfter;
            /// <summary>
            /// SelfSigned is a text comparison of subject and issuer. No signature is checked.
            /// </summary>
            public bool SelfSigned, Expired;
            public List<string> DnsNames = new(), IpAddresses = new();
            /// <summary>
            /// Thumbprint is the certificate hash that .NET reports in hexadecimal.
            /// </summary>
            public string Thumbprint = "", PublicKeyPem = "";
        }

        /// <summary>
        /// Decodes one PEM certificate into a CertInfo. It reads the dates, names, key type and
        /// size, and the DNS and IP SAN entries. It does not collect e-mail SANs.
        /// </summary>
        public static CertInfo DecodeCertificate(string pem)
        {
            if (string.IsNullOrWhiteSpace(pem)) throw new ArgumentException("Pega el contenido del certificado (PEM).");
            // The certificate is disposed when the method returns, after every value has been
            // copied into CertInfo.
            using var cert = X509Certificate2.CreateFromPem(pem.Trim());
            // Expired is also true when NotBefore is still in the future. The comparison uses
            // local time.
            var info = new CertInfo
            {
                Subject = cert.Subject, Issuer = cert.Issuer, NotBefore = cert.NotBefore, NotAfter = cert.NotAfter,
                Serial = cert.SerialNumber, Thumbprint = cert.Thumbprint, Version = cert.Version,
                SignatureAlgorithm = cert.SignatureAlgorithm?.FriendlyName ?? cert.SignatureAlgorithm?.Value ?? "",
                SelfSigned = string.Equals(cert.Subject, cert.Issuer, StringComparison.Ordinal),
                Expired = DateTime.Now > cert.NotAfter || DateTime.Now < cert.NotBefore
            };
            // Same key probing as in DecodeCsr. The key PEM is normalized inline.
            using (RSA? rsa = cert.GetRSAPublicKey())
            using (ECDsa? ec = rsa is null ? cert.GetECDsaPublicKey() : null)
            {
                if (rsa is not null)      { info.KeyAlgorithm = "RSA";   info.KeySize = rsa.KeySize; info.PublicKeyPem = NormalizePem(rsa.ExportSubjectPublicKeyInfoPem()); }
                else if (ec is not null)  { info.KeyAlgorithm = "ECDSA"; info.KeySize = ec.KeySize;  info.PublicKeyPem = NormalizePem(ec.ExportSubjectPublicKeyInfoPem()); }
                else                      { info.KeyAlgorithm = cert.PublicKey.Oid?.FriendlyName ?? cert.PublicKey.Oid?.Value ?? "desconocido"; }
            }
            // Only the SAN extension is read. A malformed SAN is ignored and leaves the lists
            // partly filled.
            foreach (var ext in cert.Extensions)
            {
                if (ext.Oid?.Value == "2.5.29.17")
                    try { var san = new X509SubjectAlternativeNameExtension(ext.RawData, ext.Critical);
                          info.DnsNames.AddRange(san.EnumerateDnsNames());
                          info.IpAddresses.AddRange(san.EnumerateIPAddresses().Select(ip => ip.ToString())); } catch { }
            }
            return info;
        }

        /// <summary>Crea un PFX (PKCS#12) con cert + llave + cadena intermedia.</summary>
        public static byte[] BuildPfx(string certPem, string privateKeyPem, string? keyPassword,
                                      string chainPem, string pfxPassword, bool autoCompleteChain = false,
                                      bool modernEncryption = false)
        {
            // The certificate and key are required. chainPem may be blank.
            if (string.IsNullOrWhiteSpace(certPem)) throw new ArgumentException("Falta el certificado (PEM).");
            if (string.IsNullOrWhiteSpace(privateKeyPem)) throw new ArgumentException("Falta la llave privada (PEM).");

            // El .crt de la entidad certificadora suele traer el hoja + la intermedia en un mismo bloque:
            // el hoja es el certificado con llave privada, el resto se usa como cadena.
            var leafChain = SplitPemCerts(certPem).ToList();
            // Only the first CERTIFICATE block is paired with the key. If the text has no block at
            // all, the whole text is passed on, and LoadLeafWithKey then reports what it holds
            // instead.
            var leaf = LoadLeafWithKey(leafChain.Count > 0 ? leafChain[0] : certPem, privateKeyPem, keyPassword);

            // The collection owns every certificate added to it, and the finally block disposes
            // all of them.
            var collection = new X509Certificate2Collection { leaf };
            // Blocks after the first in the certificate field are the chain appended to the leaf.
            for (int i = 1; i < leafChain.Count; i++)
                collection.Add(X509Certificate2.CreateFromPem(leafChain[i]));
            // Chain certificates from the separate field are added as they are. Nothing is
            // deduplicated at this stage.
            if (!string.IsNullOrWhiteSpace(chainPem))
                foreach (var ci in SplitPemCerts(chainPem))
                    collection.Add(X509Certificate2.CreateFromPem(ci));

            // Optional. Issuers that the chain engine finds, from the certificate store or by
            // download, are added when they are not already in the collection.
            if (autoCompleteChain)
            {
                // Construye la cadena (se apoya en los certificados de la colección y descarga el resto por AIA)
                // y agrega los que falten, desde el emisor del hoja hasta la raíz.
                try
                {
                    // Revocation is not checked. An unknown root is allowed so that Build still
                    // returns the elements up to an untrusted root. The result of Build is
                    // ignored, and only the elements are used.
                    using var chain = new X509Chain();
                    chain.ChainPolicy.RevocationMode   = X509RevocationMode.NoCheck; // no consultar CRL/OCSP
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                    chain.ChainPolicy.DisableCertificateDownloads = false;
                    chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(12);
                    // The pasted certificates serve as candidate issuers, so Build can use
                    // intermediates from either field.
                    chain.ChainPolicy.ExtraStore.AddRange(collection);
                    chain.Build(leaf);
                    // The starting thumbprints are those already in the collection, so only new
                    // issuers are added.
                    var seen = new HashSet<string>(collection.Select(c => c.Thumbprint ?? ""), StringComparer.OrdinalIgnoreCase);
                    var ce = chain.ChainElements;
                    // Index 0 is the leaf itself, so the loop starts at 1.
                    for (int i = 1; i < ce.Count; i++)
                    {
                        var c = ce[i].Certificate;
                        // A missing thumbprint is replaced by a fresh GUID, so such a certificate
                        // is never treated as a duplicate.
                        if (seen.Add(c.Thumbprint ?? Guid.NewGuid().ToString()))
                            collection.Add(new X509Certificate2(c.RawData));
                    }
                }
                catch { }
            }

            // Any failure while completing the chain was swallowed above, so export always goes
            // ahead with what is in the collection.
            try
            {
                // The modern path is the custom AES and SHA-256 writer. The other path is the
                // platform's own PFX export. A null password is exported as an empty one.
                return modernEncryption ? ExportPfxModern(collection, leaf, pfxPassword ?? "")
                                        : collection.Export(X509ContentType.Pfx, pfxPassword ?? "")
                                                    ?? throw new CryptographicException("No se pudo exportar el PFX.");
            }
            finally { foreach (X509Certificate2 x in collection) x.Dispose(); }
        }

        /// <summary>
        /// Exporta un PFX (PKCS#12) cifrado con AES-256-CBC y PBKDF2-HmacSHA256 (2048 iteraciones),
        /// sellado con MAC SHA-256. Los certificados van en un contenido cifrado; la llave privada va
        /// protegida (shrouded) con los mismos parámetros.
        /// </summary>
        private static byte[] ExportPfxModern(X509Certificate2Collection collection, X509Certificate2 leaf, string password)
        {
            // Used both for the PBKDF2 steps and for the MAC, so changing it changes every part of
            // the PFX.
            const int Iterations = 2048;
            var stdParams = new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, Iterations);
            // A local key ID made from the leaf's certificate hash ties the key bag to the leaf's
            // certificate bag.
            var keyId = new Pkcs9LocalKeyId(leaf.GetCertHash());

            // Bolsa de certificados: cifrada (AES-256 con PBKDF2).
            var certBag = new Pkcs12SafeContents();
            // Duplicates are skipped by thumbprint. A certificate with no thumbprint always gets a
            // fresh GUID and is added.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (X509Certificate2 cert in collection)
            {
                if (!seen.Add(cert.Thumbprint ?? Guid.NewGuid().ToString())) continue;
                // A copy made from the raw bytes carries no private key, so only the certificate
                // goes into this bag.
                Pkcs12CertBag bag = certBag.AddCertificate(new X509Certificate2(cert.RawData));
                // Matched by reference, so only the leaf object itself gets the key ID, not
                // another copy of the same certificate.
                if (ReferenceEquals(cert, leaf)) bag.Attributes.Add(keyId);
            }

            // La llave privada se copia a un objeto propio pasando por un PKCS#8 cifrado temporal.
            AsymmetricAlgorithm key;
            // RSA is tried first, and ECDSA only when there is no RSA key. Any other key type
            // throws.
            using (RSA? r = leaf.GetRSAPrivateKey())
            using (ECDsa? e = r is null ? leaf.GetECDsaPrivateKey() : null)
            {
                if (r is not null)
                {
                    // The temporary password and the single iteration apply only to this in-memory
                    // round trip. They never reach the output, which uses stdParams.
                    var tmp = new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1);
                    // The result is a separate key object that the using block below disposes.
                    var rsa = RSA.Create();
                    rsa.ImportEncryptedPkcs8PrivateKey("tmp-export".AsSpan(), r.ExportEncryptedPkcs8PrivateKey("tmp-export".AsSpan(), tmp), out _);
                    key = rsa;
                }
                else if (e is not null)
                {
                    var tmp = new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1);
                    var ecdsa = ECDsa.Create();
                    ecdsa.ImportEncryptedPkcs8PrivateKey("tmp-export".AsSpan(), e.ExportEncryptedPkcs8PrivateKey("tmp-export".AsSpan(), tmp), out _);
                    key = ecdsa;
                }
                else throw new CryptographicException("No se pudo leer la llave privada para el PFX (tipo no soportado).");
            }

            // The copied key is disposed once the PFX bytes are encoded.
            using (key)
            {
                // Bolsa con la llave privada protegida (AES-256) en un contenido sin cifrado exterior
                var keyBag = new Pkcs12SafeContents();
                // The key is encrypted on its own with the PFX password and the AES-256 settings.
                Pkcs12ShroudedKeyBag kb = keyBag.AddShroudedKey(key, password, stdParams);
                kb.Attributes.Add(keyId);

                var b = new Pkcs12Builder();
                // The certificate bag is encrypted as a whole. The key bag is added without outer
                // encryption because its contents are already shrouded.
                b.AddSafeContentsEncrypted(certBag, password, stdParams);
                b.AddSafeContentsUnencrypted(keyBag);
                // The MAC is sealed after every bag is added. Pkcs12Builder will not encode before
                // sealing and accepts no more contents after it.
                b.SealWithMac(password, HashAlgorithmName.SHA256, Iterations);
                return b.Encode();
            }
        }

        public sealed class PfxContents
        {
            /// <summary>
            /// Can be true while PrivateKeyPem is empty, when the key is neither RSA nor ECDSA.
            /// </summary>
            public bool HasPrivateKey;
            /// <summary>
            /// LeafCommonName falls back to the full subject when the simple name is blank.
            /// </summary>
            public string LeafPem = "", PrivateKeyPem = "", KeyAlgorithm = "", LeafCommonName = "";
            /// <summary>
            /// Excludes the leaf. Certificates that are not self-signed come first and self-signed
            /// ones last.
            /// </summary>
            public List<ChainCert> Chain = new();
        }

        /// <summary>
        /// IsRoot means the subject and issuer text are equal, which is the same test SelfSigned
        /// uses.
        /// </summary>
        public sealed class ChainCert { public string CommonName = ""; public bool IsRoot; public string Pem = ""; }

        /// <summary>Lee un PFX: devuelve el hoja, su llave privada y la cadena incluida (intermedios + raíz).</summary>
        public static PfxContents ReadPfx(byte[] pfxData, string password)
        {
            // Null and empty input are rejected before the import is attempted.
            if (pfxData == null || pfxData.Length == 0) throw new ArgumentException("El archivo PFX está vacío.");
            var col = new X509Certificate2Collection();
            // Exportable lets the private key be exported as PKCS#8 PEM below. A wrong password
            // makes Import throw.
            col.Import(pfxData, password ?? "", X509KeyStorageFlags.Exportable);
            if (col.Count == 0) throw new CryptographicException("El PFX no contiene certificados.");

            // Every imported certificate is disposed in the finally block, including the leaf,
            // after its values have been copied out.
            var all = col.ToList();
            try
            {
                // The leaf is the first certificate that has a private key, or the first
                // certificate when none has a key.
                X509Certificate2 leaf = all.FirstOrDefault(c => c.HasPrivateKey) ?? all[0];
                var r = new PfxContents
                {
                    LeafPem = NormalizePem(leaf.ExportCertificatePem()),
                    HasPrivateKey = leaf.HasPrivateKey
                };
                r.LeafCommonName = leaf.GetNameInfo(X509NameType.SimpleName, false);
                if (string.IsNullOrWhiteSpace(r.LeafCommonName)) r.LeafCommonName = leaf.Subject;
                // RSA is tried first, then ECDSA. A key of another type leaves PrivateKeyPem and
                // KeyAlgorithm empty.
                if (leaf.HasPrivateKey)
                {
                    using (RSA? rsa = leaf.GetRSAPrivateKey())
                    {
                        if (rsa is not null) { r.KeyAlgorithm = "RSA"; r.PrivateKeyPem = NormalizePem(rsa.ExportPkcs8PrivateKeyPem()); }
                        else
                        {
                            using ECDsa? ec = leaf.GetECDsaPrivateKey();
                            if (ec is not null) { r.KeyAlgorithm = "ECDSA"; r.PrivateKeyPem = NormalizePem(ec.ExportPkcs8PrivateKeyPem()); }
                        }
                    }
                }
                // The set starts with the leaf's thumbprint, so the leaf never appears in the
                // chain. OrderBy below is stable, so non-roots keep their store order ahead of the
                // roots.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { leaf.Thumbprint ?? "" };
                foreach (var c in all)
                {
                    // A missing thumbprint becomes a fresh GUID, so that certificate is always
                    // listed.
                    if (!seen.Add(c.Thumbprint ?? Guid.NewGuid().ToString())) continue;
                    string cn2 = c.GetNameInfo(X509NameType.SimpleName, false);
                    if (string.IsNullOrWhiteSpace(cn2)) cn2 = c.Subject;
                    r.Chain.Add(new ChainCert
                    {
                        CommonName = cn2, IsRoot = string.Equals(c.Subject, c.Issuer, StringComparison.Ordinal),
                        Pem = NormalizePem(c.ExportCertificatePem())
                    });
                }
                // El orden del almacén no es el de la cadena: intermedios primero, raíz al final
                r.Chain = r.Chain.OrderBy(c => c.IsRoot).ToList();
                return r;
            }
            finally { foreach (var c in all) c.Dispose(); }
        }

        /// <summary>Cadena del certificado sin el hoja (intermedios primero, raíz al final), deduplicada.</summary>
        public static List<ChainCert> GetChainCerts(string certPem, string? chainPem, bool autoCompleteChain)
        {
            // A blank certificate returns an empty list instead of throwing.
            var result = new List<ChainCert>();
            if (string.IsNullOrWhiteSpace(certPem)) return result;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // El .crt de la entidad certificadora suele traer el hoja + la intermedia en un mismo bloque
            var certBlocks = SplitPemCerts(certPem).ToList();
            // The leaf is parsed only to exclude it and to start the automatic chain. It is never
            // added to the result.
            using var leaf = X509Certificate2.CreateFromPem(certBlocks.Count > 0 ? certBlocks[0] : certPem);
            // Marking the leaf as seen keeps it out of the result even when the chain text repeats
            // it.
            seen.Add(leaf.Thumbprint ?? "");
            // Each certificate is disposed right after Add, which has already stored its PEM.
            for (int i = 1; i < certBlocks.Count; i++)
            {
                using X509Certificate2 c = X509Certificate2.CreateFromPem(certBlocks[i]);
                Add(c);
            }
            if (!string.IsNullOrWhiteSpace(chainPem))
                foreach (var ci in SplitPemCerts(chainPem))
                {
                    using X509Certificate2 c = X509Certificate2.CreateFromPem(ci);
                    Add(c);
                }

            // Unlike BuildPfx, the pasted certificates are not passed as an ExtraStore. Build here
            // relies on the system stores and on downloads.
            if (autoCompleteChain)
            {
                try
                {
                    using var chain = new X509Chain();
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                    chain.ChainPolicy.DisableCertificateDownloads = false;   // descarga intermedios por AIA
                    chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(12);
                    // The result of Build is ignored. Any elements it found are still used, and
                    // any exception is swallowed.
                    chain.Build(leaf);
                    var ce = chain.ChainElements;
                    for (int i = 1; i < ce.Count; i++)
                        using (var c = new X509Certificate2(ce[i].Certificate.RawData)) Add(c);
                }
                catch { }
            }
            // A stable sort that puts non-root certificates first, in the order they were added,
            // and self-signed ones last.
            return result.OrderBy(c => c.IsRoot).ToList();

            // A local function that closes over seen and result. It is declared after the return,
            // which C# allows.
            void Add(X509Certificate2 c)
            {
                // A certificate already seen, by thumbprint compared without regard to case, is
                // skipped. One with no thumbprint always gets a fresh GUID and is added.
                if (!seen.Add(c.Thumbprint ?? Guid.NewGuid().ToString())) return;
                string cn = c.GetNameInfo(X509NameType.SimpleName, false);
                if (string.IsNullOrWhiteSpace(cn)) cn = c.Subject;
                result.Add(new ChainCert { CommonName = cn, IsRoot = string.Equals(c.Subject, c.Issuer, StringComparison.Ordinal),
                                           Pem = NormalizePem(c.ExportCertificatePem()) });
            }
        }

        /// <summary>Arma la cadena de emisores del certificado ingresado (descarga por AIA), sin el hoja; la raíz sólo si se pide.</summary>
        public static string BuildChainAuto(string leafCertPem, bool includeRoot)
        {
            // Unlike GetChainCerts, errors from parsing or from Build are not caught here and
            // reach the caller.
            if (string.IsNullOrWhiteSpace(leafCertPem)) throw new ArgumentException("Ingresa primero el certificado.");
            var blocks = SplitPemCerts(leafCertPem).ToList();
            // Only the first block is used. Certificates appended after it play no part in the
            // search.
            using var leaf = X509Certificate2.CreateFromPem(blocks.Count > 0 ? blocks[0] : leafCertPem);
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            chain.ChainPolicy.DisableCertificateDownloads = false;   // descarga intermedios por AIA
            // A longer timeout than the one used in BuildPfx and GetChainCerts.
            chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(20);
            chain.Build(leaf);
            var sb = new StringBuilder();
            var ce = chain.ChainElements;
            // Starts at 1 to skip the leaf, then walks toward the root. Self-signed certificates
            // are left out unless includeRoot is true.
            for (int i = 1; i < ce.Count; i++)
            {
                X509Certificate2 c = ce[i].Certificate;
                bool selfSigned = string.Equals(c.Subject, c.Issuer, StringComparison.Ordinal);
                if (selfSigned && !includeRoot) continue;
                sb.AppendLine(c.ExportCertificatePem());
            }
            // When nothing is found the result is NormalizePem(""), which is just "\r\n".
            return NormalizePem(sb.ToString());
        }

        /// <summary>Solo el certificado (primer bloque del PEM), en binario DER (formato .cer de Windows).</summary>
        public static byte[] ExportCertDer(string certPem)
        {
            // Only the first certificate block is exported. Chain blocks are ignored.
            if (string.IsNullOrWhiteSpace(certPem)) throw new ArgumentException("Falta el certificado (PEM).");
            var blocks = SplitPemCerts(certPem).ToList();
            using var cert = X509Certificate2.CreateFromPem(blocks.Count > 0 ? blocks[0] : certPem);
            return cert.RawData;
        }

        /// <summary>Cadena PKCS#7 / .p7b (cert + intermedios; el hoja primero).<br/>
        /// Por defecto el autofirmado raíz VA DENTRO.</summary>
        public static byte[] ExportPkcs7(string certPem, string? chainPem, bool autoCompleteChain,
                                         bool includeRoot = true)
        {
            // The leaf goes in first, followed by the chain in GetChainCerts order, which puts
            // roots last.
            if (string.IsNullOrWhiteSpace(certPem)) throw new ArgumentException("Falta el certificado (PEM).");
            // Sólo del primer bloque (hoja); crear el hoja desde todo el bloque fallaría si trae la cadena anexada
            var blocks = SplitPemCerts(certPem).ToList();
            // Falls back to the whole text when no CERTIFICATE block is found, so CreateFromPem
            // reports the error.
            string leafPem = blocks.Count > 0 ? blocks[0] : certPem;
            var col = new X509Certificate2Collection();
            col.Add(X509Certificate2.CreateFromPem(leafPem));
            // GetChainCerts parses the certificate text again and removes the leaf and duplicates.
            // Self-signed certificates are dropped when includeRoot is false.
            foreach (var c in GetChainCerts(certPem, chainPem, autoCompleteChain))
                if (!c.IsRoot || includeRoot)
                    col.Add(X509Certificate2.CreateFromPem(c.Pem));
            try
            {
                // The finally block disposes every certificate in the collection after export,
                // whether export succeeds or throws.
                return col.Export(X509ContentType.Pkcs7) ?? throw new CryptographicException("No se pudo exportar el PKCS#7.");
            }
            finally { foreach (X509Certificate2 x in col) x.Dispose(); }
        }

        /// <summary>Escribe un JKS con la llave privada y la cadena (formato Sun/JKS, vía BouncyCastle).</summary>
        public static byte[] BuildJks(string certPem, string privateKeyPem, string? keyPassword,
                                      string chainPem, string jksPassword, string? alias = null,
                                      bool autoCompleteChain = false)
        {
            // Same required inputs as BuildPfx. The leaf is paired with its key through
            // LoadLeafWithKey.
            if (string.IsNullOrWhiteSpace(certPem)) throw new ArgumentException("Falta el certificado (PEM).");
            if (string.IsNullOrWhiteSpace(privateKeyPem)) throw new ArgumentException("Falta la llave privada (PEM).");

            // El .crt de la entidad certificadora suele traer el hoja + la intermedia en un mismo bloque
            var blocks = SplitPemCerts(certPem).ToList();
            // Fails with a descriptive ArgumentException if the key and certificate do not belong
            // together.
            using var leaf = LoadLeafWithKey(blocks.Count > 0 ? blocks[0] : certPem, privateKeyPem, keyPassword);

            using RSA? rsaKey = leaf.GetRSAPrivateKey();
            byte[] pkcs8;
            // Exported as unencrypted PKCS#8 bytes so that BouncyCastle can rebuild the key from
            // them.
            if (rsaKey is not null) pkcs8 = rsaKey.ExportPkcs8PrivateKey();
            else
            {
                using ECDsa? ecKey = leaf.GetECDsaPrivateKey() ?? throw new CryptographicException("La llave no es RSA ni ECDSA.");
                pkcs8 = ecKey.ExportPkcs8PrivateKey();
            }

            // The .NET key becomes a BouncyCastle key parameter for the JKS writer.
            var key = Org.BouncyCastle.Security.PrivateKeyFactory.CreateKey(pkcs8);
            var p = new Org.BouncyCastle.X509.X509CertificateParser();
            // The JKS chain is the leaf followed by every chain certificate from GetChainCerts.
            // Roots are included whenever they were found.
            var chain = new List<Org.BouncyCastle.X509.X509Certificate> { p.ReadCertificate(leaf.RawData) };
            foreach (var c in GetChainCerts(certPem, chainPem, autoCompleteChain))
            {
                using X509Certificate2 cc = X509Certificate2.CreateFromPem(c.Pem);
                chain.Add(p.ReadCertificate(cc.RawData));
            }

            // Alias precedence is the given alias, then the leaf's simple name, then "certtools".
            string a = alias ?? "";
            if (string.IsNullOrWhiteSpace(a))
            {
                a = leaf.GetNameInfo(X509NameType.SimpleName, false);
                if (string.IsNullOrWhiteSpace(a)) a = "certtools";
            }

            // The same password protects the key entry and the keystore's integrity check. A null
            // password becomes empty.
            char[] pw = (jksPassword ?? "").ToCharArray();
            // The store is filled and saved in memory, and only its bytes are returned.
            var store = new Org.BouncyCastle.Security.JksStore();
            store.SetKeyEntry(a, key, pw, chain.ToArray());
            using var ms = new MemoryStream();
            store.Save(ms, pw);
            return ms.ToArray();
        }


        // ============================================================ JKS (lectura)

        /// <summary>Lee un JKS (Sun — Java): llave privada (entrada “PrivateKey”, OID 1.3.6.1.4.1.42.2.17.1.1) y certificados.</summary>
        public static PfxContents ReadJks(byte[] jksData, string password)
        {
            // Null or empty data is rejected before parsing.
            if (jksData == null || jksData.Length == 0) throw new ArgumentException("El archivo JKS está vacío.");
            string pw = password ?? "";
            List<JksEntry> entries;
            bool macOk;
            // A CryptographicException from ParseJks passes through unchanged. Any other
            // exception, such as an out-of-range read on truncated data, is wrapped in a
            // CryptographicException.
            try { (entries, macOk) = ParseJks(jksData, pw); }
            catch (CryptographicException) { throw; }
            catch (Exception ex) { throw new CryptographicException("No se pudo leer el JKS (archivo inválido o dañado).", ex); }

            // The check fails both for a wrong store password and when the file is too short to
            // hold the 20-byte trailer.
            if (!macOk)
                throw new CryptographicException("No se pudo abrir el JKS: contraseña incorrecta o el archivo fue alterado.");

            var r = new PfxContents();
            // The first private-key entry (tag 1) is used. Its certificates become the output, and
            // trusted-certificate entries are then ignored.
            JksEntry? keyEntry = entries.FirstOrDefault(e => e.Tag == 1 && e.KeyDer != null);
            // A store with no key entry returns the certificates from every entry, concatenated in
            // file order.
            List<byte[]> certs = keyEntry != null ? keyEntry.Certs : entries.SelectMany(e => e.Certs).ToList();
            if (certs.Count == 0) throw new CryptographicException("El JKS no contiene certificados.");

            // Hoja + llave privada (la entrada PrivateKey trae su propia cadena de certificados; si un JKS
            // tuviera varias entradas privadas se toma la primera y los certificados sueltos se ignoran).
            if (keyEntry != null)
            {
                // A null result means the key did not verify with this password. The certificates
                // are still returned, and HasPrivateKey stays false.
                byte[]? pkcs8 = RecoverJksKey(keyEntry.KeyDer!, pw);
                if (pkcs8 != null)
                {
                    // The recovered bytes are already PKCS#8 and only need a PEM wrapper.
                    r.PrivateKeyPem = NormalizePem(new string(PemEncoding.Write("PRIVATE KEY", pkcs8)));
                    r.HasPrivateKey = true;
                    r.KeyAlgorithm = DetectPkcs8Algorithm(pkcs8);
                }
            }

            // The first certificate of the chosen list is treated as the leaf.
            using (var leaf = new X509Certificate2(certs[0]))
            {
                r.LeafPem = NormalizePem(leaf.ExportCertificatePem());
                r.LeafCommonName = leaf.GetNameInfo(X509NameType.SimpleName, false);
                if (string.IsNullOrWhiteSpace(r.LeafCommonName)) r.LeafCommonName = leaf.Subject;
            }
            // The remaining certificates form the chain and are sorted below, with self-signed
            // ones last.
            for (int i = 1; i < certs.Count; i++)
                using (var c = new X509Certificate2(certs[i]))
                {
                    string cn = c.GetNameInfo(X509NameType.SimpleName, false);
                    if (string.IsNullOrWhiteSpace(cn)) cn = c.Subject;
                    r.Chain.Add(new ChainCert { CommonName = cn, IsRoot = string.Equals(c.Subject, c.Issuer, StringComparison.Ordinal),
                                                Pem = NormalizePem(c.ExportCertificatePem()) });
                }
            r.Chain = r.Chain.OrderBy(c => c.IsRoot).ToList();
            return r;
        }

        // ---- internos de formato JKS (binario Sun) ----
        private static byte[] JksPwBytes(string pw)
        {
            // Each UTF-16 character becomes two bytes, high byte first. "ab" gives 00 61 00 62.
            // The integrity check and key recovery both use this form.
            var b = new byte[pw.Length * 2];
            for (int i = 0; i < pw.Length; i++) { b[i * 2] = (byte)(pw[i] >> 8); b[i * 2 + 1] = (byte)pw[i]; }
            return b;
        }

        /// <summary>
        /// Tag 1 is a private-key entry with KeyDer and a certificate chain. Tag 2 is a trusted
        /// certificate with exactly one entry in Certs and no KeyDer.
        /// </summary>
        private sealed class JksEntry { public int Tag; public byte[]? KeyDer; public string Alias = ""; public List<byte[]> Certs = new(); }

        /// <summary>
        /// Fixed bytes hashed between the password and the file contents in the integrity check.
        /// </summary>
        private static readonly byte[] JksMightyAphrodite = Encoding.UTF8.GetBytes("Mighty Aphrodite");

        private static (List<JksEntry> entries, bool macOk) ParseJks(byte[] data, string password)
        {
            // Cursor shared by the local readers. Each reader advances it past what it reads.
            int p = 0;
            // Reads a 4-byte big-endian unsigned integer.
            uint U4() { uint v = (uint)((data[p] << 24) | (data[p + 1] << 16) | (data[p + 2] << 8) | data[p + 3]); p += 4; return v; }
            // Reads an 8-byte big-endian value. It is used only to skip each entry's timestamp.
            ulong U8() { ulong v = 0; for (int i = 0; i < 8; i++) v = (v << 8) | data[p++]; return v; }
            // Reads a string with a 2-byte big-endian length prefix and decodes the bytes as
            // UTF-8.
            string Utf() { int n = (data[p] << 8) | data[p + 1]; p += 2; string s = Encoding.UTF8.GetString(data, p, n); p += n; return s; }

            // The file must start with the 0xFEEDFEED magic number, and only versions 1 and 2 are
            // accepted.
            if (U4() != 0xFEEDFEED) throw new CryptographicException("El archivo no es un JKS (cabecera inválida).");
            uint ver = U4();
            if (ver != 1 && ver != 2) throw new CryptographicException($"Versión de JKS no soportada ({ver}).");
            // Number of entries that follow. The loop compares it as a long so that a count above
            // int.MaxValue is not cast to a negative number.
            uint count = U4();

            var entries = new List<JksEntry>();
            for (int n = 0; n < (long)count; n++)
            {
                var e = new JksEntry { Tag = (int)U4(), Alias = Utf() };
                _ = U8(); // fecha de creación (milisegundos)
                // Tag 1 is a private-key entry: the protected key bytes, then a chain of
                // certificates, each preceded in version 2 by a type string that is skipped. Tag 2
                // is a single trusted certificate, with its type string in version 2. Any other tag
                // aborts parsing, because the layout of what follows would be unknown.
                if (e.Tag == 1)
                {
                    // Length-prefixed protected key bytes. They are later parsed by JksReadEpki
                    // and decrypted by RecoverJksKey.
                    uint kl = U4(); e.KeyDer = new byte[(int)kl]; Array.Copy(data, p, e.KeyDer, 0, (int)kl); p += (int)kl;
                    uint cc = U4();
                    // Each certificate is length-prefixed. In version 2 a type string comes first
                    // and is read and discarded.
                    for (int c = 0; c < (long)cc; c++) { if (ver == 2) Utf(); uint l = U4(); var cd = new byte[(int)l]; Array.Copy(data, p, cd, 0, (int)l); p += (int)l; e.Certs.Add(cd); }
                }
                else if (e.Tag == 2)
                {
                    if (ver == 2) Utf(); uint l = U4(); var cd = new byte[(int)l]; Array.Copy(data, p, cd, 0, (int)l); p += (int)l; e.Certs.Add(cd);
                }
                else throw new CryptographicException($"Entrada de JKS desconocida (tag={e.Tag}).");
                entries.Add(e);
            }

            // Stays false when the entries run into the final 20 bytes or the file is shorter than
            // 20 bytes.
            bool macOk = false;
            if (data.Length >= 20 && p <= data.Length - 20)
            {
                // SHA-1 over the password bytes, then the fixed bytes, then every byte of the file
                // except the last 20. The hash is compared in constant time with those last 20
                // bytes.
                using var sha = SHA1.Create();
                byte[] pwb = JksPwBytes(password);
                sha.TransformBlock(pwb, 0, pwb.Length, null, 0);
                sha.TransformBlock(JksMightyAphrodite, 0, JksMightyAphrodite.Length, null, 0);
                sha.TransformFinalBlock(data, 0, data.Length - 20);
                macOk = CryptographicOperations.FixedTimeEquals(sha.Hash!, data.AsSpan(data.Length - 20, 20));
            }
            return (entries, macOk);
        }

        /// <summary>Recupera el PKCS#8 (RSA/EC) protegido con el algoritmo privado del JKS (OID id-Sun-JKS).</summary>
        private static byte[]? RecoverJksKey(byte[] keyDer, string password)
        {
            // The OID must be the Sun JKS key-protector algorithm. Any other OID throws instead of
            // returning null.
            JksReadEpki(keyDer, out string oid, out byte[] octet);
            if (!string.Equals(oid, JksKeyProtectorOid, StringComparison.Ordinal))
                throw new CryptographicException("La llave usa un algoritmo de protección no soportado (OID " + oid + ").");
            // The protected data is a 20-byte salt, the encrypted key, and a 20-byte check value.
            // A 1257-byte octet string holds 1217 key bytes.
            int total = octet.Length - 40;
            if (total <= 0) throw new CryptographicException("Entrada de llave JKS malformada.");
            byte[] pwb = JksPwBytes(password);
            byte[] stream = new byte[total];
            // The salt is the seed of the keystream.
            byte[] xorKey = octet.AsSpan(0, 20).ToArray();
            int o = 0;
            // Each round replaces the seed with SHA-1(password bytes ‖ previous seed) and uses up
            // to 20 bytes of it. 1217 key bytes need 61 rounds, and the last round uses 17 bytes.
            while (o < total)
            {
                using var sha = SHA1.Create();
                sha.TransformBlock(pwb, 0, pwb.Length, null, 0);
                sha.TransformFinalBlock(xorKey, 0, xorKey.Length);
                xorKey = sha.Hash!;
                int n = Math.Min(xorKey.Length, total - o);
                Array.Copy(xorKey, 0, stream, o, n);
                o += n;
            }
            var res = new byte[total];
            // The plaintext is the encrypted bytes XOR the keystream.
            for (int i = 0; i < total; i++) res[i] = (byte)(octet[20 + i] ^ stream[i]);
            // The check value is SHA-1(password bytes ‖ plaintext). A mismatch means the password
            // does not open this key, even when the store's own integrity check has passed.
            using var v = SHA1.Create();
            v.TransformBlock(pwb, 0, pwb.Length, null, 0);
            v.TransformFinalBlock(res, 0, res.Length);
            if (!CryptographicOperations.FixedTimeEquals(v.Hash!, octet.AsSpan(20 + total, 20)))
                return null; // llave no recuperable con esta contraseña

            return res;
        }

        // Lector DER mínimo para el EncryptedPrivateKeyInfo de los JKS (id-Sun-JKS, OID 1.3.6.1.4.1.42.2.17.1.1)
        private static void JksReadEpki(byte[] der, out string oid, out byte[] octet)
        {
            // Reads the outer SEQUENCE, then the AlgorithmIdentifier SEQUENCE and its OID. It
            // jumps to the end of the AlgorithmIdentifier to skip any parameters, then copies the
            // OCTET STRING.
            int p = 0;
            JksExpect(der, ref p, 0x30); JksLen(der, ref p);
            JksExpect(der, ref p, 0x30); int al = JksLen(der, ref p); int alEnd = p + al;
            JksExpect(der, ref p, 0x06); int ol = JksLen(der, ref p); oid = JksOid(der, p, ol); p += ol;
            // Jumping to the recorded end of the AlgorithmIdentifier works whether or not a NULL
            // parameter follows the OID.
            p = alEnd;
            JksExpect(der, ref p, 0x04); int cl = JksLen(der, ref p);
            octet = new byte[cl]; Array.Copy(der, p, octet, 0, cl);
        }

        /// <summary>
        /// Checks one tag byte and steps past it. On a mismatch it throws a CryptographicException
        /// naming the expected tag in hex.
        /// </summary>
        private static void JksExpect(byte[] b, ref int p, byte tag)
        {
            if (b[p] != tag) throw new CryptographicException($"Estructura ASN.1 inválida (se esperaba 0x{tag:x2}).");
            p++;
        }

        /// <summary>
        /// Short form when the high bit is clear. Otherwise the low 7 bits give how many length
        /// bytes follow. 0x82 0x04 0xC1 reads two bytes and gives 0x04C1 = 1217.
        /// </summary>
        private static int JksLen(byte[] b, ref int p)
        {
            int v = b[p++];
            if ((v & 0x80) == 0) return v;
            int nb = v & 0x7F, r = 0;
            for (int i = 0; i < nb; i++) r = (r << 8) | b[p++];
            return r;
        }

        /// <summary>
        /// The first byte holds the first two arcs as 40·a + b, so 0x2B gives 1 and 3. The later
        /// arcs use base-128 digits in which a set high bit means more digits follow.
        /// </summary>
        private static string JksOid(byte[] b, int p, int len)
        {
            var ids = new List<long>();
            int first = b[p];
            ids.Add(first / 40);
            ids.Add(first % 40);
            long acc = 0;
            for (int i = 1; i < len; i++)
            {
                acc = (acc << 7) | (byte)(b[p + i] & 0x7F);
                if ((b[p + i] & 0x80) == 0) { ids.Add(acc); acc = 0; }
            }
            return string.Join(".", ids);
        }

        private static string DetectPkcs8Algorithm(byte[] pkcs8)
        {
            // RSA is tried first and then ECDSA. Whichever import succeeds names the algorithm,
            // and an empty string means neither did.
            try { using (var r = RSA.Create()) { r.ImportPkcs8PrivateKey(pkcs8, out _); return "RSA"; } } catch { }
            try { using (var e = ECDsa.Create()) { e.ImportPkcs8PrivateKey(pkcs8, out _); return "ECDSA"; } } catch { }
            return "";
        }

        /// <summary>Indica si un archivo tiene la cabecera de magia de un JKS (0xFEEDFEED).</summary>
        public static bool LooksLikeJks(byte[] data)
            => data != null && data.Length >= 4 && data[0] == 0xFE && data[1] == 0xED && data[2] == 0xFE && data[3] == 0xED;

        // ============================================================ Utilidades PEM
        private static string NormalizePem(string pem) =>
            pem.Replace("\r\n", "\n").Replace("\n", "\r\n").TrimEnd() + "\r\n";

        private static string EnsureCsrPem(string input)
        {
            // Input with a PEM header is returned after trimming and relabeling. Anything else is
            // treated as bare base64 and wrapped in CERTIFICATE REQUEST markers.
            input = input.Trim();
            if (input.Contains("-----BEGIN"))
            {
                // Algunos generadores emiten la etiqueta obsoleta "NEW CERTIFICATE REQUEST", que .NET no parsea:
                // se normaliza aquí a la etiqueta estándar CERTIFICATE REQUEST.
                input = input.Replace("BEGIN NEW CERTIFICATE REQUEST", "BEGIN CERTIFICATE REQUEST")
                             .Replace("END NEW CERTIFICATE REQUEST", "END CERTIFICATE REQUEST");
                return input;
            }
            // All whitespace is removed before the text is re-wrapped.
            var b64 = Regex.Replace(input, @"\s+", "");
            var sb = new StringBuilder("-----BEGIN CERTIFICATE REQUEST-----\n");
            // Lines are 64 characters. A 130-character body becomes lines of 64, 64 and 2.
            for (int i = 0; i < b64.Length; i += 64) sb.AppendLine(b64.Substring(i, Math.Min(64, b64.Length - i)));
            sb.Append("-----END CERTIFICATE REQUEST-----");
            return sb.ToString();
        }

        private static byte[] PemToDer(string pem)
        {
            // Only the first BEGIN/END pair is decoded. If no markers match, the whole input is
            // treated as base64.
            var m = Regex.Match(pem, @"-----BEGIN [^-]+-----(?<b64>.*?)-----END [^-]+-----", RegexOptions.Singleline);
            var b64 = Regex.Replace(m.Success ? m.Groups["b64"].Value : pem, @"\s+", "");
            // Invalid base64 throws FormatException. Each caller in this class catches it through
            // a catch-all block.
            return Convert.FromBase64String(b64);
        }

        /// <summary>Carga el certificado hoja del PEM (de la CA) y le asocia su llave privada, validando que correspondan.</summary>
        internal static X509Certificate2 LoadLeafWithKey(string leafPem, string keyPem, string? keyPassword)
        {
            // 1) Certificado: en formato PEM y no dañado
            if (!leafPem.Contains("-----BEGIN CERTIFICATE-----"))
            {
                // These checks name a common mix-up, such as a key or a CSR pasted into the
                // certificate field, before the generic format error.
                if (leafPem.Contains("PRIVATE KEY-----"))
                    throw new ArgumentException("En el campo del certificado hay una llave privada. ¿Están intercambiados el certificado y la llave?");
                if (leafPem.Contains("CERTIFICATE REQUEST-----"))
                    throw new ArgumentException("En el campo del certificado hay un CSR (solicitud). Se necesita el certificado EMITIDO por la CA (.crt / .cer), no el CSR.");
                throw new ArgumentException("El certificado no está en formato PEM (debe empezar con -----BEGIN CERTIFICATE-----).");
            }
            X509Certificate2 publicCert;
            // Parse errors are turned into an ArgumentException so that every failure reaches the
            // user as a readable message.
            try { publicCert = X509Certificate2.CreateFromPem(leafPem); }
            catch (CryptographicException) { throw new ArgumentException("El certificado está dañado o incompleto (revisa que se haya copiado entero, desde -----BEGIN hasta -----END)."); }

            // The public-only certificate is disposed here. The certificate returned is the new
            // object from CopyWithPrivateKey, and the caller owns it.
            using (X509Certificate2 cert = publicCert)
            {
                // 2) Llave privada: en formato PEM y no dañada
                string key = (keyPem ?? "").Trim();
                // A CSR is rejected before the PRIVATE KEY check because its markers do not
                // contain that text.
                if (key.Contains("CERTIFICATE REQUEST-----"))
                    throw new ArgumentException("En el campo de la llave hay un CSR (solicitud), no una llave privada. Carga el archivo .key que se generó junto con ese CSR.");
                if (!key.Contains("PRIVATE KEY-----"))
                {
                    if (key.Contains("BEGIN CERTIFICATE-----"))
                        throw new ArgumentException("En el campo de la llave hay un certificado, no una llave privada. ¿Están intercambiados el certificado y la llave?");
                    throw new ArgumentException("La llave privada no está en formato PEM (debe empezar con -----BEGIN … PRIVATE KEY-----).");
                }
                // Detección del cifrado: PEM legacy de OpenSSL (Proc-Type/DEK-Info) o PKCS#8 cifrado
                bool legacyEncrypted = Regex.IsMatch(key, @"Proc-Type:\s*4\s*,\s*ENCRYPTED", RegexOptions.IgnoreCase);
                bool encryptedPkcs8 = key.Contains("BEGIN ENCRYPTED PRIVATE KEY");
                bool encrypted = legacyEncrypted || encryptedPkcs8;
                // An encrypted key with no password is rejected before any import is attempted.
                if (encrypted && string.IsNullOrEmpty(keyPassword))
                    throw new ArgumentException("La llave privada está CIFRADA: escribe su contraseña en «Contraseña de la llave».");

                AsymmetricAlgorithm imported;
                // Legacy encrypted keys go through BouncyCastle. Other keys go through
                // ImportPemKey, which receives a password only for encrypted PKCS#8. A password
                // given for an unencrypted key is ignored. For an encrypted key with a password,
                // any import failure is reported as a wrong password.
                try
                {
                    imported = legacyEncrypted ? ImportLegacyEncryptedKey(key, keyPassword!)
                                               : ImportPemKey(key, encryptedPkcs8 ? keyPassword : null);
                }
                catch when (encrypted && keyPassword is not null)
                { throw new ArgumentException("La contraseña de la llave privada es incorrecta."); }
                catch { throw new ArgumentException("La llave privada está dañada, incompleta o es de un tipo no soportado (solo RSA o ECDSA)."); }

                // 3) Par llave↔certificado: el tipo de llave debe coincidir con el de la llave pública del certificado
                using (imported)
                {
                    // Returns the key algorithm OID as a string: rsaEncryption for RSA,
                    // id-ecPublicKey for EC.
                    string certAlg = cert.GetKeyAlgorithm();
                    bool certIsRsa = certAlg == "1.2.840.113549.1.1.1", certIsEc = certAlg == "1.2.840.10045.2.1";
                    bool keyIsRsa = imported is RSA, keyIsEc = imported is ECDsa;
                    string name(bool isRsa) => isRsa ? "RSA" : (keyIsEc || certIsEc ? "ECDSA" : "RSA");
                    // Catches a key of the wrong type. A key of the right type that belongs to
                    // another certificate is caught instead by CopyWithPrivateKey below.
                    if ((keyIsRsa && !certIsRsa) || (keyIsEc && !certIsEc))
                        throw new ArgumentException($"La llave privada no corresponde a este certificado: la llave es {name(keyIsRsa)} y el certificado es {(certIsRsa ? "RSA" : certIsEc ? "ECDSA" : "de otro tipo")}.");

                    try
                    {
                        // CopyWithPrivateKey throws when the private key does not match the
                        // certificate's public key. That exception becomes the mismatch message
                        // below.
                        return imported is RSA rsa ? cert.CopyWithPrivateKey(rsa) : cert.CopyWithPrivateKey((ECDsa)imported);
                    }
                    catch (Exception ex) when (ex is ArgumentException || ex is CryptographicException)
                    { throw new ArgumentException("La llave privada no corresponde a este certificado (es la llave de otro certificado o de otro CSR)."); }
                }
            }
        }

        /// <summary>Importa una llave PEM probando RSA primero y luego ECDSA.</summary>
        private static AsymmetricAlgorithm ImportPemKey(string pem, string? password)
        {
            // Si el PEM declara su tipo, se respeta y no se insiste con el otro (evita excepciones de plataforma inocuas)
            if (!pem.Contains("BEGIN EC PRIVATE KEY"))
            {
                // Unless the PEM is labeled EC, RSA is tried first. A generic "BEGIN PRIVATE KEY"
                // holding an EC key fails here and then loads as ECDSA below.
                var rsa = RSA.Create();
                try
                {
                    if (password is null) rsa.ImportFromPem(pem);
                    else rsa.ImportFromEncryptedPem(pem, password);
                    return rsa;
                }
                catch
                {
                    // The failed RSA object is disposed before rethrowing or moving on to ECDSA.
                    rsa.Dispose();
                    // Si el PEM era declaradamente RSA, no se insiste con ECDSA
                    if (pem.Contains("BEGIN RSA PRIVATE KEY")) throw;
                }
            }
            // Reached for EC-labeled PEM and for unlabeled keys that RSA rejected. A failure here
            // is rethrown to the caller.
            var ec = ECDsa.Create();
            try
            {
                if (password is null) ec.ImportFromPem(pem);
                else ec.ImportFromEncryptedPem(pem, password);
                // The caller owns the returned key and disposes it.
                return ec;
            }
            catch { ec.Dispose(); throw; }
        }

        /// <summary>Descifra una llave cifrada al estilo OpenSSL legacy (Proc-Type/DEK-Info) y la importa.</summary>
        private static AsymmetricAlgorithm ImportLegacyEncryptedKey(string pem, string password)
        {
            // BouncyCastle maneja estos esquemas de cifrado PEM de OpenSSL.
            using var sr = new StringReader(pem);
            // ReadObject decrypts using the password from PemPassword. It may return a key pair or
            // a single key parameter.
            object decrypted = new Org.BouncyCastle.OpenSsl.PemReader(sr, new PemPassword(password)).ReadObject();
            var kp = decrypted as Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair;
            // A key pair gives its private half, and a lone parameter counts only when it is
            // private. Anything else throws.
            var priv = kp?.Private ?? (decrypted as Org.BouncyCastle.Crypto.AsymmetricKeyParameter is { } kpr && kpr.IsPrivate ? kpr : null)
                       ?? throw new CryptographicException("No se encontró una llave privada.");
            // The key is converted to unencrypted PKCS#8 DER and imported through ImportPemKey as
            // a plain PRIVATE KEY block.
            byte[] pkcs8 = Org.BouncyCastle.Pkcs.PrivateKeyInfoFactory.CreatePrivateKeyInfo(priv).GetDerEncoded();
            // The DER buffer is zeroed after the import, whether or not it succeeded.
            try { return ImportPemKey(PemEncoding.WriteString("PRIVATE KEY", pkcs8), null); }
            finally { CryptographicOperations.ZeroMemory(pkcs8); }
        }

        /// <summary>
        /// Supplies the key password to BouncyCastle's PEM reader.
        /// </summary>
        private sealed class PemPassword : Org.BouncyCastle.OpenSsl.IPasswordFinder
        {
            private readonly string _p;
            public PemPassword(string p) { _p = p; }
            /// <summary>
            /// Returns a new character array on every call.
            /// </summary>
            public char[] GetPassword() => _p.ToCharArray();
        }

        /// <summary>
        /// Yields each CERTIFICATE block lazily and in order, markers included. The non-greedy
        /// match keeps adjacent blocks apart, and other PEM types are skipped. No blocks gives an
        /// empty sequence, and callers then fall back to the whole text.
        /// </summary>
        private static IEnumerable<string> SplitPemCerts(string pem)
        {
            foreach (Match m in Regex.Matches(pem, @"-----BEGIN CERTIFICATE-----.*?-----END CERTIFICATE-----", RegexOptions.Singleline))
                yield return m.Value;
        }

        /// <summary>
        /// Maps common RSA, RSA-PSS and ECDSA signature OIDs to readable names. Any other OID is
        /// returned as its dotted string.
        /// </summary>
        private static string OidName(string oid) => oid switch
        {
            "1.2.840.113549.1.1.11" => "SHA256withRSA",
            "1.2.840.113549.1.1.12" => "SHA384withRSA",
            "1.2.840.113549.1.1.13" => "SHA512withRSA",
            "1.2.840.113549.1.1.10" => "RSASSA-PSS",
            "1.2.840.113549.1.1.5"  => "SHA1withRSA (débil)",
            "1.2.840.10045.4.3.2"   => "ECDSAwithSHA256",
            "1.2.840.10045.4.3.3"   => "ECDSAwithSHA384",
            "1.2.840.10045.4.3.4"   => "ECDSAwithSHA512",
            _ => oid
        };
    }
}
