// Stand-in for the maker's Futil library (not available): "HTML to Word / PDF" exports.
// No served package renders HTML, so these are plain stand-ins: the HTML's text (tags removed,
// entities decoded, <br>/<p> and other blocks as line breaks) goes into a real .docx (NPOI, a
// paragraph per line) or a real .pdf (PDFsharp, a text line per line), sent through the current
// response as export.docx / export.pdf. The PDF uses one TrueType font, DejaVuSans from Debian's
// fonts-dejavu-core, so characters it lacks, such as Chinese, show as missing glyphs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using NPOI.XWPF.UserModel;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace Futil
{
    public static class DocxHelper
    {
        /// <summary>
        /// Sends the text of html as export.docx and ends the response.
        /// </summary>
        public static void HtmlToWord(string html)
        {
            HttpHelper.WriteDownload(BuildDocx(html), "export.docx",
                "application/vnd.openxmlformats-officedocument.wordprocessingml.document");
        }

        private static byte[] BuildDocx(string html)
        {
            XWPFDocument doc = new XWPFDocument();
            foreach (string line in HtmlText.Lines(html))
            {
                doc.CreateParagraph().CreateRun().SetText(line);
            }
            using (MemoryStream stream = new MemoryStream())
            {
                doc.Write(stream);
                return stream.ToArray();
            }
        }
    }

    public static class PDFHelper
    {
        private const double Margin = 50;
        private const double FontSize = 11;
        private static readonly object FontLock = new object();

        /// <summary>
        /// Sends the text of html as export.pdf and ends the response.
        /// </summary>
        public static void HtmlToPDF(string html)
        {
            HttpHelper.WriteDownload(BuildPdf(html), "export.pdf", "application/pdf");
        }

        private static byte[] BuildPdf(string html)
        {
            lock (FontLock)
            {
                if (GlobalFontSettings.FontResolver == null)
                {
                    GlobalFontSettings.FontResolver = new FileFontResolver();
                }
            }
            PdfDocument doc = new PdfDocument();
            XFont font = new XFont(FileFontResolver.Family, FontSize);
            double lineHeight = FontSize * 1.5;
            PdfPage page = doc.AddPage();
            XGraphics gfx = XGraphics.FromPdfPage(page);
            double y = Margin;
            foreach (string line in HtmlText.Lines(html))
            {
                foreach (string part in Wrap(gfx, font, line, page.Width.Point - 2 * Margin))
                {
                    if (y + lineHeight > page.Height.Point - Margin)
                    {
                        gfx.Dispose();
                        page = doc.AddPage();
                        gfx = XGraphics.FromPdfPage(page);
                        y = Margin;
                    }
                    gfx.DrawString(part, font, XBrushes.Black, new XPoint(Margin, y + FontSize));
                    y += lineHeight;
                }
            }
            gfx.Dispose();
            using (MemoryStream stream = new MemoryStream())
            {
                doc.Save(stream, false);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Breaks a line at spaces (or anywhere, for a word wider than the page) to fit width.
        /// </summary>
        private static IEnumerable<string> Wrap(XGraphics gfx, XFont font, string line, double width)
        {
            string current = string.Empty;
            foreach (string word in line.Split(' '))
            {
                string candidate = current.Length == 0 ? word : current + " " + word;
                if (gfx.MeasureString(candidate, font).Width <= width)
                {
                    current = candidate;
                    continue;
                }
                if (current.Length > 0)
                {
                    yield return current;
                }
                current = string.Empty;
                foreach (char c in word)
                {
                    if (current.Length > 0 && gfx.MeasureString(current + c, font).Width > width)
                    {
                        yield return current;
                        current = string.Empty;
                    }
                    current += c;
                }
            }
            yield return current;
        }

        /// <summary>
        /// Serves every family from the DejaVuSans TrueType file.
        /// </summary>
        private class FileFontResolver : IFontResolver
        {
            public const string Family = "DejaVu Sans";
            private static byte[] fontData;

            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
            {
                return new FontResolverInfo(Family);
            }

            public byte[] GetFont(string faceName)
            {
                if (fontData == null)
                {
                    fontData = File.ReadAllBytes(FindFontFile());
                }
                return fontData;
            }

            private static string FindFontFile()
            {
                const string dejaVu = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
                if (!File.Exists(dejaVu))
                {
                    throw new FileNotFoundException("PDFHelper needs the DejaVu font (install fonts-dejavu-core).", dejaVu);
                }
                return dejaVu;
            }
        }
    }

    /// <summary>
    /// The text of an HTML fragment as lines.
    /// </summary>
    internal static class HtmlText
    {
        private static readonly Regex Hidden = new Regex(@"<(script|style|head)\b.*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Space = new Regex(@"\s+");
        private static readonly Regex Break = new Regex(@"<(br|/?p|/?div|/?li|/?tr|/?h[1-6]|/?table|/?ul|/?ol)\b[^>]*>", RegexOptions.IgnoreCase);
        private static readonly Regex Cell = new Regex(@"</t[dh]\s*>", RegexOptions.IgnoreCase);
        private static readonly Regex Tag = new Regex(@"<!--.*?-->|<[^>]*>", RegexOptions.Singleline);

        public static List<string> Lines(string html)
        {
            List<string> lines = new List<string>();
            if (string.IsNullOrEmpty(html))
            {
                return lines;
            }
            string text = Hidden.Replace(html, string.Empty);
            text = Space.Replace(text, " ");
            text = Break.Replace(text, "\n");
            text = Cell.Replace(text, " ");
            text = Tag.Replace(text, string.Empty);
            text = HttpUtility.HtmlDecode(text).Replace('\u00a0', ' ');
            foreach (string raw in text.Split('\n'))
            {
                string line = Regex.Replace(raw, @"[ \t]+", " ").Trim();
                if (line.Length > 0)
                {
                    lines.Add(line);
                }
            }
            return lines;
        }
    }
}
