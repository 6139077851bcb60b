using System.Text;
using Xunit;

namespace CertTools.Tests;

public class BimiTests
{
    private const string Good =
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
        "<svg xmlns=\"http://www.w3.org/2000/svg\" version=\"1.2\" baseProfile=\"tiny-ps\" viewBox=\"0 0 100 100\">\n" +
        "  <title>Ejemplo</title>\n  <rect width=\"100\" height=\"100\" fill=\"#c00\"/>\n</svg>\n";

    // A logo with every correctable fault that Fix and FixAll handle, plus an embedded raster image.
    private const string Bad =
        "<svg xmlns=\"http://www.w3.org/2000/svg\" version=\"1.1\" x=\"0\" y=\"0\" viewBox=\"0 0 200 100\" onload=\"go()\">" +
        "<style>.a{fill:red}</style><script>go()</script>" +
        "<a href=\"#x\"><rect class=\"a\" width=\"10\" height=\"10\" onclick=\"go()\"/></a>" +
        "<circle r=\"5\"><animate attributeName=\"r\" to=\"9\"/></circle>" +
        "<image href=\"data:image/png;base64,AAAA\"/></svg>";

    private static IEnumerable<string?> FailIds(BimiResult r) => r.Checks.Where(c => c.Level == BimiLevel.Fail).Select(c => c.Id);

    [Fact]
    public void Validate_CompliantLogoPasses()
    {
        var r = BimiValidator.Validate(Good);
        Assert.True(r.Compliant, string.Join("\n", FailIds(r)));
        Assert.Equal(0, r.Warns);
        Assert.Equal("Ejemplo", r.Title);
        Assert.Equal("0 0 100 100", r.ViewBox);
        Assert.Equal(Encoding.UTF8.GetByteCount(Good.Trim()), r.ByteSize);
    }

    [Fact]
    public void Validate_EachFailingRuleUnderItsId()
    {
        var r = BimiValidator.Validate(Bad);
        Assert.False(r.Compliant);
        Assert.Equal(new[] { "xmldecl", "version", "baseprofile", "title", "forbidden:style", "forbidden:script",
                             "forbidden:a", "forbidden:animate", "forbidden:image", "events", "external", "xy", "viewbox-square" }
                         .OrderBy(x => x), FailIds(r).OrderBy(x => x));

        var noNs = BimiValidator.Validate("<!DOCTYPE svg>\r\n<svg version=\"1.2\" baseProfile=\"tiny-ps\" viewBox=\"0 0 50 50\"><title>T</title><!--" + new string('x', 33000) + "--></svg>");
        Assert.Equal(new[] { "starts", "xmldecl", "doctype", "size" }, FailIds(noNs));
        Assert.Equal(new[] { "crlf", "namespace", "viewbox-dims" }, noNs.Checks.Where(c => c.Level == BimiLevel.Warn).Select(c => c.Id));

        Assert.Contains("viewbox", FailIds(BimiValidator.Validate(Good.Replace(" viewBox=\"0 0 100 100\"", ""))));
        var broken = BimiValidator.Validate("<svg><title>T</svg>");
        Assert.Contains("wellformed", FailIds(broken));
        Assert.DoesNotContain("title", FailIds(broken));
        Assert.Contains("root", FailIds(BimiValidator.Validate("<?xml version=\"1.0\" encoding=\"UTF-8\"?><html/>")));
    }

