/*
 * Checks whether text is a logo that BIMI can accept as SVG Tiny Portable/Secure, and repairs the
 * problems that can be repaired automatically. Validate first decodes a Base64 payload if there is
 * one and rejects other known formats. It then runs text checks and, when the XML parses, checks
 * on the element tree. Each check adds an entry to a BimiResult with a level and an id that
 * Correctable, Reason and FixOne understand. FixOne repairs one id at a time. Fix runs a fixed
 * series of text repairs, and FixAll then parses Fix's output and makes tree-level repairs. Both
 * end by validating again and listing the checks that still fail in Manual.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace CertTools
{
    /// <summary>
    /// Reglas que exige BIMI (perfil SVG Tiny 1.2 Portable/Secure): valida un logo SVG
    /// y corrige automáticamente los puntos que lo permiten.
    /// </summary>
    public static class BimiValidator
    {
        // Límites de PLS: umbral "muy pequeño" = 95; umbral de tamaño = 32768 bytes.
        private const int SizeLimitBytes = 32 * 1024;

        /// <summary>Identifica el formato binario por sus bytes mágicos (null si no es uno conocido).</summary>
        public static string DetectBinaryFormat(ReadOnlySpan<byte> raw)
        {
            // Each length guard keeps every indexed byte in range before that signature is
            // compared. The checks run in this order and the first match wins.
            if (raw.Length >= 8 && raw[0] == 0x89 && raw[1] == 0x50 && raw[2] == 0x4E && raw[3] == 0x47)
                return "PNG";
            if (raw.Length >= 3 && raw[0] == 0xFF && raw[1] == 0xD8 && raw[2] == 0xFF)
                return "JPEG / JPG";
            if (raw.Length >= 6 && raw[0] == 0x47 && raw[1] == 0x49 && raw[2] == 0x46 && raw[3] == 0x38)
                return "GIF";
            if (raw.Length >= 12
                && raw[0] == 0x52 && raw[1] == 0x49 && raw[2] == 0x46 && raw[3] == 0x46 // RIFF
                && raw[8] == 0x57 && raw[9] == 0x45 && raw[10] == 0x42 && raw[11] == 0x50) // WEBP
                return "WebP";
            if (raw.Length >= 2 && raw[0] == 0x42 && raw[1] == 0x4D)
                return "BMP";
            if (raw.Length >= 4 && raw[0] == 0x00 && raw[1] == 0x00 && raw[2] == 0x01 && raw[3] == 0x00)
                return "ICO";
            if (raw.Length >= 5 && raw[0] == 0x25 && raw[1] == 0x50 && raw[2] == 0x44 && raw[3] == 0x46 && raw[4] == 0x2D)
                return "PDF";
            if (raw.Length >= 2 && raw[0] == 0x1F && raw[1] == 0x8B)
                return "SVGZ / GZIP (SVG comprimido)";
            if (raw.Length >= 4 && raw[0] == 0x50 && raw[1] == 0x4B && raw[2] == 0x03 && raw[3] == 0x04)
                return "ZIP / archivo comprimido";
            // This signature is tested at bytes 4–7, not at the start, because those box-based
            // formats begin with a 4-byte length field.
            if (raw.Length >= 12 && raw[4] == 0x66 && raw[5] == 0x74 && raw[6] == 0x79 && raw[7] == 0x70) // ISO BMFF (HEIF/AVIF/MP4…)
                return "AVIF / HEIF / MP4";
            // A UTF-16 byte-order mark skips the zero-byte scan, since UTF-16 text holds zero
            // bytes as a matter of course.
            bool utf16 = raw.Length >= 2 && ((raw[0] == 0xFF && raw[1] == 0xFE) || (raw[0] == 0xFE && raw[1] == 0xFF));
            if (!utf16)
            {
                // Only the first 512 bytes (or fewer, if the input is shorter) are scanned. A
                // single zero byte among them is enough to label the content binary.
                int n = Math.Min(raw.Length, 512);
                for (int i = 0; i < n; i++)
                    if (raw[i] == 0x00) return "archivo binario";
            }
            // Null means no signature matched and no zero byte was seen, so the caller can keep
            // treating the bytes as possible text.
            return null;
        }

        /// <summary>Resultado de validar un formato que no es SVG.</summary>
        public static BimiResult ValidateUnsupportedFormat(string detectedFormat, string fileName = null)
        {
            var r = new BimiResult();
            // The message names the file when a name is given. Otherwise it describes the content,
            // as for pasted Base64.
            var label = string.IsNullOrWhiteSpace(fileName)
                ? "El contenido corresponde a formato " + detectedFormat
                : "El archivo «" + fileName + "» está en formato " + detectedFormat;
            // The "format" id is not in CorrectableIds, so Correctable reports it as manual-only.
            // Reason gives the advice for it.
            r.Add(BimiLevel.Fail, label + " — NO permitido en BIMI.", "format");
            r.Add(BimiLevel.Info, "Formatos permitidos por BIMI: ÚNICAMENTE gráfico vectorial SVG (.svg sin comprimir) bajo el perfil SVG Tiny Portable/Secure (SVG 1.2 tiny-ps). No se aceptan PNG, JPG, GIF, WebP, BMP, ICO, PDF, HTML ni SVGZ.");
            return r;
        }

        /// <summary>Valida un SVG completo (texto), siguiendo el orden de comprobaciones de PLS.</summary>
        public static BimiResult Validate(string input)
        {
            var r = new BimiResult();
            r.Add(BimiLevel.Info, "Intentando decodificar el contenido.");
            // Null becomes empty, and trimming lets every prefix test below see the first
            // meaningful character.
            var s = (input ?? "").Trim();

            // Data URIs that are not SVG are rejected at once. The MIME type is read between
            // "data:" (5 characters) and the first ';', e.g. "data:image/png;base64,…" gives semi
            // = 14 and mime "image/png". With no ';' the label becomes "no-SVG".
            if (s.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && !s.StartsWith("data:image/svg+xml", StringComparison.OrdinalIgnoreCase))
            {
                int semi = s.IndexOf(';');
                var mime = semi > 5 ? s.Substring(5, semi - 5).Trim() : "no-SVG";
                return ValidateUnsupportedFormat("Data URI (" + mime + ")");
            }

            string payload = s;
            // Everything after the first "base64," is taken as the payload. This covers SVG data
            // URIs and any other text carrying that marker.
            int bi = payload.IndexOf("base64,", StringComparison.OrdinalIgnoreCase);
            if (bi >= 0) payload = payload.Substring(bi + "base64,".Length).Trim();

            // Decoding is attempted only when the original text has no '<' at all, so real markup
            // is never mistaken for Base64.
            if (!s.Contains('<') && LooksBase64(payload))
            {
                try
                {
                    // Line breaks and spaces are removed the same way LooksBase64 removed them
                    // before it judged the payload.
                    var bytes = Convert.FromBase64String(payload.Replace("\r", "").Replace("\n", "").Replace(" ", ""));
                    // ¿El Base64 codifica otro formato (png/jpeg/…), no un SVG?
                    var binary = DetectBinaryFormat(bytes);
                    // Binary signatures are checked before text decoding, so a Base64 PNG or JPEG
                    // is reported by name rather than as a broken SVG.
                    if (binary != null) return ValidateUnsupportedFormat(binary + " en Base64");
                    // The bytes are read as UTF-8 and a leading byte-order mark character is
                    // dropped, so that the prefix test below can succeed.
                    var txt = new UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF').Trim();
                    // Only decoded text that looks like SVG replaces s. Anything else leaves s as
                    // the Base64 string, which later fails the "starts" check.
                    if (txt.StartsWith("<svg", StringComparison.OrdinalIgnoreCase) || txt.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase))
                    {
                        s = txt;
                        r.WasBase64 = true;
                        r.Add(BimiLevel.Ok, "Contenido Base64 decodificado correctamente.");
                    }
                }
                catch { /* base64 inválido: se sigue por la ruta normal */ }
            }

            // Si tras decodificar (o de entrada) no es SVG, clasifica otros formatos conocidos
            // (HTML, JSON o PEM), que no se admiten en ningún caso.
            if (!s.StartsWith("<svg", StringComparison.OrdinalIgnoreCase) &&
                !s.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase))
            {
                // These early returns only apply to text that does not look like SVG. Unrecognized
                // text goes on and fails the "starts" check instead.
                if (s.StartsWith("<!DOCTYPE html", StringComparison.OrdinalIgnoreCase) || s.StartsWith("<html", StringComparison.OrdinalIgnoreCase))
                    return ValidateUnsupportedFormat("HTML (página web)");
                if (s.StartsWith("{") || s.StartsWith("["))
                    return ValidateUnsupportedFormat("JSON / texto estructurado");
                if (s.StartsWith("-----BEGIN ", StringComparison.Ordinal))
                    return ValidateUnsupportedFormat("PEM (CSR / Certificado / Llave)");
            }

            // Svg holds the decoded, trimmed text. FixOne and Fix take this value, not the raw
            // input, as their working text. It is never set on the early returns above.
            r.Svg = s;
            // The size is counted as UTF-8 bytes of the working text, so multi-byte characters
            // count for more than one byte.
            r.ByteSize = Encoding.UTF8.GetByteCount(s);

            // This is re-evaluated on s because Base64 decoding above may have replaced it.
            bool startsSvg = s.StartsWith("<svg", StringComparison.OrdinalIgnoreCase) || s.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase);
            r.Add(startsSvg ? BimiLevel.Ok : BimiLevel.Fail, startsSvg ? "El contenido comienza con <svg> o <?xml>." : "El contenido NO comienza con <svg> o <?xml> (no es un SVG válido o está en otro formato).", "starts");

            // Declaración XML al inicio estricta: GlobalSign exige exactamente
            // <?xml version="1.0" encoding="UTF-8"?> (comillas dobles).
            bool xmlDeclOk = Regex.IsMatch(s, @"^<\?xml\s+version\s*=\s*[""']1\.0[""']\s+encoding\s*=\s*[""']utf-8[""']\s*\?>", RegexOptions.IgnoreCase);
            // The regex above accepts either quote style and any letter case of utf-8. This flag
            // only decides which failure message to show: a wrong declaration or a missing one.
            bool startsXmlDecl = s.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase);
            r.Add(xmlDeclOk ? BimiLevel.Ok : BimiLevel.Fail,
                  xmlDeclOk
                      ? "Comienza con la declaración XML correcta (<?xml version=\"1.0\" encoding=\"UTF-8\"?>)."
                      : startsXmlDecl
                          ? "La declaración XML del inicio no es la correcta: debe ser <?xml version=\"1.0\" encoding=\"UTF-8\"?> (lo exigen BIMI/VMC, p. ej. GlobalSign)."
                          : "Falta la declaración XML al inicio: debe empezar con <?xml version=\"1.0\" encoding=\"UTF-8\"?> (lo exigen BIMI/VMC, p. ej. GlobalSign).",
                  "xmldecl");

            // Carriage returns are a warning, not a failure. Fix and FixOne("crlf") turn them into
            // LF.
            bool cr = s.Contains('\r');
            r.Add(cr ? BimiLevel.Warn : BimiLevel.Ok, cr ? "Se detectaron saltos de línea CR (se recomienda usar solo LF)." : "Sin saltos de línea CR.", "crlf");

            // This is a case-insensitive substring search, so a DOCTYPE anywhere in the text is
            // reported, not just at the top.
            bool doc = s.Contains("<!DOCTYPE", StringComparison.OrdinalIgnoreCase);
            r.Add(doc ? BimiLevel.Fail : BimiLevel.Ok, doc ? "Contiene <!DOCTYPE> / DTD (no permitido en SVG P/S)." : "No contiene <!DOCTYPE> / DTD.", "doctype");

            // Si el XML está mal formado no se puede analizar el árbol,
            // así que las reglas de elementos no se evalúan.
            XDocument xdoc = null;
            try
            {
                // DTDs are ignored, no external resolver is used, and entity expansion is capped
                // at 1024 characters. FixStructuralOne and FixAll parse with the same settings.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, MaxCharactersFromEntities = 1024 };
                using (var sr = new StringReader(s))
                using (var xr = XmlReader.Create(sr, settings))
                    xdoc = XDocument.Load(xr);
            }
            catch (Exception ex)
            {
                // Only the first line of the parser message is kept, so the entry stays on one
                // line.
                r.Add(BimiLevel.Fail, "El SVG está mal armado (XML mal formado): " + ex.Message.Split('\n')[0], "wellformed");
            }

            // When parsing failed, xdoc is null and every tree check is skipped. The size check
            // below still runs.
            var root = xdoc?.Root;
            if (root != null)
            {
                // The root's local name is compared case-insensitively here. Its namespace is
                // checked separately below, with an exact match.
                bool rootIsSvg = root.Name.LocalName.Equals("svg", StringComparison.OrdinalIgnoreCase);
                r.Add(rootIsSvg ? BimiLevel.Ok : BimiLevel.Fail, rootIsSvg ? "El elemento raíz es <svg>." : "El elemento raíz NO es <svg>.", "root");
                bool nsOk = root.Name.NamespaceName == "http://www.w3.org/2000/svg";
                // A missing SVG namespace is only a warning, though FixOne and Fix can add it.
                r.Add(nsOk ? BimiLevel.Ok : BimiLevel.Warn, nsOk ? "Declara el namespace SVG (http://www.w3.org/2000/svg)." : "No declara el namespace SVG estándar.", "namespace");

                // The value must be exactly "1.2" as a string. A differing value is echoed in the
                // message, e.g. "(tiene \"1.1\")".
                string ver = (string)root.Attribute("version");
                r.Add(ver == "1.2" ? BimiLevel.Ok : BimiLevel.Fail, ver == "1.2" ? "Tiene el atributo requerido version=\"1.2\" en <svg>." : "Falta el atributo requerido version=\"1.2\" en <svg>" + (ver != null ? " (tiene \"" + ver + "\")." : "."), "version");
                string bp = (string)root.Attribute("baseProfile");
                r.Add(bp == "tiny-ps" ? BimiLevel.Ok : BimiLevel.Fail, bp == "tiny-ps" ? "Tiene el atributo requerido baseProfile=\"tiny-ps\" en <svg>." : "Falta el atributo requerido baseProfile=\"tiny-ps\" en <svg>" + (bp != null ? " (tiene \"" + bp + "\")." : "."), "baseprofile");

                // Only direct children of the root are searched, and the first one named title (in
                // any case) is used.
                var title = root.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("title", StringComparison.OrdinalIgnoreCase));
                var titleText = (title?.Value ?? "").Trim();
                // A title holding only whitespace counts as missing.
                if (title != null && titleText.Length > 0)
                {
                    r.Title = titleText;
                    r.Add(BimiLevel.Ok, "Tiene un <title> no vacío como hijo directo de <svg>: «" + titleText + "».", "title");
                    var firstChild = root.Elements().FirstOrDefault();
                    // Elements() skips text and comments, so this compares the title against the
                    // first child element only.
                    if (firstChild != null && !ReferenceEquals(firstChild, title))
                        r.Add(BimiLevel.Warn, "El <title> no es el PRIMER hijo de <svg> (se recomienda que lo sea).");
                }
                else
                {
                    r.Add(BimiLevel.Fail, "Falta un elemento <title> no vacío como hijo directo de <svg>.", "title");
                }

                // Names are collected from the whole tree, the root included. Distinct with the
                // same ignore-case comparer reports "style" and "Style" once.
                var forbidden = root.DescendantsAndSelf()
                    .Select(e => e.Name.LocalName)
                    .Where(n => Forbidden.Contains(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (forbidden.Count == 0)
                    r.Add(BimiLevel.Ok, "No contiene elementos prohibidos (script, a, image, style, filter, animación…).");
                else foreach (var (id, label) in forbidden.Select(ForbiddenInfo).GroupBy(x => x.id).Select(g => g.First()))
                    r.Add(BimiLevel.Fail, "Contiene el elemento no permitido " + label + ".", id);

                bool hasEvents = false, hasExternal = false;
                foreach (var el in root.DescendantsAndSelf())
                    foreach (var a in el.Attributes())
                    {
                        // Any attribute whose local name begins with "on", in any case, counts as
                        // an event handler.
                        var n = a.Name.LocalName;
                        if (n.StartsWith("on", StringComparison.OrdinalIgnoreCase)) hasEvents = true;
                        // The local name is used, so both plain href and xlink:href are examined.
                        if (n.Equals("href", StringComparison.OrdinalIgnoreCase))
                        {
                            var v = a.Value.Trim();
                            // Absolute http/https links, protocol-relative "//" links and data:
                            // URIs count as external. Fragment references such as "#grad1" pass.
                            if (v.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || v.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || v.StartsWith("//") || v.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) hasExternal = true;
                        }
                    }
                r.Add(hasEvents ? BimiLevel.Fail : BimiLevel.Ok, hasEvents ? "Contiene atributos de evento (onload/onclick…), no permitidos." : "Sin atributos de evento (onload/onclick…).", "events");
                r.Add(hasExternal ? BimiLevel.Fail : BimiLevel.Ok, hasExternal ? "Contiene referencias externas o embebidas (href http/https/data), no permitidas." : "Sin referencias externas (href).", "external");

                // Only the root's own x/y attributes matter here. Nested elements may keep theirs.
                bool xyStray = root.Attribute("x") != null || root.Attribute("y") != null;
                r.Add(xyStray ? BimiLevel.Fail : BimiLevel.Ok, xyStray ? "El <svg> raíz tiene atributos x/y (no permitidos)." : "El <svg> raíz no tiene atributos x/y.", "xy");

                bool hasWH = root.Attribute("width") != null || root.Attribute("height") != null;
                // Width and height are informational only and never affect the result.
                r.Add(BimiLevel.Info, hasWH ? "El <svg> declara width/height (el tamaño real lo define el viewBox)." : "El <svg> no declara width/height (aceptable; el tamaño lo define el viewBox).");

                string vb = (string)root.Attribute("viewBox");
                if (string.IsNullOrWhiteSpace(vb)) r.Add(BimiLevel.Fail, "Falta el atributo viewBox en <svg> (requerido).", "viewbox");
                else
                {
                    r.ViewBox = vb.Trim();
                    r.Add(BimiLevel.Ok, "El <svg> tiene atributo viewBox.");
                    // viewBox values may be separated by whitespace or commas, e.g. "0,0,512,512"
                    // gives four parts.
                    var p = vb.Split(new[] { ' ', '\t', '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    // Only width and height (parts 2 and 3) are parsed here, and both must be
                    // positive. Any other shape gets the warning below instead of the square and
                    // size checks.
                    if (p.Length == 4 && double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var vw) && double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var vh) && vw > 0 && vh > 0)
                    {
                        // "Square" allows a difference under 0.01, the same tolerance
                        // MakeSquareViewBox uses, so 100×100.005 passes.
                        bool sq = Math.Abs(vw - vh) < 0.01;
                        r.Add(sq ? BimiLevel.Ok : BimiLevel.Fail, sq ? $"La relación de aspecto del viewBox es cuadrada ({Trim(vw)}×{Trim(vh)})." : $"La relación de aspecto del viewBox NO es cuadrada ({Trim(vw)}×{Trim(vh)}); BIMI requiere cuadrado.", "viewbox-square");
                        // Both sides must be strictly greater than 95: 96×96 passes, while 95×95
                        // only warns.
                        bool dimsOk = vw > 95 && vh > 95;
                        r.Add(dimsOk ? BimiLevel.Ok : BimiLevel.Warn, dimsOk ? $"Las dimensiones del viewBox ({Trim(vw)}×{Trim(vh)}) son mayores a 95." : $"Las dimensiones del viewBox ({Trim(vw)}×{Trim(vh)}) son pequeñas (se recomienda >95).", "viewbox-dims");
                    }
                    else r.Add(BimiLevel.Warn, "No se pudo interpretar el viewBox (se esperan 4 números: min-x min-y ancho alto).");
                }
            }

            // The limit is inclusive: 32768 bytes passes and 32769 fails.
            bool sizeOk = r.ByteSize <= SizeLimitBytes;
            r.Add(sizeOk ? BimiLevel.Ok : BimiLevel.Fail, $"Tamaño: {r.ByteSize:N0} bytes (~{r.ByteSize / 1024.0:0.00} KB). " + (sizeOk ? "Dentro del límite de 32 KB." : "SUPERA el límite típico de 32 KB."), "size");

            return r;
        }

        private static (string id, string label) ForbiddenInfo(string el)
        {
            // Lower-casing makes the ids match CorrectableIds and the case labels in FixOne, e.g.
            // foreignObject becomes "forbidden:foreignobject". The label keeps the original
            // spelling.
            string lower = el.ToLowerInvariant();
            if (lower == "animate" || lower == "animatetransform" || lower == "animatemotion" || lower == "animatecolor" || lower == "set" || lower == "discard")
                return ("forbidden:animate", "de animación (<animate>/<set>…)");
            return ("forbidden:" + lower, "<" + el + ">");
        }

        /// <summary>
        /// A null id is never correctable. The set ignores case.
        /// </summary>
        public static bool Correctable(string id) => id != null && CorrectableIds.Contains(id);
        /// <summary>
        /// Only the title repair needs brand text from the caller, to write inside the new title
        /// element.
        /// </summary>
        public static bool NeedsBrand(string id) => id == "title";

        /// <summary>
        /// This maps a check id to advice for manual work. "starts" and "root" share one message,
        /// and any other id gets the generic text.
        /// </summary>
        public static string Reason(string id)
        {
            string msg;
            switch (id)
            {
                case "format": msg = "BIMI solo admite formato vectorial SVG (.svg sin comprimir, perfil SVG Tiny 1.2 Portable/Secure). No se permiten PNG, JPG, GIF, WebP, BMP, ICO, PDF, HTML ni SVGZ. Exporta el logo como vector puro .svg."; break;
                case "wellformed": msg = "El SVG está mal armado (XML mal formado: faltan etiquetas de cierre como </svg>, hay comillas sin cerrar o sintaxis rota). Revisa el XML o vuelve a exportarlo como .svg desde Illustrator / Inkscape."; break;
                case "starts": case "root": msg = "El contenido no es un SVG válido (BIMI solo acepta archivos .svg con raíz <svg>, o su Base64). No admite otros formatos."; break;
                case "forbidden:image": msg = "El logo es (o contiene) una imagen raster. BIMI exige vector puro: hay que vectorizarlo en un editor (Inkscape «Vectorizar mapa de bits» o Illustrator «Image Trace»)."; break;
                case "external": msg = "Tiene una imagen embebida o una referencia externa. No se puede inline-ar sin violar BIMI; requiere rediseño en vector."; break;
                case "viewbox": msg = "Falta el viewBox y no se puede inventar. Agrégalo en un editor con las dimensiones reales del logo."; break;
                case "viewbox-dims": msg = "El sistema de coordenadas es muy pequeño; conviene rehacer el logo con un viewBox mayor."; break;
                default: msg = "Este punto hay que ajustarlo manualmente."; break;
            }
            return msg;
        }

        public static (string svg, string change) FixOne(string input, string id, string brand)
        {
            // Running Validate first means Base64 or data-URI input is decoded and trimmed before
            // editing. When nothing changes, the text returned is that decoded text with an empty
            // change string.
            var text = Validate(input).Svg;
            // Validate leaves Svg unset when it returned early for a non-SVG format, so there is
            // nothing to edit.
            if (string.IsNullOrEmpty(text)) return (text, "");
            switch (id)
            {
                case "xmldecl":
                {
                    // This matches any leading XML declaration. If it is already exactly the
                    // canonical one it is kept; e.g. <?xml version='1.0'?> gets replaced.
                    var mX = Regex.Match(text, @"^\s*<\?xml[^>]*\?>", RegexOptions.IgnoreCase);
                    if (mX.Success)
                    {
                        if (mX.Value.Trim() == @"<?xml version=""1.0"" encoding=""UTF-8""?>") return (text, "");
                        // Line breaks after the old declaration are dropped, so exactly one "\n"
                        // follows the new one.
                        var rest = text.Substring(mX.Index + mX.Length).TrimStart('\r', '\n');
                        return (@"<?xml version=""1.0"" encoding=""UTF-8""?>" + "\n" + rest, "se normalizó la declaración a <?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                    }
                    // With no declaration present, the canonical one is put in front of the whole
                    // text.
                    return (@"<?xml version=""1.0"" encoding=""UTF-8""?>" + "\n" + text, "se agregó la declaración <?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                }
                case "crlf":
                    if (!text.Contains('\r')) return (text, "");
                    // CRLF pairs are replaced before lone CRs, so "\r\n" becomes a single "\n"
                    // rather than two.
                    return (text.Replace("\r\n", "\n").Replace("\r", "\n"), "saltos CRLF → LF");
                case "doctype":
                {
                    // This matches a DOCTYPE with an optional bracketed internal subset, as long
                    // as that subset holds no ']'.
                    var re = new Regex(@"<!DOCTYPE[^>\[]*(\[[^\]]*\])?\s*>", RegexOptions.IgnoreCase);
                    if (!re.IsMatch(text)) return (text, "");
                    return (re.Replace(text, ""), "se quitó <!DOCTYPE>");
                }
                case "events":
                {
                    // This removes each whitespace-led on*="…" or on*='…' attribute in the text.
                    // Unquoted values are not matched.
                    var reE = new Regex("\\s+on[a-zA-Z]+\\s*=\\s*(\"[^\"]*\"|'[^']*')", RegexOptions.IgnoreCase);
                    if (!reE.IsMatch(text)) return (text, "");
                    return (reE.Replace(text, ""), "se quitaron atributos de evento on*");
                }
                case "forbidden:script":
                {
                    // A paired script is matched lazily, up to its first closing tag, or else as a
                    // self-closing tag.
                    var re = new Regex(@"<script\b[\s\S]*?</script\s*>|<script\b[^>]*/>", RegexOptions.IgnoreCase);
                    if (!re.IsMatch(text)) return (text, "");
                    return (re.Replace(text, ""), "se quitó <script>");
                }
                case "forbidden:animate":
                {
                    var changed = false;
                    // The \b after each name keeps "<animate" from matching "<animateTransform",
                    // so each name removes only its own elements.
                    foreach (var n in new[] { "animate", "animateTransform", "animateMotion", "animateColor", "set", "discard" })
                    {
                        var re = new Regex("<" + n + @"\b[\s\S]*?</" + n + @"\s*>|<" + n + @"\b[^>]*/>", RegexOptions.IgnoreCase);
                        if (re.IsMatch(text)) { text = re.Replace(text, ""); changed = true; }
                    }
                    return changed ? (text, "se quitó la animación") : (text, "");
                }
                // These four ids only edit the opening <svg> tag.
                case "version": case "baseprofile": case "namespace": case "xy":
                    return FixSvgOpenTag(text, id);
                case "title":
                {
                    // Nothing is done if some title tag exists and Validate's title check passes
                    // on the current text.
                    if (Regex.IsMatch(text, @"<title\b", RegexOptions.IgnoreCase) && !TitleFails(text)) return (text, "");
                    int svgIdx = text.IndexOf("<svg", StringComparison.OrdinalIgnoreCase);
                    if (svgIdx < 0) return (text, "");
                    // IndexOf returns -1 when there is no '>', which this test catches.
                    int gt = text.IndexOf('>', svgIdx);
                    if (gt < svgIdx) return (text, "");
                    // "Marca" is used when no brand text is given.
                    string b = string.IsNullOrWhiteSpace(brand) ? "Marca" : brand.Trim();
                    // The title goes straight after the <svg> open tag, so it becomes the first
                    // child. Escape turns XML special characters in the brand into entities, while
                    // the change message shows the raw brand.
                    text = text.Substring(0, gt + 1) + "\n  <title>" + System.Security.SecurityElement.Escape(b) + "</title>" + text.Substring(gt + 1);
                    return (text, "se agregó <title>" + b + "</title>");
                }
                // These ids need the parsed element tree, so FixStructuralOne handles them.
                case "size":
                case "forbidden:filter": case "forbidden:iframe": case "forbidden:cursor":
                case "forbidden:a": case "forbidden:style": case "forbidden:audio": case "forbidden:video":
                case "forbidden:foreignobject": case "viewbox-square":
                    return FixStructuralOne(text, id);
                // Ids such as "viewbox", "external", "root" or "forbidden:image" are not repaired
                // and come back unchanged. They are also absent from CorrectableIds.
                default:
                    return (text, "");
            }
        }

        private static (string svg, string change) FixSvgOpenTag(string s, string id)
        {
            // The tag runs from the first "<svg" (in any case) to the next '>'.
            int iSvg = s.IndexOf("<svg", StringComparison.OrdinalIgnoreCase);
            if (iSvg < 0) return (s, "");
            int gt = s.IndexOf('>', iSvg);
            if (gt < iSvg) return (s, "");
            var tag = s.Substring(iSvg, gt - iSvg + 1);
            string changed = "";
            if (id == "xy")
            {
                var orig = tag;
                // Each pattern needs whitespace before the name and allows only optional space
                // before '='. This keeps names such as xmlns or xml:space from matching.
                tag = Regex.Replace(tag, @"\s+x\s*=\s*(""[^""]*""|'[^']*')", "", RegexOptions.IgnoreCase);
                tag = Regex.Replace(tag, @"\s+y\s*=\s*(""[^""]*""|'[^']*')", "", RegexOptions.IgnoreCase);
                if (tag != orig) changed = "se quitaron x/y del <svg>";
            }
            else if (id == "namespace")
            {
                // The namespace is only added when no default xmlns attribute exists. An existing
                // one with another value is left alone.
                if (!Regex.IsMatch(tag, @"\sxmlns\s*=", RegexOptions.IgnoreCase))
                { tag = InsertSvgAttr(tag, "xmlns=\"http://www.w3.org/2000/svg\""); changed = "se agregó el namespace SVG"; }
            }
            else if (id == "version")
            {
                // Group 2 captures a double-quoted value and group 3 a single-quoted one. E.g.
                // version='1.1' gives cur "1.1", which is swapped for version="1.2" in place.
                var mV = Regex.Match(tag, @"\sversion\s*=\s*(""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase);
                if (!mV.Success) { tag = InsertSvgAttr(tag, "version=\"1.2\""); changed = "se agregó version=\"1.2\""; }
                else
                {
                    var cur = mV.Groups[2].Success ? mV.Groups[2].Value : mV.Groups[3].Value;
                    // The match starts with the whitespace before the name, so the replacement
                    // adds back one leading space.
                    if (cur != "1.2") { tag = tag.Remove(mV.Index, mV.Length).Insert(mV.Index, " version=\"1.2\""); changed = "version «" + cur + "» → «1.2»"; }
                }
            }
            else if (id == "baseprofile")
            {
                var mP = Regex.Match(tag, @"\sbaseProfile\s*=\s*(""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase);
                if (!mP.Success) { tag = InsertSvgAttr(tag, "baseProfile=\"tiny-ps\""); changed = "se agregó baseProfile=\"tiny-ps\""; }
                else
                {
                    var cur = mP.Groups[2].Success ? mP.Groups[2].Value : mP.Groups[3].Value;
                    if (cur != "tiny-ps") { tag = tag.Remove(mP.Index, mP.Length).Insert(mP.Index, " baseProfile=\"tiny-ps\""); changed = "baseProfile «" + cur + "» → «tiny-ps»"; }
                }
            }
            // An empty change means the tag was already right. The input is then returned as it
            // was.
            if (changed == "") return (s, "");
            // The edited tag is put back between the text before "<svg" and the text after the old
            // '>'.
            return (s.Substring(0, iSvg) + tag + s.Substring(gt + 1), changed);
        }

        private static (string svg, string change) FixStructuralOne(string s, string id)
        {
            XDocument xdoc;
            // Text that does not parse cannot be edited as a tree, so the input comes back
            // unchanged with an empty change.
            try
            {
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, MaxCharactersFromEntities = 1024 };
                using (var sr = new StringReader(s))
                using (var xr = XmlReader.Create(sr, settings))
                    xdoc = XDocument.Load(xr);
            }
            catch { return (s, ""); }
            var root = xdoc.Root;
            var change = "";
            if (id == "forbidden:style")
            {
                // style attributes are inlined before <style> rules. Rules only fill attributes
                // that are missing, so the element's own declarations win.
                int a1 = InlineStyleAttributes(root);
                int a2 = InlineStyleElements(root, out bool left);
                // When left is true, some CSS could not be turned into attributes and a <style>
                // element is still there.
                if (a2 > 0 || a1 > 0) change = left ? "CSS pasado a atributos (quedó CSS complejo)" : "CSS de <style> pasado a atributos";
            }
            else if (id == "forbidden:a")
            {
                // The list is built first so that replacing elements does not disturb the query
                // while it runs.
                var anchors = root.Descendants().Where(e => e.Name.LocalName.Equals("a", StringComparison.OrdinalIgnoreCase)).ToList();
                if (anchors.Count > 0)
                {
                    // Each <a> is replaced by its own child nodes, so the linked artwork stays
                    // where it was.
                    foreach (var a in anchors) a.ReplaceWith(a.Nodes().ToArray());
                    change = $"se desenvolvió {anchors.Count} <a>";
                }
            }
            else if (id == "forbidden:filter")
            {
                var filters = root.Descendants().Where(e => e.Name.LocalName.Equals("filter", StringComparison.OrdinalIgnoreCase)).ToList();
                // Stray filter= attributes alone are enough to trigger removal, even with no
                // <filter> element present.
                bool hasRef = root.DescendantsAndSelf().Any(e => e.Attribute("filter") != null);
                if (filters.Count > 0 || hasRef)
                {
                    foreach (var f in filters) f.Remove();
                    foreach (var el in root.DescendantsAndSelf()) el.Attribute("filter")?.Remove();
                    change = "se quitó <filter>";
                }
            }
            else if (id == "forbidden:audio" || id == "forbidden:video" || id == "forbidden:iframe" || id == "forbidden:cursor" || id == "forbidden:foreignobject")
            {
                // The tag comes from the lower-case id and is compared ignoring case, so
                // "foreignobject" still finds foreignObject.
                var tag = id.Substring("forbidden:".Length);
                var rm = root.Descendants().Where(e => e.Name.LocalName.Equals(tag, StringComparison.OrdinalIgnoreCase)).ToList();
                if (rm.Count > 0) { foreach (var e in rm) e.Remove(); change = "se quitó <" + tag + ">"; }
            }
            else if (id == "viewbox-square")
            {
                if (MakeSquareViewBox(root, out var dimsInfo)) change = "viewBox → cuadrado " + dimsInfo + " (relleno)";
            }
            else if (id == "size")
            {
                // The size repair removes comments, editor data and layout whitespace, and keeps
                // the result only if it is smaller in UTF-8 bytes.
                var oldSize = Encoding.UTF8.GetByteCount(s);
                foreach (var c in xdoc.DescendantNodes().OfType<XComment>().ToList()) c.Remove();
                StripEditorCruft(root);
                // Whitespace-only text nodes are kept inside text-bearing elements, where the
                // spaces can be part of the content.
                foreach (var t in xdoc.DescendantNodes().OfType<XText>().Where(t => string.IsNullOrWhiteSpace(t.Value) && t.Parent != null && !IsTextual(t.Parent.Name.LocalName)).ToList()) t.Remove();
                // root.ToString serializes only the root element, so the canonical declaration is
                // added back by hand.
                var minified = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + root.ToString(SaveOptions.DisableFormatting);
                var newSize = Encoding.UTF8.GetByteCount(minified);
                return newSize < oldSize
                    ? (minified, $"minificado: {oldSize:N0} → {newSize:N0} bytes")
                    : (s, "");
            }
            if (change == "") return (s, "");
            // Any tree repair re-serializes the whole document without indentation, so the layout
            // of untouched parts changes as well.
            return ("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + root.ToString(SaveOptions.DisableFormatting), change);
        }

        public static BimiFixResult Fix(string input, string brandTitle)
        {
            // The text steps run in a fixed order: line breaks, DOCTYPE, scripts, animations,
            // events, the <svg> tag, then title. The XML declaration is not touched here; FixAll
            // writes the canonical one when it re-serializes.
            var r = new BimiFixResult();
            var text = Validate(input).Svg;
            // Input that Validate rejected as another format gives an empty Svg and no repairs.
            if (string.IsNullOrEmpty(text)) { r.Svg = ""; return r; }

            if (text.Contains('\r')) { text = text.Replace("\r\n", "\n").Replace("\r", "\n"); r.Applied.Add("Saltos de línea CRLF → LF."); }

            var reDoc = new Regex(@"<!DOCTYPE[^>\[]*(\[[^\]]*\])?\s*>", RegexOptions.IgnoreCase);
            if (reDoc.IsMatch(text)) { text = reDoc.Replace(text, ""); r.Applied.Add("Eliminado <!DOCTYPE> / DTD."); }

            var reScript = new Regex(@"<script\b[\s\S]*?</script\s*>|<script\b[^>]*/>", RegexOptions.IgnoreCase);
            if (reScript.IsMatch(text)) { text = reScript.Replace(text, ""); r.Applied.Add("Eliminado(s) <script>."); }

            foreach (var n in new[] { "animate", "animateTransform", "animateMotion", "animateColor", "set", "discard" })
            {
                var re = new Regex("<" + n + @"\b[\s\S]*?</" + n + @"\s*>|<" + n + @"\b[^>]*/>", RegexOptions.IgnoreCase);
                // Each animation element type that was removed gets its own entry in Applied.
                if (re.IsMatch(text)) { text = re.Replace(text, ""); r.Applied.Add("Eliminado(s) <" + n + "> (animación)."); }
            }

            var reEvt = new Regex("\\s+on[a-zA-Z]+\\s*=\\s*(\"[^\"]*\"|'[^']*')", RegexOptions.IgnoreCase);
            if (reEvt.IsMatch(text)) { text = reEvt.Replace(text, ""); r.Applied.Add("Eliminados atributos de evento (onload/onclick…)."); }

            int iSvg = text.IndexOf("<svg", StringComparison.OrdinalIgnoreCase);
            if (iSvg >= 0)
            {
                int gt = text.IndexOf('>', iSvg);
                // This requires a '>' after "<svg". A missing one (-1) skips every tag and title
                // step.
                if (gt > iSvg)
                {
                    var tag = text.Substring(iSvg, gt - iSvg + 1);
                    var origTag = tag;
                    // These are the same x/y patterns as FixSvgOpenTag, applied to the same tag
                    // span.
                    tag = Regex.Replace(tag, @"\s+x\s*=\s*(""[^""]*""|'[^']*')", "", RegexOptions.IgnoreCase);
                    tag = Regex.Replace(tag, @"\s+y\s*=\s*(""[^""]*""|'[^']*')", "", RegexOptions.IgnoreCase);
                    if (tag != origTag) r.Applied.Add("Quitados atributos x/y de <svg>.");
                    // Any quoted value of exactly 1.2 counts as correct. Anything else is replaced
                    // where it stands.
                    var mV = Regex.Match(tag, @"\sversion\s*=\s*(""[^""]*""|'[^']*')", RegexOptions.IgnoreCase);
                    if (!mV.Success) { tag = InsertSvgAttr(tag, "version=\"1.2\""); r.Applied.Add("Agregado version=\"1.2\"."); }
                    else if (!Regex.IsMatch(mV.Value, "[\"']1\\.2[\"']")) { tag = tag.Remove(mV.Index, mV.Length).Insert(mV.Index, " version=\"1.2\""); r.Applied.Add("Corregido version → \"1.2\"."); }
                    var mP = Regex.Match(tag, @"\sbaseProfile\s*=\s*(""[^""]*""|'[^']*')", RegexOptions.IgnoreCase);
                    if (!mP.Success) { tag = InsertSvgAttr(tag, "baseProfile=\"tiny-ps\""); r.Applied.Add("Agregado baseProfile=\"tiny-ps\"."); }
                    else if (!Regex.IsMatch(mP.Value, "[\"']tiny-ps[\"']")) { tag = tag.Remove(mP.Index, mP.Length).Insert(mP.Index, " baseProfile=\"tiny-ps\""); r.Applied.Add("Corregido baseProfile → \"tiny-ps\"."); }
                    // The namespace is added only when there is no default xmlns attribute at all.
                    if (!Regex.IsMatch(tag, @"\sxmlns\s*=", RegexOptions.IgnoreCase)) { tag = InsertSvgAttr(tag, "xmlns=\"http://www.w3.org/2000/svg\""); r.Applied.Add("Agregado el namespace SVG."); }
                    // The attributes are edited on the tag copy and put back into the text in one
                    // splice.
                    text = text.Substring(0, iSvg) + tag + text.Substring(gt + 1);
                    // The tag's length changed, so gt is moved to its new closing '>'. E.g. adding
                    // ` version="1.2"` (14 characters) moves it 14 places right.
                    gt = iSvg + tag.Length - 1;
                    // TitleFails validates the whole current text, so a title that exists but is
                    // empty, or is not a direct child of the root, is also replaced by a new first
                    // child.
                    if (!Regex.IsMatch(text, @"<title\b", RegexOptions.IgnoreCase) || TitleFails(text))
                    {
                        var brand = string.IsNullOrWhiteSpace(brandTitle) ? "Marca" : brandTitle.Trim();
                        // The brand is escaped for XML inside the element, while the Applied entry
                        // shows it raw.
                        var t = "\n  <title>" + System.Security.SecurityElement.Escape(brand) + "</title>";
                        text = text.Substring(0, gt + 1) + t + text.Substring(gt + 1);
                        r.Applied.Add("Agregado <title>" + brand + "</title>.");
                    }
                }
            }

            r.Svg = text;
            // Validating again turns each check that still fails into a manual task, including
            // ones this text pass does not handle, such as the XML declaration.
            foreach (var c in Validate(text).Checks.Where(c => c.Level == BimiLevel.Fail))
                r.Manual.Add(c.Text);
            return r;
        }

        /// <summary>
        /// This puts the attribute straight after the first four characters, which is correct
        /// because every caller passes a tag starting with "&lt;svg". E.g. "&lt;svg viewBox=…&gt;"
        /// becomes `&lt;svg version="1.2" viewBox=…&gt;`.
        /// </summary>
        private static string InsertSvgAttr(string openTag, string attr)
            => openTag.Substring(0, 4) + " " + attr + openTag.Substring(4);

        // A <title> that is empty or not a direct child of <svg> fails the check as a missing one
        // does; a new one then goes first under <svg>, where Validate reads it.
        private static bool TitleFails(string svg)
            => Validate(svg).Checks.Any(c => c.Id == "title" && c.Level == BimiLevel.Fail);

        public static BimiFixResult FixAll(string input, string brandTitle)
        {
            // Fix's text repairs come first. This method then adds tree-level repairs on top of
            // its result.
            var r = Fix(input, brandTitle);
            var text = r.Svg;
            if (string.IsNullOrEmpty(text)) return r;

            XDocument xdoc;
            try
            {
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null, MaxCharactersFromEntities = 1024 };
                using (var sr = new StringReader(text))
                using (var xr = XmlReader.Create(sr, settings))
                    xdoc = XDocument.Load(xr);
            }
            catch
            {
                // When Fix's output does not parse, its Applied list is kept and Manual is
                // replaced by this single message.
                r.Manual.Clear();
                r.Manual.Add("El SVG no es XML bien formado; no se pudo aplicar la corrección avanzada.");
                return r;
            }
            var root = xdoc.Root;

            var comments = xdoc.DescendantNodes().OfType<XComment>().ToList();
            // Comments anywhere in the document are counted and removed, including any outside the
            // root.
            if (comments.Count > 0) { foreach (var c in comments) c.Remove(); r.Applied.Add($"Eliminados {comments.Count} comentario(s)."); }

            // Editor data is removed before CSS inlining, so attributes from editor namespaces are
            // not carried along.
            if (StripEditorCruft(root)) r.Applied.Add("Eliminados metadatos de editor y <metadata>.");

            // Inline style attributes go first because style-element rules never overwrite an
            // attribute that already exists.
            int inlinedAttr = InlineStyleAttributes(root);
            if (inlinedAttr > 0) r.Applied.Add($"Convertido style=\"…\" a atributos en {inlinedAttr} elemento(s).");

            int inlinedStyle = InlineStyleElements(root, out bool styleLeft);
            if (inlinedStyle > 0) r.Applied.Add($"CSS de <style> pasado a atributos inline ({inlinedStyle} regla(s))." + (styleLeft ? " (quedó CSS complejo sin inline-ar)." : ""));

            // Links are unwrapped, not deleted, so their shapes stay in the logo.
            var anchors = root.Descendants().Where(e => e.Name.LocalName.Equals("a", StringComparison.OrdinalIgnoreCase)).ToList();
            if (anchors.Count > 0) { foreach (var a in anchors) a.ReplaceWith(a.Nodes().ToArray()); r.Applied.Add($"Quitado(s) {anchors.Count} enlace(s) <a> (desenvueltos)."); }

            var filters = root.Descendants().Where(e => e.Name.LocalName.Equals("filter", StringComparison.OrdinalIgnoreCase)).ToList();
            // Besides the filter elements, any element with a filter= attribute triggers the step,
            // and all such attributes are removed.
            bool filterRef = root.DescendantsAndSelf().Any(e => e.Attribute("filter") != null);
            if (filters.Count > 0 || filterRef)
            {
                foreach (var f in filters) f.Remove();
                foreach (var el in root.DescendantsAndSelf()) el.Attribute("filter")?.Remove();
                r.Applied.Add("Eliminados <filter> y referencias filter= (puede cambiar el aspecto).");
            }

            // This runs after the other edits and changes only the root's viewBox and any
            // width/height it has.
            if (MakeSquareViewBox(root, out var squareInfo))
                r.Applied.Add("viewBox ajustado a cuadrado por relleno (" + squareInfo + ").");

            // This is the same whitespace pruning as the size repair. Text elements keep their
            // whitespace.
            foreach (var t in xdoc.DescendantNodes().OfType<XText>().Where(t => string.IsNullOrWhiteSpace(t.Value) && t.Parent != null && !IsTextual(t.Parent.Name.LocalName)).ToList()) t.Remove();

            // Serializing the root without formatting, with the canonical declaration in front, is
            // also what fixes a missing or wrong XML declaration.
            var newText = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + root.ToString(SaveOptions.DisableFormatting);
            r.Svg = newText;
            // The manual list is rebuilt from scratch, because Fix's list described the text
            // before these tree repairs.
            r.Manual.Clear();
            foreach (var c in Validate(newText).Checks.Where(c => c.Level == BimiLevel.Fail))
                r.Manual.Add(c.Text);
            return r;
        }

        private static bool IsTextual(string localName)
            => localName == "title" || localName == "text" || localName == "tspan" || localName == "textPath" || localName == "desc" || localName == "style";

        private static bool StripEditorCruft(XElement root)
        {
            bool changed = false;
            // The list is a snapshot, so removing elements while looping over it is allowed.
            foreach (var el in root.DescendantsAndSelf().ToList())
            {
                // The root itself is never removed, even if it is in an editor namespace.
                if (el == root) continue;
                var ns = el.Name.NamespaceName.ToLowerInvariant();
                // An element goes if its local name is metadata in any case, or if its lower-cased
                // namespace URI contains any EditorNs fragment.
                if (el.Name.LocalName.ToLowerInvariant() == "metadata" || (ns.Length > 0 && EditorNs.Any(e => ns.Contains(e))))
                {
                    el.Remove();
                    changed = true;
                }
            }
            foreach (var el in root.DescendantsAndSelf())
            {
                foreach (var a in el.Attributes().ToList())
                {
                    // For namespace declarations the URI is the attribute's value. For ordinary
                    // attributes it is the namespace of the attribute's name.
                    if (a.IsNamespaceDeclaration)
                    {
                        // Dropping the declaration of an editor namespace goes with removing that
                        // namespace's elements and attributes.
                        if (EditorNs.Any(e => a.Value.ToLowerInvariant().Contains(e)))
                        {
                            a.Remove();
                            changed = true;
                        }
                    }
                    else
                    {
                        var ns = a.Name.NamespaceName.ToLowerInvariant();
                        if (ns.Length > 0 && EditorNs.Any(e => ns.Contains(e)))
                        {
                            a.Remove();
                            changed = true;
                        }
                    }
                }
            }
            return changed;
        }

        private static int InlineStyleAttributes(XElement root)
        {
            int cnt = 0;
            // Each element's style attribute is split into declarations. Only presentation
            // properties in PresProps become attributes, overwriting any existing value. The style
            // attribute is removed even when some declarations were dropped. E.g.
            // "fill:red;mix-blend-mode:x" yields only fill="red".
            foreach (var el in root.DescendantsAndSelf().ToList())
            {
                var st = el.Attribute("style");
                if (st == null) continue;
                foreach (var (prop, val) in ParseDecls(st.Value))
                {
                    el.SetAttributeValue(prop, val);
                }
                st.Remove();
                cnt++;
            }
            // The count is of elements whose style attribute was converted, not of properties.
            return cnt;
        }

        private static int InlineStyleElements(XElement root, out bool styleLeft)
        {
            int cnt = 0;
            // The element list is taken once, so every rule is matched against the tree as it was
            // before this pass.
            var styles = root.Descendants().Where(e => e.Name.LocalName.Equals("style", StringComparison.OrdinalIgnoreCase)).ToList();
            var allEls = root.DescendantsAndSelf().ToList();
            foreach (var st in styles)
            {
                // CSS comments are stripped first, so a commented-out rule cannot be applied.
                var css = Regex.Replace(st.Value, @"/\*.*?\*/", "", RegexOptions.Singleline);
                bool allMatched = true;
                // Each match is one flat "selectors { declarations }" block. The regex cannot span
                // nested braces.
                foreach (Match rule in Regex.Matches(css, @"([^{}]+)\{([^{}]*)\}"))
                {
                    var selRaw = rule.Groups[1].Value.Trim();
                    var decls = ParseDecls(rule.Groups[2].Value);
                    // At-rules cannot be turned into attributes, so the <style> element is marked
                    // to stay.
                    if (selRaw.StartsWith("@")) { allMatched = false; continue; }
                    // A rule with no usable presentation property is skipped without blocking the
                    // removal of its <style>.
                    if (decls.Count == 0) continue;
                    foreach (var sel in selRaw.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0))
                    {
                        var pred = BuildSimpleSelector(sel);
                        // Unsupported selectors, such as combinators, pseudo-classes or attribute
                        // selectors, also keep the <style> element.
                        if (pred == null) { allMatched = false; continue; }
                        foreach (var el in allEls.Where(pred))
                        {
                            foreach (var (prop, val) in decls)
                            {
                                // An existing attribute is never overwritten, so inline styles and
                                // earlier rules win over later ones.
                                if (el.Attribute(prop) == null) el.SetAttributeValue(prop, val);
                            }
                        }
                        // The count is of selectors applied, e.g. "a, .b { fill:red }" adds 2
                        // whether or not any element matched.
                        cnt++;
                    }
                }
                // A <style> element is removed only when every one of its rules was fully handled.
                if (allMatched) st.Remove();
            }
            styleLeft = root.Descendants().Any(e => e.Name.LocalName.Equals("style", StringComparison.OrdinalIgnoreCase));
            // class attributes are dropped only when no <style> remains anywhere, since leftover
            // CSS may still select on them.
            if (!styleLeft) { foreach (var el in allEls) el.Attribute("class")?.Remove(); }
            return cnt;
        }

        private static List<(string, string)> ParseDecls(string decls)
        {
            var list = new List<(string, string)>();
            foreach (var decl in decls.Split(';'))
            {
                // A colon at index 0 (no property) or no colon at all (-1) skips the declaration,
                // as do empty pieces such as the one after a trailing ';'.
                int c = decl.IndexOf(':');
                if (c <= 0) continue;
                var prop = decl.Substring(0, c).Trim().ToLowerInvariant();
                var val = decl.Substring(c + 1).Trim();
                // "!important" is 10 characters, so "red !important" becomes "red".
                if (val.EndsWith("!important", StringComparison.OrdinalIgnoreCase)) val = val.Substring(0, val.Length - 10).Trim();
                if (val.Length == 0) continue;
                // The property is lower-cased before this check, and anything outside the
                // presentation-attribute list is dropped.
                if (!PresProps.Contains(prop)) continue;
                list.Add((prop, val));
            }
            return list;
        }

        private static Func<XElement, bool> BuildSimpleSelector(string sel)
        {
            // Any whitespace, combinator, colon or bracket rejects the selector, so only compound
            // selectors of tag, class and id are built.
            if (Regex.IsMatch(sel, @"[\s>+~:\[\]]")) return null;
            string tag = null, id = null;
            var classes = new List<string>();
            // Each token is a name with an optional '.' or '#' prefix. E.g. "path.logo#main" gives
            // tag path, class logo and id main. A lone "*" gives no token and so returns null.
            var parts = Regex.Matches(sel, @"([.#]?)([A-Za-z0-9_\-]+)");
            if (parts.Count == 0) return null;
            foreach (Match m in parts)
            {
                var pre = m.Groups[1].Value; var val = m.Groups[2].Value;
                if (pre == ".") classes.Add(val);
                else if (pre == "#") id = val;
                else tag = val;
            }
            return el =>
            {
                // Tag names match ignoring case, but the id and class names below must match
                // exactly.
                if (tag != null && tag != "*" && !el.Name.LocalName.Equals(tag, StringComparison.OrdinalIgnoreCase)) return false;
                if (id != null && (string)el.Attribute("id") != id) return false;
                if (classes.Count > 0)
                {
                    var clsAttr = (string)el.Attribute("class") ?? "";
                    // Class names are split on spaces only, and each class the selector lists must
                    // be present.
                    var parts = clsAttr.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var c in classes) { if (!parts.Contains(c)) return false; }
                }
                return true;
            };
        }

        private static bool MakeSquareViewBox(XElement root, out string info)
        {
            // Numbers get up to three decimals in invariant culture, so the viewBox text uses '.'
            // in any locale.
            string F(double x) => x.ToString("0.###", CultureInfo.InvariantCulture);
            info = "";
            string vb = (string)root.Attribute("viewBox");
            // A missing, non-numeric or wrongly-sized viewBox is left alone and the method returns
            // false.
            if (string.IsNullOrWhiteSpace(vb)) return false;
            var p = vb.Split(new[] { ' ', '\t', '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length != 4) return false;
            if (!double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double minX)
                || !double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double minY)
                || !double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double w)
                || !double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double h)) return false;
            if (w <= 0 || h <= 0) return false;
            // A viewBox that is already square, within the same 0.01 tolerance Validate uses,
            // needs no change.
            if (Math.Abs(w - h) < 0.01) return false;

            // The shorter side is padded evenly on both sides to the longer side's length, so the
            // artwork stays centred. E.g. "0 0 200 100" becomes "0 -50 200 200".
            double side = Math.Max(w, h);
            double offX = (side - w) / 2.0, offY = (side - h) / 2.0;
            root.SetAttributeValue("viewBox", $"{F(minX - offX)} {F(minY - offY)} {F(side)} {F(side)}");
            // Width and height are only rewritten if present, and then as a unitless number equal
            // to the side.
            if (root.Attribute("width") != null) root.SetAttributeValue("width", F(side));
            if (root.Attribute("height") != null) root.SetAttributeValue("height", F(side));
            info = F(side) + "×" + F(side);
            return true;
        }

        private static bool LooksBase64(string s)
        {
            s = s.Replace("\r", "").Replace("\n", "").Replace(" ", "");
            // After whitespace is removed, the text must be at least 16 characters long and a
            // multiple of 4, e.g. 24 characters passes but 25 does not.
            if (s.Length < 16 || s.Length % 4 != 0) return false;
            foreach (var c in s)
                if (!char.IsLetterOrDigit(c) && c != '+' && c != '/' && c != '=') return false;
            return true;
        }
        /// <summary>
        /// This formats viewBox numbers for messages with up to three decimals, e.g. 512.0 becomes
        /// "512".
        /// </summary>
        private static string Trim(double d) => d.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// These element names are matched ignoring case against local names anywhere in the tree.
        /// </summary>
        private static readonly HashSet<string> Forbidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "script", "a", "image", "foreignObject", "iframe", "audio", "video", "animate", "animateColor", "animateMotion",
            "animateTransform", "set", "discard", "style", "filter", "cursor"
        };

        /// <summary>
        /// These are the check ids FixOne can act on. Ids like "viewbox", "external" or
        /// "forbidden:image" are left out, so Correctable is false for them.
        /// </summary>
        private static readonly HashSet<string> CorrectableIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "xmldecl", "crlf", "doctype", "namespace", "version", "baseprofile", "title", "events", "xy",
            "forbidden:script", "forbidden:a", "forbidden:filter", "forbidden:animate", "forbidden:style",
            "forbidden:audio", "forbidden:video", "forbidden:iframe", "forbidden:cursor", "forbidden:foreignobject",
            "viewbox-square", "size"
        };

        /// <summary>
        /// These are the CSS properties that ParseDecls keeps and turns into same-named SVG
        /// attributes. Any other property is discarded.
        /// </summary>
        private static readonly HashSet<string> PresProps = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "fill", "fill-opacity", "fill-rule", "stroke", "stroke-width", "stroke-opacity", "stroke-linecap",
            "stroke-linejoin", "stroke-dasharray", "stroke-dashoffset", "stroke-miterlimit", "opacity", "color",
            "display", "visibility", "stop-color", "stop-opacity", "font-family", "font-size", "font-weight", "text-anchor"
        };

        /// <summary>
        /// Each entry is matched as a substring of a lower-cased namespace URI, both on element
        /// names and on namespace declarations.
        /// </summary>
        private static readonly string[] EditorNs =
        {
            "inkscape", "sodipodi", "http://www.inkscape.org", "http://sodipodi", "ns.adobe.com", "adobe illustrator"
        };
    }
}
