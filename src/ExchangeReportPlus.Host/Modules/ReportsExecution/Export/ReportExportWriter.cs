/*
 * Turns stored result rows, each a map from field name to JSON value, into CSV text or a PDF table
 * over one list of field names. ResolveFields picks that list when the caller gives none. Both
 * writers read cells through the same lookup, so a field a row lacks prints as an empty cell. The
 * PDF path first forces the font setup in the nested PdfFonts class. It then draws page by page
 * with local functions that share the current graphics, vertical position and column width. Off
 * Windows, DejaVuFontResolver serves DejaVu Sans files for any family name.
 */
using System.Text;
using System.Text.Json;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace ExchangeReportPlus.Modules.ReportsExecution.Export;

/// <summary>CSV and PDF renderings of stored result rows.</summary>
public static class ReportExportWriter
{
    /// <summary>The given fields, else every key of the rows in first-seen order.</summary>
    public static IReadOnlyList<string> ResolveFields(List<Dictionary<string, JsonElement>> rows, IReadOnlyList<string>? fields)
        => fields is { Count: > 0 } ? fields : rows.SelectMany(r => r.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>RFC 4180: header of field names, CRLF lines, quoted where needed.</summary>
    public static string Csv(List<Dictionary<string, JsonElement>> rows, IReadOnlyList<string> fields)
    {
        // The header row is written even when there are no rows, so an empty run still yields one
        // line of field names.
        var sb = new StringBuilder();
        sb.Append(string.Join(",", fields.Select(Quote))).Append("\r\n");
        foreach (var row in rows)
            sb.Append(string.Join(",", fields.Select(f => Quote(Cell(row, f))))).Append("\r\n");
        return sb.ToString();
    }

    /// <summary>A landscape A4 table with the title on top; empty when there are no rows or fields.</summary>
    public static byte[] Pdf(List<Dictionary<string, JsonElement>> rows, IReadOnlyList<string> fields, string title, string subtitle)
    {
        // Gives zero bytes rather than a blank document, so a caller can tell there was nothing to
        // print.
        if (rows.Count == 0 || fields.Count == 0) return [];
        // Calling this empty method runs the static constructor of PdfFonts, which sets up fonts
        // before the first XFont is built; reading the Family constant alone would not, since
        // constants are inlined at compile time.
        PdfFonts.Ensure();

        const double margin = 30, lineHeight = 12;
        var titleFont = new XFont(PdfFonts.Family, 13, XFontStyleEx.Bold);
        var headFont = new XFont(PdfFonts.Family, 7, XFontStyleEx.Bold);
        var bodyFont = new XFont(PdfFonts.Family, 7, XFontStyleEx.Regular);

        using var doc = new PdfDocument();
        doc.Info.Title = title;
        XGraphics? gfx = null;
        // State shared by NewPage and DrawLine: y is the next free vertical position, height the
        // lowest y a line may reach, and colWidth the equal share of the usable width for each
        // field.
        double y = 0, width = 0, height = 0, colWidth = 0;

        void NewPage()
        {
            gfx?.Dispose();
            var page = doc.AddPage();
            page.Size = PageSize.A4;
            page.Orientation = PageOrientation.Landscape;
            gfx = XGraphics.FromPdfPage(page);
            // Usable width leaves a margin on both sides; height keeps only a bottom margin
            // because y already starts at the top margin.
            width = page.Width.Point - 2 * margin;
            height = page.Height.Point - margin;
            // Every field gets the same width: 780 points over 6 fields gives 130 per column, and
            // text is fitted to 126 after 2 points of padding on each side.
            colWidth = width / fields.Count;
            y = margin;
            // Only the first page carries the title and subtitle, which take 36 points; later
            // pages start straight with the header row.
            if (doc.PageCount == 1)
            {
                gfx.DrawString(title, titleFont, XBrushes.Black, new XRect(margin, y, width, 18), XStringFormats.TopLeft);
                gfx.DrawString(subtitle, bodyFont, XBrushes.Gray, new XRect(margin, y + 18, width, lineHeight), XStringFormats.TopLeft);
                y += 36;
            }
            // Every page repeats the grey header band with the field names, so rows on later pages
            // keep their column labels.
            gfx.DrawRectangle(XBrushes.LightGray, margin, y, width, lineHeight);
            DrawLine(fields, headFont);
        }

        void DrawLine(IEnumerable<string> cells, XFont font)
        {
            var x = margin;
            foreach (var text in cells)
            {
                // Text is cut to the column width less its padding, so a long value never runs
                // into the next cell.
                gfx!.DrawString(Fit(gfx, text, font, colWidth - 4), font, XBrushes.Black,
                    new XRect(x + 2, y + 2, colWidth - 4, lineHeight), XStringFormats.TopLeft);
                x += colWidth;
            }
            y += lineHeight;
            gfx!.DrawLine(XPens.LightGray, margin, y, margin + width, y);
        }

        NewPage();
        foreach (var row in rows)
        {
            // A new page starts when the next line would pass the bottom margin.
            if (y + lineHeight > height) NewPage();
            DrawLine(fields.Select(f => Cell(row, f)), bodyFont);
        }
        // The last page's graphics is released before the document is saved.
        gfx?.Dispose();

        using var ms = new MemoryStream();
        doc.Save(ms);
        return ms.ToArray();
    }

    private static string Cell(Dictionary<string, JsonElement> row, string field)
        => row.TryGetValue(field, out var v) ? v.ToString() : string.Empty;

    private static string Quote(string value)
        => value.IndexOfAny([',', '"', '\r', '\n']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>One line cut with an ellipsis to the column width.</summary>
    private static string Fit(XGraphics gfx, string text, XFont font, double max)
    {
        // Line breaks become spaces, so a multi-line value stays on its single table line.
        text = text.ReplaceLineEndings(" ");
        if (gfx.MeasureString(text, font).Width <= max) return text;
        // Each pass keeps 90% of the characters, for example 50 → 45 → 40 → 36, until text plus
        // ellipsis fits. At one character it stops and returns that character with the ellipsis,
        // even if still too wide.
        while (text.Length > 1 && gfx.MeasureString(text + "…", font).Width > max)
            text = text[..(int)(text.Length * 0.9)];
        return text + "…";
    }

    /// <summary>DejaVu fonts of the machine for PDFsharp (Windows uses its own fonts).</summary>
    private static class PdfFonts
    {
        public const string Family = "Arial";

        static PdfFonts()
        {
            // Windows uses the system fonts; everywhere else every font request goes to
            // DejaVuFontResolver.
            if (OperatingSystem.IsWindows()) GlobalFontSettings.UseWindowsFontsUnderWindows = true;
            else GlobalFontSettings.FontResolver = new DejaVuFontResolver();
        }

        public static void Ensure() { }
    }
}

/// <summary>Maps every family to DejaVu Sans (regular / bold) from /usr/share/fonts/truetype/dejavu.</summary>
public sealed class DejaVuFontResolver : IFontResolver
{
    private const string FontDirectory = "/usr/share/fonts/truetype/dejavu";

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
        => new(bold ? "DejaVuSans-Bold" : "DejaVuSans");

    /// <summary>
    /// The face name from ResolveTypeface becomes the file name, for example DejaVuSans.ttf, read
    /// fresh from the font directory on each call.
    /// </summary>
    public byte[]? GetFont(string faceName) => File.ReadAllBytes(Path.Combine(FontDirectory, faceName + ".ttf"));
}
