// Stand-in for the QuestPDF package, which no registry here serves. It holds only the members
// that ZalneRel's PDF code calls, written from those calls, and writes real PDF files through
// PdfPig with the DejaVu TrueType fonts. Left out: every other QuestPDF member, italics and font
// families, images other than PNG and JPEG, text that splits across pages (a text block moves to
// the next page whole), and the licence check (Settings.License is kept but has no effect).
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType
    {
        Community,
        Professional,
        Enterprise
    }

    public interface IContainer
    {
    }

    public interface IDocumentContainer
    {
        void Page(Action<Fluent.PageDescriptor> handler);
    }

    public interface IDocument
    {
        DocumentMetadata GetMetadata();
        void Compose(IDocumentContainer container);
    }

    public class DocumentMetadata
    {
        public string? Title { get; set; }
        public string? Author { get; set; }
        public string? Subject { get; set; }
    }

    /// <summary>
    /// Unset values are taken from the enclosing style.
    /// </summary>
    public sealed record TextStyle
    {
        public static TextStyle Default { get; } = new() { Size = 12, Color = "#000000", IsBold = false };

        internal float? Size { get; init; }
        internal string? Color { get; init; }
        internal bool? IsBold { get; init; }

        public TextStyle FontSize(float value) => this with { Size = value };
        public TextStyle FontColor(string color) => this with { Color = color };

        internal TextStyle Over(TextStyle parent) => new()
        {
            Size = Size ?? parent.Size,
            Color = Color ?? parent.Color,
            IsBold = IsBold ?? parent.IsBold
        };
    }
}

namespace QuestPDF.Helpers
{
    public readonly record struct PageSize(float Width, float Height);

    public static class PageSizes
    {
        public static PageSize A4 => new(595.28f, 841.89f);

        public static PageSize Landscape(this PageSize size) => new(size.Height, size.Width);
    }

    /// <summary>
    /// The Material Design shades that the callers use, as "#RRGGBB".
    /// </summary>
    public static class Colors
    {
        public const string White = "#FFFFFF";

        public static class Grey
        {
            public const string Lighten3 = "#EEEEEE";
            public const string Lighten2 = "#E0E0E0";
            public const string Lighten1 = "#BDBDBD";
            public const string Medium = "#9E9E9E";
            public const string Darken1 = "#757575";
            public const string Darken3 = "#424242";
            public const string Darken4 = "#212121";
        }

        public static class Green
        {
            public const string Lighten4 = "#C8E6C9";
            public const string Lighten3 = "#A5D6A7";
        }

        public static class Amber
        {
            public const string Lighten4 = "#FFECB3";
            public const string Lighten3 = "#FFE082";
        }

        public static class Red
        {
            public const string Lighten4 = "#FFCDD2";
        }
    }
}

namespace QuestPDF.Fluent
{
    public sealed class Document : IDocument, IDocumentContainer
    {
        private readonly Action<IDocumentContainer> _compose;
        internal List<PageDescriptor> Pages { get; } = [];

        private Document(Action<IDocumentContainer> compose) => _compose = compose;

        public static Document Create(Action<IDocumentContainer> handler) => new(handler);

        public DocumentMetadata GetMetadata() => new();
        public void Compose(IDocumentContainer container) => _compose(container);

