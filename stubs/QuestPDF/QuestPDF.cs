// Stand-in for the QuestPDF package, which the package registry here does not serve. It keeps
// only the members Deskfolio's DocumentPdfService calls: the element tree becomes one HTML page
// and Debian's headless chromium prints it to PDF.
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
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
        /// <summary>
        /// Only Professional is declared here, while QuestPDF's own enum also has Community and
        /// Enterprise.
        /// </summary>
        Professional,
    }

    public enum FontWeight
    {
        Normal = 400,
        Bold = 700,
    }

    public interface IContainer;

    public sealed class PageSize(float width, float height)
    {
        public float Width { get; } = width;
        public float Height { get; } = height;
    }

    /// <summary>Text size, weight and colour; each call returns the same style.</summary>
    public sealed class TextStyle
    {
        private readonly List<string> css = [];

        public TextStyle FontSize(float size) => Add($"font-size:{Pt(size)}");
        public TextStyle Bold() => Add("font-weight:bold");
        public TextStyle Weight(FontWeight weight) => Add($"font-weight:{(int)weight}");
        public TextStyle FontColor(string color) => Add($"color:{color}");

        internal string Css => string.Join(";", css);

        internal static string Pt(float value) => value.ToString(CultureInfo.InvariantCulture) + "pt";

        /// <summary>
        /// QuestPDF's TextStyle is immutable and each call returns a new style. This stub instead
        /// appends to one list and returns the same instance, so every chained call changes the
        /// style it was called on.
        /// </summary>
        private TextStyle Add(string declaration)
        {
            css.Add(declaration);
            return this;
        }
    }
}

namespace QuestPDF.Helpers
{
    public static class PageSizes
    {
        public static PageSize Letter => new(612, 792);
    }

    public static class Colors
    {
        public const string White = "#FFFFFF";
        public const string Black = "#000000";

        public static class Grey
        {
            public const string Lighten4 = "#F5F5F5";
            public const string Lighten1 = "#BDBDBD";
            public const string Medium = "#9E9E9E";
            public const string Darken2 = "#616161";
            public const string Darken3 = "#424242";
            public const string Darken4 = "#212121";
        }
    }
}

namespace QuestPDF.Fluent
{
    public sealed class Document
    {
        private readonly DocumentContainer container = new();

        private Document()
        {
        }

        public static Document Create(Action<DocumentContainer> handler)
        {
            var document = new Document();
            handler(document.container);
            return document;
        }

        public byte[] GeneratePdf()
        {
            if (Settings.License is null)
            {
                throw new InvalidOperationException("Set QuestPDF.Settings.License before generating a PDF.");
            }

            // QuestPDF lays out and draws the PDF itself. This stub instead turns the element tree
            // into one HTML page and needs a chromium executable on the PATH to print it.
            return Chromium.PrintToPdf(container.ToHtml());
        }
    }

    public sealed class DocumentContainer
    {
        private readonly List<PageDescriptor> pages = [];

        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            pages.Add(page);
        }

