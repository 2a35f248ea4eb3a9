/*
 * Writes a LaTeX expression as HTML-encoded plain text inside a fixed 200×40 SVG file and returns
 * that file's path. The placeholder overload writes into the system temp directory.
 */
namespace QuateNo.Core.Services.Latex;

/// <summary>占位渲染：将 LaTeX 表达式以文本形式写入简单 SVG。</summary>
public sealed class LatexRenderService : ILatexRenderService
{
    public string RenderToPlaceholder(string latexExpression)
        => RenderToSvgPath(latexExpression, Path.GetTempPath());

    public string RenderToSvgPath(string latexExpression, string outputDirectory)
    {
        Directory.CreateDirectory(outputDirectory);
        // Each non-alphanumeric character becomes an underscore, and the result is trimmed and
        // capped at 32 characters, so "x^2+1" gives "x_2_1". The GUID keeps file names distinct
        // when expressions repeat.
        var safeName = string.Concat(latexExpression.Select(c => char.IsLetterOrDigit(c) ? c : '_')).Trim('_');
        if (safeName.Length > 32) safeName = safeName[..32];
        var path = Path.Combine(outputDirectory, $"latex_{safeName}_{Guid.NewGuid():N}.svg");
        var escaped = System.Net.WebUtility.HtmlEncode(latexExpression);
        File.WriteAllText(path,
            $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"200\" height=\"40\">\r\n" +
            $"  <text x=\"4\" y=\"24\" font-family=\"Cambria Math, serif\" font-size=\"16\">{escaped}</text>\r\n" +
            $"</svg>");
        return path;
    }
}
