// Stand-in for QuestPDF (see Api.cs): the layout of the elements and the PDF writer.
using System.Collections.Concurrent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;

namespace QuestPDF.Fluent;

/// <summary>
/// A piece of the page flow: content that does not fit on a page moves to the next one whole.
/// Header names the table header that a new page repeats before this block.
/// </summary>
internal sealed record Block(float Height, Action<DrawContext, float> Draw, bool IsSpacer = false, Block? Header = null);

internal abstract class Element
{
    /// <summary>
    /// The size the element wants within the given width.
    /// </summary>
    public abstract (float Width, float Height) Measure(float width, TextStyle style);

    public abstract void Draw(DrawContext ctx, float x, float y, float width, float height, TextStyle style);

    /// <summary>
    /// The element as blocks of the page flow; by default one block that never splits.
    /// </summary>
    public virtual IEnumerable<Block> Split(float x, float width, TextStyle style)
    {
        // Only Container, PaddingElement, StyleElement, ColumnElement and TableElement override
        // this. A border, background, row or alignment around long content therefore keeps all of
        // it in one block, and that block moves to the next page whole. QuestPDF carries such
        // wrappers, with their border or background, across as many pages as the content needs.
        var height = Measure(width, style).Height;
        yield return new Block(height, (ctx, y) => Draw(ctx, x, y, width, height, style));
    }
}

internal sealed class Container : Element, IContainer
{
    public Element? Owner { get; init; }
    public Element? Child { get; set; }

    public override (float Width, float Height) Measure(float width, TextStyle style) => Child?.Measure(width, style) ?? (0, 0);
    public override void Draw(DrawContext ctx, float x, float y, float width, float height, TextStyle style) => Child?.Draw(ctx, x, y, width, height, style);
    public override IEnumerable<Block> Split(float x, float width, TextStyle style) => Child?.Split(x, width, style) ?? [];
}

internal abstract class WrapperElement : Element
{
    protected WrapperElement() => Inner = new Container { Owner = this };

    public Container Inner { get; }

    public override (float Width, float Height) Measure(float width, TextStyle style) => Inner.Measure(width, style);
    public override void Draw(DrawContext ctx, float x, float y, float width, float height, TextStyle style) => Inner.Draw(ctx, x, y, width, height, style);
}

internal sealed class PaddingElement(float left, float top, float right, float bottom) : WrapperElement
{
    public override (float Width, float Height) Measure(float width, TextStyle style)
    {
        var inner = Inner.Measure(Math.Max(0, width - left - right), style);
        return (inner.Width + left + right, inner.Height + top + bottom);
    }

    public override void Draw(DrawContext ctx, float x, float y, float width, float height, TextStyle style) =>
        Inner.Draw(ctx, x + left, y + top, Math.Max(0, width - left - right), Math.Max(0, height - top - bottom), style);

    public override IEnumerable<Block> Split(float x, float width, TextStyle style)
    {
        if (top > 0) yield return new Block(top, (_, _) => { }, IsSpacer: true);
        foreach (var block in Inner.Split(x + left, Math.Max(0, width - left - right), style)) yield return block;
        if (bottom > 0) yield return new Block(bottom, (_, _) => { }, IsSpacer: true);
    }
}

internal sealed class StyleElement : WrapperElement
{
    public TextStyle Style { get; init; } = new();

    public override (float Width, float Height) Measure(float width, TextStyle style) => Inner.Measure(width, Style.Over(style));
    public override void Draw(DrawContext ctx, float x, float y, float width, float height, TextStyle style) => Inner.Draw(ctx, x, y, width, height, Style.Over(style));
    public override IEnumerable<Block> Split(float x, float width, TextStyle style) => Inner.Split(x, width, Style.Over(style));
}

internal sealed class BorderElement : WrapperElement
{
    public float Width { get; set; }
    public string Color { get; set; } = "#000000";

    public override void Draw(DrawContext ctx, float x, float y, float width, float height, TextStyle style)
    {
        Inner.Draw(ctx, x, y, width, height, style);
        ctx.StrokeRectangle(x, y, width, height, Width, Color);
    }
}

internal sealed class BackgroundElement : WrapperElement
{
    public string Color { get; set; } = Colors.White;

