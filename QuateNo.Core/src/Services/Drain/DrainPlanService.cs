/*
 * Wraps the sheet count and sheet and total lengths, defaulting to 500 and 2000, in an anonymous
 * result object.
 */
namespace QuateNo.Core.Services.Drain;

public sealed class DrainPlanService
{
    public object BuildPlanFramingParams(int sheetCount, double sheetLength = 500, double totalLength = 2000)
        => new { status = "ok", sheetCount, sheetLength, totalLength, module = "PQ" };
}
