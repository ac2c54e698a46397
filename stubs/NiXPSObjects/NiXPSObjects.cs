// STAND-IN, not the NiXPS SDK: a plain replacement of the commercial native NiXPS library, with only
// the members NiXPSBridge calls. It reads the XPS package for real (ZIP, FixedDocumentSequence,
// FixedDocument, FixedPage); exportToSVG writes the page's paths and glyph runs, exportToPDF writes
// one PDF page of the FixedPage's size per page (through PDFsharp) without drawing its content:
// the SDK's renderer is not rebuilt here.
// Licence: NOLibrary.Initialize takes the key and checks nothing against any licence store; this
// stand-in has none and makes no key.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using PdfSharp.Pdf;

namespace NiXPSObjects
{
    public static class NOLibrary
    {
        static string licenseKey;

        public static void Initialize(string key)
        {
            licenseKey = key;
        }
    }

    public class NOProgressReporter
    {
        /// <summary>Called after each page that an export has written.</summary>
        public virtual void reportProgress(uint pagesDone, uint pageCount)
        {
        }
    }

    public class NOPackage
    {
        readonly ZipArchive archive;
        readonly List<string> documentParts;

        NOPackage(ZipArchive archive)
        {
            this.archive = archive;
            string sequenceTarget = ReadPart("_rels/.rels").Descendants().Where(e => e.Name.LocalName == "Relationship")
                .Where(e => ((string)e.Attribute("Type") ?? "").EndsWith("/fixedrepresentation", StringComparison.Ordinal))
                .Select(e => (string)e.Attribute("Target")).FirstOrDefault();
            if (sequenceTarget == null)
                throw new InvalidDataException("The package has no FixedDocumentSequence.");
            string sequence = Resolve("", sequenceTarget);
            documentParts = ReadPart(sequence).Descendants().Where(e => e.Name.LocalName == "DocumentReference")
                .Select(e => Resolve(sequence, (string)e.Attribute("Source"))).ToList();
        }

        public static NOPackage readPackageFromFile(string path)
        {
            var archive = ZipFile.OpenRead(path);
            try { return new NOPackage(archive); }
            catch { archive.Dispose(); throw; }
        }

        public static void destroyPackage(ref NOPackage package)
        {
            if (package != null)
                package.archive.Dispose();
            package = null;
        }

        public NODocument getDocument(uint index)
        {
            if (index >= documentParts.Count)
                throw new ArgumentOutOfRangeException(nameof(index), "The package has " + documentParts.Count + " documents.");
            string part = documentParts[(int)index];
            var pages = ReadPart(part).Descendants().Where(e => e.Name.LocalName == "PageContent")
                .Select(e => Resolve(part, (string)e.Attribute("Source"))).ToList();
            return new NODocument(this, pages);
        }

        internal XDocument ReadPart(string name)
        {
            var entry = archive.GetEntry(name) ?? throw new InvalidDataException("The package has no part " + name + ".");
            using (var stream = entry.Open())
                return XDocument.Load(stream);
        }

        /// <summary>Resolves a part name given relative to the part <paramref name="from"/> into a ZIP entry name.</summary>
        static string Resolve(string from, string target)
        {
            if (target.StartsWith("/", StringComparison.Ordinal))
                return target.Substring(1);
            int slash = from.LastIndexOf('/');
            return slash < 0 ? target : from.Substring(0, slash + 1) + target;
        }
    }

    public class NODocument
    {
        readonly NOPackage package;
        readonly List<string> pageParts;

        internal NODocument(NOPackage package, List<string> pageParts)
        {
            this.package = package;
            this.pageParts = pageParts;
        }

        public NOPage getPage(uint index)
        {
            if (index >= pageParts.Count)
                throw new ArgumentOutOfRangeException(nameof(index), "The document has " + pageParts.Count + " pages.");
            return new NOPage(package.ReadPart(pageParts[(int)index]).Root);
        }