    [Fact]
    public void Validate_Base64DecodedOtherFormatsRefused()
    {
        var b64 = BimiValidator.Validate(Convert.ToBase64String(Encoding.UTF8.GetBytes(Good)));
        Assert.True(b64.WasBase64);
        Assert.True(b64.Compliant);
        Assert.True(BimiValidator.Validate("data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(Good))).Compliant);

        byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0x0D };
        Assert.Equal("PNG", BimiValidator.DetectBinaryFormat(png));
        Assert.Null(BimiValidator.DetectBinaryFormat(Encoding.UTF8.GetBytes(Good)));
        var unsupported = BimiValidator.ValidateUnsupportedFormat("PNG", "logo.png");
        Assert.Equal(new[] { "format" }, FailIds(unsupported));
        Assert.Contains("logo.png", unsupported.Checks[0].Text);

        foreach (var (input, label) in new[]
        {
            (Convert.ToBase64String(png) + "AAAA", "PNG en Base64"), ("data:image/png;base64,AAAA", "Data URI (image/png)"),
            ("<!DOCTYPE html><html></html>", "HTML"), ("{\"logo\": 1}", "JSON"), ("-----BEGIN CERTIFICATE-----", "PEM")
        })
        {
            var r = BimiValidator.Validate(input);
            Assert.Equal(new[] { "format" }, FailIds(r));
            Assert.Contains(label, r.Checks[0].Text);
        }
    }

    [Fact]
    public void FixOne_ClearsEachCorrectableId()
    {
        var big = Good.Replace("<title>", "<!--" + new string('x', 33000) + "-->\n<title>");
        var cases = new[] { Bad, big, "<!DOCTYPE svg>\r\n<svg version=\"1.2\" baseProfile=\"tiny-ps\" viewBox=\"0 0 100 100\"><title>T</title>" +
                                     "<foreignObject/><filter id=\"f\"/><rect filter=\"url(#f)\"/><audio/><video/><iframe/><cursor/></svg>" };
        var seen = new HashSet<string>();
        foreach (var svg in cases)
            foreach (var id in BimiValidator.Validate(svg).Checks.Where(c => c.Level != BimiLevel.Ok && c.Id != null).Select(c => c.Id!))
            {
                if (!BimiValidator.Correctable(id)) continue;
                var (fixedSvg, change) = BimiValidator.FixOne(svg, id, "Mi Marca");
                Assert.NotEqual("", change);
                Assert.DoesNotContain(id, BimiValidator.Validate(fixedSvg).Checks.Where(c => c.Level != BimiLevel.Ok).Select(c => c.Id));
                seen.Add(id);
            }
        Assert.Equal(new[] { "xmldecl", "crlf", "doctype", "namespace", "version", "baseprofile", "title", "events", "xy",
                             "forbidden:script", "forbidden:a", "forbidden:filter", "forbidden:animate", "forbidden:style",
                             "forbidden:audio", "forbidden:video", "forbidden:iframe", "forbidden:cursor", "forbidden:foreignobject",
                             "viewbox-square", "size" }.OrderBy(x => x), seen.OrderBy(x => x));

        Assert.True(BimiValidator.NeedsBrand("title"));
        Assert.Equal("Mi Marca", BimiValidator.Validate(BimiValidator.FixOne(Bad, "title", "Mi Marca").svg).Title);
        Assert.Equal("Marca", BimiValidator.Validate(BimiValidator.FixOne(Bad, "title", " ").svg).Title);
        // An empty <title>, or one nested below the root, still fails the check and gets a title of its own.
        foreach (var svg in new[] { Good.Replace("Ejemplo", ""), Good.Replace("<title>Ejemplo</title>", "<g><title>Ejemplo</title></g>") })
        {
            Assert.Equal("Mi Marca", BimiValidator.Validate(BimiValidator.FixOne(svg, "title", "Mi Marca").svg).Title);
            Assert.Equal("Mi Marca", BimiValidator.Validate(BimiValidator.Fix(svg, "Mi Marca").Svg).Title);
        }
    }

    [Fact]
    public void NonCorrectableIds_GiveTheirReason()
    {
        foreach (var (id, text) in new[] { ("forbidden:image", "vectorizarlo"), ("external", "referencia externa"),
                                           ("viewbox", "Falta el viewBox"), ("format", "solo admite formato vectorial"),
                                           ("wellformed", "mal armado"), ("root", "no es un SVG válido") })
        {
            Assert.False(BimiValidator.Correctable(id));
            Assert.Contains(text, BimiValidator.Reason(id));
        }
        Assert.False(BimiValidator.Correctable(null!));
        Assert.Equal("Este punto hay que ajustarlo manualmente.", BimiValidator.Reason("otro"));
    }

    [Fact]
    public void FixAll_MakesTheLogoCompliant()
    {
        var r = BimiValidator.FixAll(Bad.Replace("<image href=\"data:image/png;base64,AAAA\"/>", ""), "Mi Marca");
        var v = BimiValidator.Validate(r.Svg);
        Assert.True(v.Compliant, string.Join("\n", r.Manual));
        Assert.Empty(r.Manual);
        Assert.Equal("Mi Marca", v.Title);
        Assert.Equal("0 -50 200 200", v.ViewBox);
        Assert.Contains("fill=\"red\"", r.Svg);
    }

    [Fact]
    public void Fix_ListsAppliedAndManual()
    {
        var r = BimiValidator.Fix(Bad, "Mi Marca");
        Assert.Contains("Eliminado(s) <script>.", r.Applied);
        Assert.Contains("Quitados atributos x/y de <svg>.", r.Applied);
        Assert.Contains("Agregado <title>Mi Marca</title>.", r.Applied);
        Assert.Contains(r.Manual, m => m.Contains("<image>"));
        Assert.Contains(r.Manual, m => m.Contains("<style>"));
        Assert.DoesNotContain(r.Manual, m => m.Contains("<script>"));

        var all = BimiValidator.FixAll(Bad, "Mi Marca");
        Assert.Contains(all.Manual, m => m.Contains("<image>"));
        Assert.Equal("", BimiValidator.Fix("", "x").Svg);
    }
}