        internal string ToHtml()
        {
            // One @page rule serves every page; the first page's size and margin win.
            var first = pages.FirstOrDefault() ?? new PageDescriptor();
            var html = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><style>");
            html.Append($"@page{{size:{TextStyle.Pt(first.PageSize.Width)} {TextStyle.Pt(first.PageSize.Height)};margin:{TextStyle.Pt(first.PageMargin)}}}");
            html.Append("*{box-sizing:border-box;print-color-adjust:exact;-webkit-print-color-adjust:exact}");
            html.Append("body{margin:0;font-family:sans-serif;font-size:12pt;line-height:1.2}");
            html.Append("</style></head><body>");
            foreach (var page in pages)
            {
                html.Append($"<div style=\"{page.TextStyle.Css}\">");
                page.Body.Render(html);
                html.Append("</div>");
            }

            return html.Append("</body></html>").ToString();
        }
    }

    public sealed class PageDescriptor
    {
        internal PageSize PageSize { get; private set; } = PageSizes.Letter;
        internal float PageMargin { get; private set; }
        internal TextStyle TextStyle { get; } = new();
        internal Container Body { get; } = new();

        public void Size(PageSize size) => PageSize = size;
        public void Margin(float value) => PageMargin = value;
        /// <summary>
        /// The function's return value is ignored here, whereas QuestPDF uses the style it returns.
        /// This works only because the stub's style methods change the passed style in place.
        /// </summary>
        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => style(TextStyle);
        public IContainer Content() => Body;
    }

    /// <summary>
    /// One slot of the tree: the wrappers set on it (outermost first), then at most one content.
    /// </summary>
    internal sealed class Container : IContainer
    {
        private readonly List<StringBuilder> wrappers = [];
        private Action<StringBuilder>? content;
        internal bool Hidden { get; set; }

        internal Container Wrap(string css)
        {
            wrappers.Add(new StringBuilder(css));
            return this;
        }

        /// <summary>Colours the border set last on this slot.</summary>
        internal Container ColorLastBorder(string color)
        {
            wrappers.LastOrDefault(w => w.ToString().StartsWith("border", StringComparison.Ordinal))?.Append($";border-color:{color}");
            return this;
        }

        internal void SetContent(Action<StringBuilder> render) => content = render;

        /// <param name="fill">Table cells stretch every wrapper to the row's height.</param>
        internal void Render(StringBuilder html, bool fill = false)
        {
            if (Hidden)
            {
                return;
            }

            foreach (var wrapper in wrappers)
            {
                html.Append($"<div style=\"{wrapper}{(fill ? ";height:100%" : "")}\">");
            }

            content?.Invoke(html);
            html.Append(string.Concat(Enumerable.Repeat("</div>", wrappers.Count)));
        }
    }

    public static class ContainerExtensions
    {
        private const string Align = "display:flex;flex-direction:column;align-items:";

        public static IContainer PaddingTop(this IContainer c, float value) => Slot(c).Wrap($"padding-top:{TextStyle.Pt(value)}");
        public static IContainer PaddingLeft(this IContainer c, float value) => Slot(c).Wrap($"padding-left:{TextStyle.Pt(value)}");
        public static IContainer PaddingVertical(this IContainer c, float value) => Slot(c).Wrap($"padding:{TextStyle.Pt(value)} 0");
        public static IContainer PaddingHorizontal(this IContainer c, float value) => Slot(c).Wrap($"padding:0 {TextStyle.Pt(value)}");
        public static IContainer AlignRight(this IContainer c) => Slot(c).Wrap(Align + "flex-end");
        public static IContainer AlignCenter(this IContainer c) => Slot(c).Wrap(Align + "center");
        public static IContainer Background(this IContainer c, string color) => Slot(c).Wrap($"background:{color}");
        public static IContainer Border(this IContainer c, float width) => Slot(c).Wrap($"border:{TextStyle.Pt(width)} solid");
        public static IContainer BorderBottom(this IContainer c, float width) => Slot(c).Wrap($"border-bottom:{TextStyle.Pt(width)} solid");
        public static IContainer BorderColor(this IContainer c, string color) => Slot(c).ColorLastBorder(color);

        public static IContainer DefaultTextStyle(this IContainer c, Func<TextStyle, TextStyle> style) =>
            Slot(c).Wrap(style(new TextStyle()).Css);

        public static IContainer ShowIf(this IContainer c, bool condition)
        {
            Slot(c).Hidden |= !condition;
            return c;
        }

        public static IContainer Element(this IContainer c, Func<IContainer, IContainer> handler) => handler(c);

        public static void Element(this IContainer c, Action<IContainer> handler) => handler(c);

        public static TextStyle Text(this IContainer c, string? text)
        {
            var style = new TextStyle();
            Slot(c).SetContent(html =>
                html.Append($"<div style=\"white-space:pre-line;{style.Css}\">{WebUtility.HtmlEncode(text ?? string.Empty)}</div>"));
            return style;
        }

        public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
        {
            var column = new ColumnDescriptor();
            handler(column);
            Slot(c).SetContent(column.Render);
        }

        public static void Row(this IContainer c, Action<RowDescriptor> handler)
        {
            var row = new RowDescriptor();
            handler(row);
            Slot(c).SetContent(row.Render);
        }

        public static void Table(this IContainer c, Action<TableDescriptor> handler)
        {
            var table = new TableDescriptor();
            handler(table);
            Slot(c).SetContent(table.Render);
        }

        private static Container Slot(IContainer c) => (Container)c;
    }

    /// <summary>A vertical stack with a gap between its visible items.</summary>
    public sealed class ColumnDescriptor
    {
        private readonly List<Container> items = [];
        private float spacing;

        public void Spacing(float value) => spacing = value;

        public IContainer Item()
        {
            var item = new Container();
            items.Add(item);
            return item;
        }

        internal void Render(StringBuilder html)
        {
            html.Append($"<div style=\"display:flex;flex-direction:column;gap:{TextStyle.Pt(spacing)}\">");
            foreach (var item in items.Where(i => !i.Hidden))
            {
                html.Append("<div>");
                item.Render(html);
                html.Append("</div>");
            }

            html.Append("</div>");
        }
    }

    /// <summary>Side-by-side items, sharing the width by relative size or taking a constant one.</summary>
    public sealed class RowDescriptor
    {
        private readonly List<(string Css, Container Item)> items = [];

        public IContainer RelativeItem(float size = 1) => Add($"flex:{size.ToString(CultureInfo.InvariantCulture)} 1 0;min-width:0");

        public IContainer ConstantItem(float size) => Add($"flex:0 0 {TextStyle.Pt(size)}");

        internal void Render(StringBuilder html)
        {
            html.Append("<div style=\"display:flex\">");
            foreach (var (css, item) in items)
            {
                html.Append($"<div style=\"{css}\">");
                item.Render(html);
                html.Append("</div>");
            }

            html.Append("</div>");
        }

        private Container Add(string css)
        {
            var item = new Container();
            items.Add((css, item));
            return item;
        }
    }

    /// <summary>A grid of the defined columns, the header cells first, filled left to right.</summary>
    public sealed class TableDescriptor
    {
        private readonly TableColumnsDefinitionDescriptor columns = new();
        private readonly TableCellDescriptor header = new();
        private readonly TableCellDescriptor body = new();

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(columns);

        public void Header(Action<TableCellDescriptor> handler) => handler(header);

        public IContainer Cell() => body.Cell();

        internal void Render(StringBuilder html)
        {
            html.Append($"<div style=\"display:grid;padding:0.5pt;grid-template-columns:{string.Join(" ", columns.Widths)}\">");
            foreach (var cell in header.Cells.Concat(body.Cells))
            {
                // Half-point overlaps, inside the grid's padding, let neighbouring cell borders draw as one line.
                html.Append("<div style=\"margin:-0.5pt\">");
                cell.Render(html, fill: true);
                html.Append("</div>");
            }

            html.Append("</div>");
        }
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        internal List<string> Widths { get; } = [];

        public void RelativeColumn(float size = 1) => Widths.Add($"minmax(0,{size.ToString(CultureInfo.InvariantCulture)}fr)");

        public void ConstantColumn(float size) => Widths.Add(TextStyle.Pt(size));
    }

    public sealed class TableCellDescriptor
    {
        internal List<Container> Cells { get; } = [];

        public IContainer Cell()
        {
            var cell = new Container();
            Cells.Add(cell);
            return cell;
        }
    }

    /// <summary>Prints an HTML page with headless chromium in a throwaway folder and profile.</summary>
    internal static class Chromium
    {
        internal static byte[] PrintToPdf(string html)
        {
            var work = Directory.CreateTempSubdirectory("questpdf-");
            try
            {
                var page = Path.Combine(work.FullName, "page.html");
                var pdf = Path.Combine(work.FullName, "page.pdf");
                File.WriteAllText(page, html);

                var start = new ProcessStartInfo("chromium") { RedirectStandardOutput = true, RedirectStandardError = true };
                foreach (var arg in new[]
                         {
                             "--headless", "--no-sandbox", "--disable-gpu", "--no-pdf-header-footer",
                             $"--user-data-dir={Path.Combine(work.FullName, "profile")}",
                             $"--print-to-pdf={pdf}", new Uri(page).AbsoluteUri,
                         })
                {
                    start.ArgumentList.Add(arg);
                }

                using var process = Process.Start(start)!;
                var stdout = process.StandardOutput.ReadToEndAsync();
                var stderr = process.StandardError.ReadToEndAsync();
                process.WaitForExit();
                if (process.ExitCode != 0 || !File.Exists(pdf))
                {
                    throw new InvalidOperationException($"chromium could not print the PDF: {stderr.Result}{stdout.Result}");
                }

                return File.ReadAllBytes(pdf);
            }
            finally
            {
                work.Delete(recursive: true);
            }
        }
    }
}