        public void exportToPDF(string path, NOProgressReporter reporter)
        {
            using (var pdf = new PdfDocument())
            {
                for (uint i = 0; i < pageParts.Count; i++)
                {
                    var page = getPage(i);
                    var pdfPage = pdf.AddPage();
                    // XPS units are 1/96 inch, PDF points 1/72 inch.
                    pdfPage.Width = PdfSharp.Drawing.XUnit.FromPoint(page.Width * 72 / 96);
                    pdfPage.Height = PdfSharp.Drawing.XUnit.FromPoint(page.Height * 72 / 96);
                    reporter?.reportProgress(i + 1, (uint)pageParts.Count);
                }
                pdf.Save(path);
            }
        }
    }

    public class NOPage
    {
        readonly XElement fixedPage;

        internal NOPage(XElement fixedPage)
        {
            this.fixedPage = fixedPage;
        }

        public double Width { get { return Number(fixedPage, "Width"); } }

        public double Height { get { return Number(fixedPage, "Height"); } }

        public void exportToSVG(string path)
        {
            var svg = new StringBuilder();
            svg.AppendFormat(CultureInfo.InvariantCulture,
                "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{0}\" height=\"{1}\" viewBox=\"0 0 {0} {1}\">\n", Width, Height);
            foreach (var element in fixedPage.Descendants())
            {
                if (element.Name.LocalName == "Path" && element.Attribute("Data") != null)
                {
                    string data = ((string)element.Attribute("Data")).Trim();
                    string fillRule = "evenodd";
                    // XPS abbreviated geometry may start with a fill rule: F0 even-odd, F1 non-zero.
                    if (data.StartsWith("F", StringComparison.Ordinal))
                    {
                        fillRule = data.Substring(1).TrimStart().StartsWith("1", StringComparison.Ordinal) ? "nonzero" : "evenodd";
                        data = data.Substring(1).TrimStart().Substring(1).TrimStart();
                    }
                    svg.Append("<path d=\"").Append(Escape(data)).Append("\" fill-rule=\"").Append(fillRule).Append('"')
                        .Append(Paint("fill", (string)element.Attribute("Fill")))
                        .Append(Paint("stroke", (string)element.Attribute("Stroke")));
                    if (element.Attribute("StrokeThickness") != null)
                        svg.Append(" stroke-width=\"").Append(Escape((string)element.Attribute("StrokeThickness"))).Append('"');
                    svg.Append("/>\n");
                }
                else if (element.Name.LocalName == "Glyphs" && element.Attribute("UnicodeString") != null)
                {
                    svg.AppendFormat(CultureInfo.InvariantCulture, "<text x=\"{0}\" y=\"{1}\" font-size=\"{2}\"",
                        Number(element, "OriginX"), Number(element, "OriginY"), Number(element, "FontRenderingEmSize"));
                    svg.Append(Paint("fill", (string)element.Attribute("Fill")))
                        .Append('>').Append(Escape(Unescape((string)element.Attribute("UnicodeString")))).Append("</text>\n");
                }
            }
            svg.Append("</svg>\n");
            File.WriteAllText(path, svg.ToString());
        }

        static double Number(XElement element, string name)
        {
            string value = (string)element.Attribute(name);
            return value == null ? 0 : double.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>An XPS colour (#AARRGGBB or #RRGGBB) as SVG paint, its alpha as opacity.</summary>
        static string Paint(string name, string color)
        {
            if (color == null || !color.StartsWith("#", StringComparison.Ordinal))
                return color == null && name == "fill" ? " fill=\"none\"" : "";
            if (color.Length != 9)
                return " " + name + "=\"" + Escape(color) + "\"";
            double alpha = int.Parse(color.Substring(1, 2), NumberStyles.HexNumber) / 255.0;
            return string.Format(CultureInfo.InvariantCulture, " {0}=\"#{1}\" {0}-opacity=\"{2:0.###}\"", name, color.Substring(3), alpha);
        }

        /// <summary>XPS escapes a UnicodeString that starts with '{' by a leading "{}".</summary>
        static string Unescape(string text)
        {
            return text.StartsWith("{}", StringComparison.Ordinal) ? text.Substring(2) : text;
        }

        static string Escape(string text)
        {
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace("\"", "&quot;");
        }
    }
}
