/*
 * Builds report export text from a title and a body in plain text, Markdown or RTF form. Export
 * picks the writer from a format name, and FormatFromPath turns a file extension into a name it
 * accepts. The Markdown and RTF writers split the body into lines with SplitLines, and RTF also
 * escapes each line with EscapeRtf.
 */
namespace QuateNo.Core.Services.Common;

/// <summary>
/// 报告导出服务
/// 支持将报告导出为 TXT、Markdown、RTF 格式
/// </summary>
public sealed class ReportExportService
{
    /// <summary>导出为纯文本</summary>
    public string ToPlainText(string title, string reportText)
    {
        // The body is appended unchanged, so its own line endings are kept; a blank or whitespace
        // title adds no heading lines.
        return (string.IsNullOrWhiteSpace(title) ? "" : $"{title.Trim()}{Environment.NewLine}{Environment.NewLine}") + reportText;
    }

    /// <summary>导出为 Markdown</summary>
    public string ToMarkdown(string title, string reportText)
    {
        var sb = new System.Text.StringBuilder();
        if (!string.IsNullOrWhiteSpace(title))
        {
            // The title becomes a level-one heading, followed by one empty line before the body.
            sb.Append("# ").Append(title.Trim()).AppendLine().AppendLine();
        }
        // Each line is re-emitted with AppendLine, so mixed \r\n, \n or \r endings all become
        // Environment.NewLine.
        foreach (var line in SplitLines(reportText))
        {
            sb.AppendLine(line);
        }
        return sb.ToString();
    }

    /// <summary>导出为 RTF（Rich Text Format）</summary>
    public string ToRtf(string title, string reportText)
    {
        var sb = new System.Text.StringBuilder();
        // The RTF header opens the group that the closing brace at the end of the method closes.
        sb.Append(@"{\rtf1\ansi\deff0{\fonttbl{\f0\fnil\fcharset134 SimSun;}}\f0\fs22 ");
        if (!string.IsNullOrWhiteSpace(title))
        {
            // 粗体标题
            sb.Append(@"\b ").Append(EscapeRtf(title.Trim())).Append(@"\b0\par\par ");
        }
        foreach (var line in SplitLines(reportText))
        {
            // Each line is written as its own paragraph, so an empty or null body yields just the
            // header and closing brace.
            sb.Append(EscapeRtf(line)).Append(@"\par ");
        }
        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>根据 format 参数自动选择导出格式</summary>
    public string Export(string title, string reportText, string format)
    {
        // Null falls back to "txt", and a leading dot, surrounding spaces and case are dropped, so
        // " .MD" becomes "md"; any unknown name falls through to plain text.
        var normalized = (format ?? "txt").Trim().TrimStart('.').ToLowerInvariant();
        return normalized switch
        {
            "md" or "markdown" => ToMarkdown(title, reportText),
            "rtf" => ToRtf(title, reportText),
            _ => ToPlainText(title, reportText)
        };
    }

    /// <summary>检测导出文件的格式</summary>
    public static string FormatFromPath(string path)
    {
        var extension = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        // Only md, markdown and rtf pass through; every other extension, including none, maps to
        // "txt".
        return extension is "md" or "markdown" or "rtf" ? extension : "txt";
    }

    /// <summary>RTF 特殊字符转义</summary>
    private static string EscapeRtf(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var c in s)
        {
            switch (c)
            {
                case '\\':
                case '{':
                case '}':
                    // Backslash and braces are RTF control characters, so each is emitted with a
                    // preceding backslash.
                    sb.Append('\\').Append(c);
                    break;
                default:
                    if (c > 127)
                    {
                        // Unicode 编码
                        sb.Append($"\\u{Convert.ToInt32(c)}?");
                    }
                    else
                    {
                        sb.Append(c);
                    }
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>按行分割文本</summary>
    private static IEnumerable<string> SplitLines(string text)
    {
        // Null or empty text yields no lines.
        if (string.IsNullOrEmpty(text)) yield break;
        using var reader = new StringReader(text);
        string? line;
        // ReadLine splits on \r\n, \n or \r, and a trailing newline does not produce an extra
        // empty line.
        while ((line = reader.ReadLine()) != null)
        {
            yield return line;
        }
    }
}
