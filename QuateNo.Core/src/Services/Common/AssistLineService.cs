/*
 * Returns a status object listing assist lines for one module, where line i sits at offset × (i +
 * 1) on a layer named after the module.
 */
using System.Linq;

namespace QuateNo.Core.Services.Common;

/// <summary>辅助线IPC服务。</summary>
public sealed class AssistLineService
{
    public object BuildAssistLines(string module, int lineCount = 2, double offset = 5.0)
    {
        // Zero or negative counts become 1, so offset 5.0 with count 0 yields one line at 5.0.
        lineCount = System.Math.Max(1, lineCount);
        var lines = Enumerable.Range(0, lineCount)
            .Select(i => new { index = i, offset = offset * (i + 1), layer = "HDG_" + module + "_ASSIST" })
            .ToArray();
        return new { status = "ok", module, lineCount = lines.Length, lines };
    }
}