    public override void Draw(DrawContext ctx, float x, float y, float width, float height, TextStyle style)
    {
        ctx.FillRectangle(x, y, width, height, Color);
        Inner.Draw(ctx, x, y, width, height, style);
    }
}

/// <summary>
/// Places the content at its own size inside the space given: 0 is left or top, 0.5 the middle,
/// 1 right or bottom.
/// </summary>
internal sealed class AlignElement : WrapperElement
{
    public float? Horizontal { get; init; }
    public float? Vertical { get; init; }

    public override void Draw(DrawContext ctx, float x, float y, float width, float height, TextStyle style)
    {
        var size = Inner.Measure(width, style);
        var w = Horizontal.HasValue ? size.Width : width;
        var h = Vertical.HasValue ? size.Height : height;
        Inner.Draw(ctx, x + (width - w) * (Horizontal ?? 0), y + (height - h) * (Vertical ?? 0), w, h, style);
    }
}

internal sealed class HeightElement : WrapperElement
{
    public float? Exact { get; init; }
    public float Minimum { get; init; }

    public override (float Width, float Height) Measure(float width, TextStyle style)
    {
        var size = Inner.Measure(width, style);
        return (size.Width, Exact ?? Math.Max(Minimum, size.Height));
    }
}

internal sealed class LineElement : Element
{
    public float Thickness { get; init; }

    public override (float Width, float Height) Measure(float width, TextStyle style) => (width, Thickness);

    /// <summary>
    /// The line takes the text colour of the enclosing style, or black when none is set. QuestPDF
    /// draws a line black, whatever the text colour, unless LineColor sets another colour, and this
    /// stub has no LineColor.
    /// </summary>
    public override void Draw(DrawContext ctx, float x, float y, float width, float height, TextStyle style) =>
        ctx.FillRectangle(x, y, width, Thickness, style.Color ?? "#000000");
}

internal sealed class ImageElement(byte[] data) : Element
{
    private readonly (int Width, int Height, bool IsPng) _info = ReadImageInfo(data);

    public override (float Width, float Height) Measure(float width, TextStyle style) =>
        (width, _info.Width == 0 ? 0 : width * _info.Height / _info.Width);

    /// <summary>
    /// The image keeps its proportions and fits inside the space given.
    /// </summary>
    public override void Draw(DrawContext ctx, float x, float y, float width, float height, TextStyle style)
    {
        if (_info.Width == 0 || _info.Height == 0) return;
        var scale = Math.Min(width / _info.Width, height > 0 ? height / _info.Height : float.MaxValue);
        ctx.Image(data, _info.IsPng, x, y, _info.Width * scale, _info.Height * scale);
    }

    /// <summary>
    /// Pixel size from a PNG header or a JPEG frame marker; (0, 0) for anything else.
    /// </summary>
    private static (int, int, bool) ReadImageInfo(byte[] bytes)
    {
        if (bytes.Length > 24 && bytes[0] == 0x89 && bytes[1] == (byte)'P')
            return (ReadBigEndian(bytes, 16, 4), ReadBigEndian(bytes, 20, 4), true);

        for (var i = 2; i + 9 < bytes.Length && bytes[0] == 0xFF && bytes[1] == 0xD8;)
        {
            var marker = bytes[i + 1];
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                return (ReadBigEndian(bytes, i + 7, 2), ReadBigEndian(bytes, i + 5, 2), false);
            i += 2 + ReadBigEndian(bytes, i + 2, 2);
        }

        return (0, 0, false);
    }

    private static int ReadBigEndian(byte[] bytes, int offset, int count)
    {
        var value = 0;
        for (var i = 0; i < count; i++) value = (value << 8) | bytes[offset + i];
        return value;
    }
}

internal sealed class ColumnElement : Element
{
    public float Spacing { get; set; }
    public List<Container> Items { get; } = [];

    public override (float Width, float Height) Measure(float width, TextStyle style)
    {
        var sizes = Items.Select(x => x.Measure(width, style)).ToList();
        return (sizes.Count == 0 ? 0 : sizes.Max(x => x.Width), sizes.Sum(x => x.Height) + Spacing * Math.Max(0, sizes.Count - 1));
    }

