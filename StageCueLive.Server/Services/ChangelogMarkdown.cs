using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace StageCueLive.Server.Services;

/// <summary>
/// A tiny, dependency-free Markdown renderer sized for the changelog.
///
/// Just headings, lists and paragraphs plus inline bold/code are handled.
/// Every line is HTML-encoded before the inline patterns run, so the
/// generated markup cannot carry anything but the tags this produces.
/// </summary>
public static class ChangelogMarkdown
{
    /// <summary>
    /// Renders the changelog's Markdown into HTML. A line that is indented is
    /// a continuation of the line before it and is merged into it rather than
    /// starting a new paragraph or list entry.
    /// </summary>
    public static string ToHtml(string markdown)
    {
        var html = new StringBuilder();
        // CRLF is normalised first so the trailing '\r' never ends up inside headings or list
        // text.
        var lines = MergeWrappedLines(markdown.Replace("\r\n", "\n").Split('\n'));
        var inList = false;

        void CloseListIfOpen()
        {
            if (inList)
            {
                html.AppendLine("</ul>");
                inList = false;
            }
        }

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (string.IsNullOrWhiteSpace(line))
            {
                CloseListIfOpen();
                continue;
            }

            // "### " is tested before "## " and "# ", since the shorter prefixes would not match
            // these lines but the order keeps each heading level distinct.
            if (line.StartsWith("### "))
            {
                CloseListIfOpen();
                html.AppendLine($"<h3>{FormatInline(line[4..])}</h3>");
                continue;
            }
            if (line.StartsWith("## "))
            {
                CloseListIfOpen();
                html.AppendLine($"<h2>{FormatInline(line[3..])}</h2>");
                continue;
            }
            if (line.StartsWith("# "))
            {
                CloseListIfOpen();
                html.AppendLine($"<h1>{FormatInline(line[2..])}</h1>");
                continue;
            }
            if (line.StartsWith("- ") || line.StartsWith("* "))
            {
                if (!inList)
                {
                    html.AppendLine("<ul>");
                    inList = true;
                }
                html.AppendLine($"<li>{FormatInline(line[2..])}</li>");
                continue;
            }

            CloseListIfOpen();
            html.AppendLine($"<p>{FormatInline(line)}</p>");
        }

        CloseListIfOpen();
        return html.ToString();
    }

    /// <summary>
    /// Joins indented continuation lines back onto the line before them.
    /// </summary>
    private static List<string> MergeWrappedLines(string[] rawLines)
    {
        var merged = new List<string>();
        foreach (var raw in rawLines)
        {
            var isBlank = string.IsNullOrWhiteSpace(raw);
            var trimmed = raw.TrimStart();
            var isHeadingOrBullet = !isBlank
                && (trimmed.StartsWith('#') || trimmed.StartsWith("- ") || trimmed.StartsWith("* "));
            // A continuation is any indented line that is not blank, a heading or a bullet; an
            // indented "- x" stays its own list entry.
            var isContinuation = !isBlank && !isHeadingOrBullet && raw.Length != raw.TrimStart().Length;

            // An indented first line has nothing to join onto and is kept as its own line.
            if (isBlank || !isContinuation || merged.Count == 0)
                merged.Add(raw.TrimEnd());
            else
                merged[^1] = merged[^1] + " " + raw.Trim();
        }
        return merged;
    }

    private static string FormatInline(string text)
    {
        // Encoding runs before the patterns, so the only tags in the output are the strong and
        // code tags added here; '*' and '`' are not encoded.
        var safe = WebUtility.HtmlEncode(text);
        // Bold is applied before code, so "**" inside backticks still becomes strong.
        safe = BoldPattern.Replace(safe, "<strong>$1</strong>");
        safe = CodePattern.Replace(safe, "<code>$1</code>");
        return safe;
    }

    private static readonly Regex BoldPattern = new(@"\*\*(.+?)\*\*", RegexOptions.Compiled);
    private static readonly Regex CodePattern = new(@"`([^`]+?)`", RegexOptions.Compiled);
}
