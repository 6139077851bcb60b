// Ejemplo: genera un CSR y lo decodifica; valida un logo BIMI, lo corrige y lo vuelve a validar.
using System.Security.Cryptography;
using CertTools;

var subject = new Pki.Subject { CommonName = "www.ejemplo.cl", Organization = "Ejemplo S.A.", Country = "CL" };
var csr = Pki.GenerateCsr(subject, new[] { "ejemplo.cl, contacto@ejemplo.cl" }, Pki.KeyAlgo.Ecdsa, 0, "P-256", HashAlgorithmName.SHA256);
Console.WriteLine(csr.CsrPem);
Console.WriteLine(csr.OpenSslCommand);

var info = Pki.DecodeCsr(csr.CsrPem);
foreach (var part in info.SubjectParts) Console.WriteLine($"{part.Key}: {part.Value}");
Console.WriteLine($"Llave: {info.KeyAlgorithm} {info.KeySize} bits; firma: {info.SignatureAlgorithm} (válida: {info.SignatureValid})");
Console.WriteLine("DNS: " + string.Join(", ", info.DnsNames) + "; correos: " + string.Join(", ", info.Emails));

const string logo = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 200 100\">" +
                    "<style>.c{fill:#0a5}</style><script>alert(1)</script><circle class=\"c\" cx=\"100\" cy=\"50\" r=\"40\"/></svg>";
Print("Logo original", BimiValidator.Validate(logo));
var fixedLogo = BimiValidator.FixAll(logo, "Ejemplo");
foreach (var applied in fixedLogo.Applied) Console.WriteLine("  corregido: " + applied);
Print("Logo corregido", BimiValidator.Validate(fixedLogo.Svg));
Console.WriteLine(fixedLogo.Svg);

static void Print(string title, BimiResult result)
{
    Console.WriteLine($"\n{title}: {(result.Compliant ? "CUMPLE" : "NO CUMPLE")} ({result.Fails} errores, {result.Warns} advertencias)");
    foreach (var check in result.Checks.Where(c => c.Level != BimiLevel.Ok)) Console.WriteLine($"  [{check.Level}] {check.Text}");
}