    public override void Draw(DrawContext ctx, float x, float y, float width, float height, TextStyle style)
    {
        foreach (var item in Items)
        {
            var h = item.Measure(width, style).Height;
            item.Draw(ctx, x, y, width, h, style);
            y += h + Spacing;
        }
    }

    public override IEnumerable<Block> Split(float x, float width, TextStyle style)
    {
        for (var i = 0; i < Items.Count; i++)
        {
            if (i > 0 && Spacing > 0) yield return new Block(Spacing, (_, _) => { }, IsSpacer: true);
            foreach (var block in Items[i].Split(x, width, style)) yield return block;
        }
    }
}

internal enum RowItemKind { Relative, Constant, Auto }

internal sealed class RowElement : Element
{
    public float Spacing { get; set; }
    public List<(RowItemKind Kind, float Size, Container Item)> Items { get; } = [];

    /// <summary>
    /// Constant items take their size, auto items their content's width, and relative items share
    /// what is left in proportion.
    /// </summary>
    private List<float> Widths(float width, TextStyle style)
    {
        var fixedWidths = Items.Select(x => x.Kind switch
        {
            RowItemKind.Constant => x.Size,
            RowItemKind.Auto => x.Item.Measure(width, style).Width,
            _ => 0f
        }).ToList();
        var free = Math.Max(0, width - fixedWidths.Sum() - Spacing * Math.Max(0, Items.Count - 1));
        var relativeTotal = Items.Where(x => x.Kind == RowItemKind.Relative).Sum(x => x.Size);
        return Items.Select((x, i) => x.Kind == RowItemKind.Relative && relativeTotal > 0 ? free * x.Size / relativeTotal : fixedWidths[i]).ToList();
    }

    public override (float Width, float Height) Measure(float width, TextStyle style)
    {
        var widths = Widths(width, style);
        var height = Items.Select((x, i) => x.Item.Measure(widths[i], style).Height).DefaultIfEmpty(0).Max();
        var used = widths.Sum() + Spacing * Math.Max(0, Items.Count - 1);
        return (Items.Any(x => x.Kind == RowItemKind.Relative) ? width : used, height);
    }

    public override void Draw(DrawContext ctx, float x, float y, float width, float height, TextStyle style)
    {
        var widths = Widths(width, style);
        for (var i = 0; i < Items.Count; i++)
        {
            Items[i].Item.Draw(ctx, x, y, widths[i], height, style);
            x += widths[i] + Spacing;
        }
    }
}

internal sealed class TableElement : Element
{
    public List<(bool IsConstant, float Size)> Columns { get; } = [];
    public List<Container> HeaderCells { get; } = [];
    public List<Container> Cells { get; } = [];

    private List<float> ColumnWidths(float width)
    {
        var free = Math.Max(0, width - Columns.Where(x => x.IsConstant).Sum(x => x.Size));
        var relativeTotal = Columns.Where(x => !x.IsConstant).Sum(x => x.Size);
        return Columns.Select(x => x.IsConstant ? x.Size : relativeTotal > 0 ? free * x.Size / relativeTotal : 0).ToList();
    }

    /// <summary>
    /// Cells fill the columns left to right; each row is as tall as its tallest cell, and every
    /// cell of the row is drawn at that height.
    /// </summary>
    private IEnumerable<Block> Rows(List<Container> cells, float x, List<float> widths, TextStyle style, Block? header)
    {
        var count = Math.Max(1, Columns.Count);
        for (var start = 0; start < cells.Count; start += count)
        {
            var row = cells.Skip(start).Take(count).ToList();
            var height = row.Select((c, i) => c.Measure(widths[i], style).Height).Max();
            yield return new Block(height, (ctx, y) =>
            {
                var cx = x;
                for (var i = 0; i < row.Count; i++)
                {
                    row[i].Draw(ctx, cx, y, widths[i], height, style);
                    cx += widths[i];
                }
            }, Header: header);
        }
    }

