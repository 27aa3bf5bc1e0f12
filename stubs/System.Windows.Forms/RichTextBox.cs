// Stand-in for System.Windows.Forms.RichTextBox (Windows only under .NET 10): only what the uploaders
// call to turn RTF into plain text (Rtf setter, Text getter, Dispose). The RTF is turned into HTML by
// the RtfPipe package, and that HTML into text with HtmlAgilityPack: paragraphs and line breaks become
// "\n", tabs and table cells "\t". Like the real control, setting RTF that can't be read throws
// ArgumentException.

using System.Text;
using HtmlAgilityPack;

namespace System.Windows.Forms;

/// <summary>Holds RTF and gives its plain text.</summary>
public class RichTextBox : IDisposable
{
    private static readonly HashSet<string> BlockElements = new(StringComparer.OrdinalIgnoreCase)
    {
        "p", "div", "li", "ul", "ol", "tr", "table", "h1", "h2", "h3", "h4", "h5", "h6",
        "blockquote", "pre", "dl", "dt", "dd", "hr", "section", "article", "header", "footer",
    };

    private static readonly HashSet<string> SkippedElements = new(StringComparer.OrdinalIgnoreCase)
    {
        "script", "style", "head", "title", "colgroup",
    };

    static RichTextBox()
    {
        // RTF names Windows code pages (\ansicpg1252, \fcharset...): make them known to .NET.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    private string _rtf = string.Empty;
    private string _text = string.Empty;

    /// <summary>The RTF content. Setting it replaces the text.</summary>
    /// <exception cref="ArgumentException">The value is not RTF that can be read.</exception>
    public string Rtf
    {
        get => _rtf;
        set
        {
            var rtf = value ?? string.Empty;
            _text = rtf.Length == 0 ? string.Empty : ToPlainText(rtf);
            _rtf = rtf;
        }
    }

    /// <summary>The plain text of the content.</summary>
    public string Text => _text;

    /// <summary>Nothing to free: present so that callers can use <c>using</c>.</summary>
    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }

    private static string ToPlainText(string rtf)
    {
        if (!rtf.TrimStart().StartsWith(@"{\rtf", StringComparison.Ordinal))
            throw new ArgumentException("File format is not valid.", nameof(Rtf));

        string html;
        try
        {
            html = RtfPipe.Rtf.ToHtml(rtf);
        }
        catch (Exception ex)
        {
            throw new ArgumentException("File format is not valid.", nameof(Rtf), ex);
        }

        var document = new HtmlDocument();
        document.LoadHtml(html);

        var text = new StringBuilder();
        AppendText(document.DocumentNode, text);
        return text.ToString().TrimEnd('\n');
    }

    private static void AppendText(HtmlNode node, StringBuilder text)
    {
        switch (node.NodeType)
        {
            case HtmlNodeType.Text:
                text.Append(HtmlEntity.DeEntitize(((HtmlTextNode)node).Text).Replace('\u00A0', ' '));
                return;
            case HtmlNodeType.Comment:
                return;
            case HtmlNodeType.Element:
                break;
            default:
                foreach (var child in node.ChildNodes)
                    AppendText(child, text);
                return;
        }

        var name = node.Name;
        if (SkippedElements.Contains(name))
            return;

        if (name.Equals("br", StringComparison.OrdinalIgnoreCase))
        {
            text.Append('\n');
            return;
        }

        // RtfPipe writes an RTF tab as an empty inline-block span.
        if (name.Equals("span", StringComparison.OrdinalIgnoreCase)
            && !node.HasChildNodes
            && node.GetAttributeValue("style", string.Empty).Contains("inline-block", StringComparison.OrdinalIgnoreCase))
        {
            text.Append('\t');
            return;
        }

        if ((name.Equals("td", StringComparison.OrdinalIgnoreCase) || name.Equals("th", StringComparison.OrdinalIgnoreCase))
            && node.PreviousSibling is not null
            && text.Length > 0 && text[^1] != '\n')
        {
            text.Append('\t');
        }

        var isBlock = BlockElements.Contains(name);
        if (isBlock)
            StartLine(text);

        foreach (var child in node.ChildNodes)
            AppendText(child, text);

        if (isBlock)
            StartLine(text);
    }

    private static void StartLine(StringBuilder text)
    {
        if (text.Length > 0 && text[^1] != '\n')
            text.Append('\n');
    }
}
