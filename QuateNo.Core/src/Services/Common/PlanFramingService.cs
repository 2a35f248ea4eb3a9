/*
 * Counts the plan sheets needed for a total length. A non-positive sheet length becomes 500, and
 * the count rounds up to at least one.
 */
namespace QuateNo.Core.Services.Common;

/// <summary>平断面分幅。</summary>
public sealed class PlanFramingService
{
    public object BuildPlanFraming(string module, double totalLength, double sheetLength = 500)
    {
        sheetLength = sheetLength > 0 ? sheetLength : 500;
        var sheets = Math.Max(1, (int)Math.Ceiling(totalLength / sheetLength));
        return new { status = "ok", module, sheetCount = sheets, sheetLength, totalLength };
    }
}