    public override IEnumerable<Block> Split(float x, float width, TextStyle style)
    {
        var widths = ColumnWidths(width);
        var headerRows = Rows(HeaderCells, x, widths, style, null).ToList();
        Block? header = headerRows.Count == 0
            ? null
            : new Block(headerRows.Sum(b => b.Height), (ctx, y) =>
            {
                foreach (var b in headerRows)
                {
                    b.Draw(ctx, y);
                    y += b.Height;
                }
            });

        if (header is not null) yield return header;
        foreach (var block in Rows(Cells, x, widths, style, header)) yield return block;
    }

    public override (float Width, float Height) Measure(float width, TextStyle style) => (width, Split(0, width, style).Sum(x => x.Height));

    public override void Draw(DrawContext ctx, float x, float y, float width, float height, TextStyle style)
    {
        foreach (var block in Split(x, width, style))
        {
            block.Draw(ctx, y);
            y += block.Height;
        }
    }
}

internal enum SpanKind { Text, PageNumber, TotalPages }

internal sealed class TextSpan
{
    public string Text { get; init; } = string.Empty;
    public SpanKind Kind { get; init; }
    public TextStyle Style { get; set; } = new();
}

internal sealed class TextElement : Element
{
    private readonly List<TextSpan> _spans = [];

    public TextSpanDescriptor Add(TextSpan span)
    {
        _spans.Add(span);
        return new TextSpanDescriptor(span);
    }

    private sealed record Run(string Text, TextStyle Style, float Width);

    private sealed record TextLine(List<Run> Runs, float Width, float Height);

    /// <summary>
    /// Words wrap to the width; a word longer than a whole line is cut where it reaches the edge.
    /// </summary>
    private List<TextLine> Layout(float width, TextStyle style, DrawContext? ctx)
    {
        var lines = new List<TextLine>();
        var runs = new List<Run>();
        float lineWidth = 0, lineSize = 0;
        Run? pendingSpace = null;

        void EndLine(TextStyle s)
        {
            var size = lineSize > 0 ? lineSize : s.Size!.Value;
            lines.Add(new TextLine(runs, lineWidth, size * 1.2f));
            runs = [];
            lineWidth = 0;
            lineSize = 0;
            pendingSpace = null;
        }

        foreach (var span in _spans)
        {
            var s = span.Style.Over(style);
            var text = span.Kind switch
            {
                SpanKind.PageNumber => ctx?.PageNumber.ToString() ?? "00",
                SpanKind.TotalPages => ctx?.TotalPages.ToString() ?? "00",
                _ => span.Text
            };

            var paragraphs = text.Split('\n');
            for (var p = 0; p < paragraphs.Length; p++)
            {
                if (p > 0) EndLine(s);
                foreach (var token in SplitKeepingSpaces(paragraphs[p]))
                {
                    var w = FontMetrics.Width(token, s.Size!.Value, s.IsBold == true);
                    if (token == " ")
                    {
                        if (runs.Count > 0) pendingSpace = new Run(token, s, w);
                        continue;
                    }

                    var word = token;
                    while (word.Length > 0)
                    {
                        var spaceWidth = pendingSpace?.Width ?? 0;
                        if (runs.Count > 0 && lineWidth + spaceWidth + w > width)
                        {
                            EndLine(s);
                            spaceWidth = 0;
                        }

                        var piece = word;
                        if (runs.Count == 0 && w > width)
                        {
                            var length = word.Length - 1;
                            while (length > 1 && FontMetrics.Width(word[..length], s.Size!.Value, s.IsBold == true) > width) length--;
                            piece = word[..Math.Max(1, length)];
                        }

                        if (pendingSpace is not null && runs.Count > 0) runs.Add(pendingSpace);
                        pendingSpace = null;
                        var pieceWidth = piece == word ? w : FontMetrics.Width(piece, s.Size!.Value, s.IsBold == true);
                        runs.Add(new Run(piece, s, pieceWidth));
                        lineWidth += spaceWidth + pieceWidth;
                        lineSize = Math.Max(lineSize, s.Size!.Value);
                        word = word[piece.Length..];
                        w = word.Length == 0 ? 0 : FontMetrics.Width(word, s.Size!.Value, s.IsBold == true);
                        if (word.Length > 0) EndLine(s);
                    }
                }
            }
        }

        if (runs.Count > 0 || lines.Count == 0) EndLine(_spans.LastOrDefault()?.Style.Over(style) ?? style);
        // A text that ends with a line break does not leave an empty last line.
        else if (_spans.Count > 0 && _spans[^1].Kind == SpanKind.Text && _spans[^1].Text.EndsWith('\n') && lines.Count > 1 && lines[^1].Runs.Count == 0)
            lines.RemoveAt(lines.Count - 1);
        return lines;
    }

