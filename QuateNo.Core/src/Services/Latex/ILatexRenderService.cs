/*
 * Both methods take a LaTeX expression and return a string; only one of them receives an output
 * directory.
 */
namespace QuateNo.Core.Services.Latex;

/// <summary>LaTeX 表达式渲染为 SVG 文件，返回文件路径。</summary>
public interface ILatexRenderService
{
    string RenderToPlaceholder(string latexExpression);

    string RenderToSvgPath(string latexExpression, string outputDirectory);
}