        void IDocumentContainer.Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            Pages.Add(page);
        }
    }

    public static class GenerateExtensions
    {
        /// <summary>
        /// Lays the document out and writes it to the file.
        /// </summary>
        public static void GeneratePdf(this IDocument document, string filePath)
        {
            var container = Document.Create(document.Compose);
            container.Compose(container);
            File.WriteAllBytes(filePath, PdfWriter.Write(container.Pages, document.GetMetadata()));
        }
    }

    public sealed class PageDescriptor
    {
        internal PageSize PageSize { get; private set; } = PageSizes.A4;
        internal float MarginSize { get; private set; }
        internal string? Color { get; private set; }
        internal TextStyle Style { get; private set; } = TextStyle.Default;
        internal Container HeaderSlot { get; } = new();
        internal Container ContentSlot { get; } = new();
        internal Container FooterSlot { get; } = new();

        public void Size(PageSize size) => PageSize = size;
        public void Margin(float value) => MarginSize = value;
        public void PageColor(string color) => Color = color;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(new TextStyle()).Over(TextStyle.Default);
        public IContainer Header() => HeaderSlot;
        public IContainer Content() => ContentSlot;
        public IContainer Footer() => FooterSlot;
    }

    public sealed class ColumnDescriptor
    {
        internal ColumnElement Column { get; } = new();

        public void Spacing(float value) => Column.Spacing = value;

        public IContainer Item()
        {
            var item = new Container();
            Column.Items.Add(item);
            return item;
        }
    }

    public sealed class RowDescriptor
    {
        internal RowElement Row { get; } = new();

        public void Spacing(float value) => Row.Spacing = value;
        public IContainer RelativeItem(float size = 1) => Add(RowItemKind.Relative, size);
        public IContainer ConstantItem(float size) => Add(RowItemKind.Constant, size);
        public IContainer AutoItem() => Add(RowItemKind.Auto, 0);

        private Container Add(RowItemKind kind, float size)
        {
            var item = new Container();
            Row.Items.Add((kind, size, item));
            return item;
        }
    }

    public sealed class TableDescriptor
    {
        internal TableElement Table { get; } = new();

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(Table));

        public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Table.HeaderCells));

        public IContainer Cell() => new TableCellDescriptor(Table.Cells).Cell();
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        private readonly TableElement _table;

        internal TableColumnsDefinitionDescriptor(TableElement table) => _table = table;

        public void ConstantColumn(float width) => _table.Columns.Add((true, width));
        public void RelativeColumn(float size = 1) => _table.Columns.Add((false, size));
    }

    public sealed class TableCellDescriptor
    {
        private readonly List<Container> _cells;

        internal TableCellDescriptor(List<Container> cells) => _cells = cells;

        public IContainer Cell()
        {
            var cell = new Container();
            _cells.Add(cell);
            return cell;
        }
    }

    public sealed class TextDescriptor
    {
        internal TextElement Text { get; } = new();

        public TextSpanDescriptor Span(string? text) => Text.Add(new TextSpan { Text = text ?? string.Empty });
        public TextSpanDescriptor Line(string? text) => Span((text ?? string.Empty) + "\n");
        public TextSpanDescriptor CurrentPageNumber() => Text.Add(new TextSpan { Kind = SpanKind.PageNumber });
        public TextSpanDescriptor TotalPages() => Text.Add(new TextSpan { Kind = SpanKind.TotalPages });
    }

    public sealed class TextSpanDescriptor
    {
        private readonly TextSpan _span;

        internal TextSpanDescriptor(TextSpan span) => _span = span;

        public TextSpanDescriptor FontSize(float value) => Set(_span.Style.FontSize(value));
        public TextSpanDescriptor FontColor(string color) => Set(_span.Style.FontColor(color));
        public TextSpanDescriptor Bold() => Set(_span.Style with { IsBold = true });
        /// <summary>
        /// SemiBold draws as full bold, because only the regular and bold DejaVu faces are loaded;
        /// QuestPDF asks for weight 600, which lies between normal and bold.
        /// </summary>
        public TextSpanDescriptor SemiBold() => Bold();

        private TextSpanDescriptor Set(TextStyle style)
        {
            _span.Style = style;
            return this;
        }
    }

    /// <summary>
    /// Each call wraps what the container holds in a new element and returns the container inside
    /// it, so calls chain from the outside in.
    /// </summary>
    public static class ContainerExtensions
    {
        private static IContainer Wrap(IContainer container, WrapperElement element)
        {
            ((Container)container).Child = element;
            return element.Inner;
        }

        public static IContainer Padding(this IContainer c, float value) => Wrap(c, new PaddingElement(value, value, value, value));
        public static IContainer PaddingTop(this IContainer c, float value) => Wrap(c, new PaddingElement(0, value, 0, 0));
        public static IContainer PaddingLeft(this IContainer c, float value) => Wrap(c, new PaddingElement(value, 0, 0, 0));
        public static IContainer PaddingVertical(this IContainer c, float value) => Wrap(c, new PaddingElement(0, value, 0, value));
        public static IContainer PaddingHorizontal(this IContainer c, float value) => Wrap(c, new PaddingElement(value, 0, value, 0));
        public static IContainer Border(this IContainer c, float width) => Wrap(c, new BorderElement { Width = width });
        public static IContainer Background(this IContainer c, string color) => Wrap(c, new BackgroundElement { Color = color });
        public static IContainer AlignCenter(this IContainer c) => Wrap(c, new AlignElement { Horizontal = 0.5f });
        public static IContainer AlignRight(this IContainer c) => Wrap(c, new AlignElement { Horizontal = 1f });
        public static IContainer AlignMiddle(this IContainer c) => Wrap(c, new AlignElement { Vertical = 0.5f });
        public static IContainer Height(this IContainer c, float value) => Wrap(c, new HeightElement { Exact = value });
        public static IContainer MinHeight(this IContainer c, float value) => Wrap(c, new HeightElement { Minimum = value });
        public static IContainer DefaultTextStyle(this IContainer c, Func<TextStyle, TextStyle> handler) => Wrap(c, new StyleElement { Style = handler(new TextStyle()) });

        /// <summary>
        /// Sets the colour of the border that this container sits in.
        /// </summary>
        public static IContainer BorderColor(this IContainer c, string color)
        {
            if (((Container)c).Owner is BorderElement border)
                border.Color = color;
            return c;
        }

        public static void Element(this IContainer c, Action<IContainer> handler) => handler(c);
        public static IContainer Element(this IContainer c, Func<IContainer, IContainer> handler) => handler(c);

        public static void LineHorizontal(this IContainer c, float width) => ((Container)c).Child = new LineElement { Thickness = width };
        public static void Image(this IContainer c, byte[] imageData) => ((Container)c).Child = new ImageElement(imageData);

        public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
        {
            var descriptor = new ColumnDescriptor();
            handler(descriptor);
            ((Container)c).Child = descriptor.Column;
        }

        public static void Row(this IContainer c, Action<RowDescriptor> handler)
        {
            var descriptor = new RowDescriptor();
            handler(descriptor);
            ((Container)c).Child = descriptor.Row;
        }

        public static void Table(this IContainer c, Action<TableDescriptor> handler)
        {
            var descriptor = new TableDescriptor();
            handler(descriptor);
            ((Container)c).Child = descriptor.Table;
        }

        public static void Text(this IContainer c, Action<TextDescriptor> handler)
        {
            var descriptor = new TextDescriptor();
            handler(descriptor);
            ((Container)c).Child = descriptor.Text;
        }

        public static TextSpanDescriptor Text(this IContainer c, string? text)
        {
            var descriptor = new TextDescriptor();
            ((Container)c).Child = descriptor.Text;
            return descriptor.Span(text);
        }
    }
}