    private static IEnumerable<string> SplitKeepingSpaces(string text)
    {
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] != ' ') continue;
            if (i > start) yield return text[start..i];
            yield return " ";
            start = i + 1;
        }

        if (start < text.Length) yield return text[start..];
    }

    public override (float Width, float Height) Measure(float width, TextStyle style)
    {
        var lines = Layout(width, style, null);
        return (lines.Max(x => x.Width), lines.Sum(x => x.Height));
    }

    public override void Draw(DrawContext ctx, float x, float y, float width, float height, TextStyle style)
    {
        foreach (var line in Layout(width + 0.01f, style, ctx))
        {
            var cx = x;
            foreach (var run in line.Runs)
            {
                ctx.Text(run.Text, cx, y + line.Height / 1.2f * 0.95f, run.Style);
                cx += run.Width;
            }

            y += line.Height;
        }
    }
}

/// <summary>
/// Text widths of the DejaVu fonts, measured once on a scratch document that is never written.
/// </summary>
internal static class FontMetrics
{
    private static readonly object Gate = new();
    private static readonly ConcurrentDictionary<(string, float, bool), float> Cache = new();
    private static PdfPageBuilder? _page;
    private static PdfDocumentBuilder.AddedFont? _regular, _bold;

    public static float Width(string text, float size, bool bold) => Cache.GetOrAdd((text, size, bold), key =>
    {
        lock (Gate)
        {
            if (_page is null)
            {
                var builder = new PdfDocumentBuilder();
                _regular = builder.AddTrueTypeFont(Fonts.Regular);
                _bold = builder.AddTrueTypeFont(Fonts.Bold);
                _page = builder.AddPage(100, 100);
            }

            var letters = _page.MeasureText(key.Item1, key.Item2, new PdfPoint(0, 0), key.Item3 ? _bold! : _regular!);
            return letters.Count == 0 ? 0 : (float)letters[^1].EndBaseLine.X;
        }
    });
}

internal static class Fonts
{
    private static readonly string[] Folders = ["/usr/share/fonts/truetype/dejavu", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts))];

    public static byte[] Regular => Load("DejaVuSans.ttf");
    public static byte[] Bold => Load("DejaVuSans-Bold.ttf");

    private static byte[] Load(string fileName) =>
        Folders.Select(x => Path.Combine(x, fileName)).Where(File.Exists).Select(File.ReadAllBytes).FirstOrDefault()
        ?? throw new FileNotFoundException($"Font {fileName} not found; on Debian it comes with the fonts-dejavu-core package.");
}

/// <summary>
/// Draws on one PDF page with top-left coordinates, as the layout measures them.
/// </summary>
internal sealed class DrawContext(PdfPageBuilder page, PdfDocumentBuilder.AddedFont regular, PdfDocumentBuilder.AddedFont bold, float pageHeight, int pageNumber, int totalPages)
{
    public int PageNumber => pageNumber;
    public int TotalPages => totalPages;

    /// <summary>
    /// Reads exactly six hex digits after any leading '#' as red, green and blue. An eight-digit
    /// colour with alpha therefore comes out as a different colour, and a three- or four-digit one
    /// throws on the range. QuestPDF accepts all of these forms.
    /// </summary>
    private static (byte, byte, byte) Rgb(string hex)
    {
        var value = Convert.ToInt32(hex.TrimStart('#')[..6], 16);
        return ((byte)(value >> 16), (byte)(value >> 8), (byte)value);
    }

    public void FillRectangle(float x, float y, float width, float height, string color)
    {
        var (r, g, b) = Rgb(color);
        page.SetStrokeColor(r, g, b);
        page.SetTextAndFillColor(r, g, b);
        page.DrawRectangle(new PdfPoint(x, pageHeight - y - height), width, height, 0, fill: true);
        page.ResetColor();
    }

    public void StrokeRectangle(float x, float y, float width, float height, float lineWidth, string color)
    {
        var (r, g, b) = Rgb(color);
        page.SetStrokeColor(r, g, b);
        page.DrawRectangle(new PdfPoint(x, pageHeight - y - height), width, height, lineWidth, fill: false);
        page.ResetColor();
    }

    public void Text(string text, float x, float baseline, TextStyle style)
    {
        var (r, g, b) = Rgb(style.Color ?? "#000000");
        page.SetTextAndFillColor(r, g, b);
        page.AddText(text, style.Size ?? 12, new PdfPoint(x, pageHeight - baseline), style.IsBold == true ? bold : regular);
        page.ResetColor();
    }

    public void Image(byte[] data, bool isPng, float x, float y, float width, float height)
    {
        var area = new PdfRectangle(x, pageHeight - y - height, x + width, pageHeight - y);
        if (isPng) page.AddPng(data, area);
        else page.AddJpeg(data, area);
    }
}

internal static class PdfWriter
{
    /// <summary>
    /// Lays every page set out first, so that the total page count is known when the footers are
    /// drawn.
    /// </summary>
    public static byte[] Write(List<PageDescriptor> pageSets, DocumentMetadata metadata)
    {
        using var builder = new PdfDocumentBuilder();
        builder.DocumentInformation.Title = metadata.Title;
        builder.DocumentInformation.Author = metadata.Author;
        builder.DocumentInformation.Subject = metadata.Subject;
        var regular = builder.AddTrueTypeFont(Fonts.Regular);
        var bold = builder.AddTrueTypeFont(Fonts.Bold);

        var laidOut = pageSets.SelectMany(set => Paginate(set).Select(blocks => (set, blocks))).ToList();
        for (var i = 0; i < laidOut.Count; i++)
        {
            var (set, blocks) = laidOut[i];
            var size = set.PageSize;
            var page = builder.AddPage(size.Width, size.Height);
            var ctx = new DrawContext(page, regular, bold, size.Height, i + 1, laidOut.Count);
            var (width, headerHeight, footerHeight) = Frame(set);
            var m = set.MarginSize;

            if (set.Color is not null) ctx.FillRectangle(0, 0, size.Width, size.Height, set.Color);
            set.HeaderSlot.Draw(ctx, m, m, width, headerHeight, set.Style);
            foreach (var (block, y) in blocks) block.Draw(ctx, y);
            set.FooterSlot.Draw(ctx, m, size.Height - m - footerHeight, width, footerHeight, set.Style);
        }

        return builder.Build();
    }

    private static (float Width, float HeaderHeight, float FooterHeight) Frame(PageDescriptor set)
    {
        var width = set.PageSize.Width - 2 * set.MarginSize;
        return (width, set.HeaderSlot.Measure(width, set.Style).Height, set.FooterSlot.Measure(width, set.Style).Height);
    }

    /// <summary>
    /// Fills pages with the content's blocks; a block that does not fit starts a new page, which
    /// first repeats the block's table header. Spacing at the top of a page is dropped.
    /// </summary>
    private static List<List<(Block Block, float Y)>> Paginate(PageDescriptor set)
    {
        var (width, headerHeight, footerHeight) = Frame(set);
        var top = set.MarginSize + headerHeight;
        var available = set.PageSize.Height - 2 * set.MarginSize - headerHeight - footerHeight;
        var pages = new List<List<(Block, float)>> { new() };
        float used = 0;

        foreach (var block in set.ContentSlot.Split(set.MarginSize, width, set.Style))
        {
            // A block taller than the whole content area still lands on a page, because a break
            // needs used > 0, and it runs down past the footer. QuestPDF stops with a layout
            // exception when content cannot fit even on an empty page.
            if (used + block.Height > available && used > 0)
            {
                pages.Add([]);
                used = 0;
                if (block.Header is not null)
                {
                    pages[^1].Add((block.Header, top));
                    used = block.Header.Height;
                }
            }

            // For the first block of the first page used is still zero, so a top padding or
            // spacing that opens the content slot is dropped there as well, not only after a page
            // break. QuestPDF keeps that top padding on the first page.
            if (block.IsSpacer && used == 0) continue;
            pages[^1].Add((block, top + used));
            used += block.Height;
        }

        return pages;
    }
}
