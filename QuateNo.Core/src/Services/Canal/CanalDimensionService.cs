/*
 * Wraps a chainage and label in an anonymous object marked ok with canal dimension type.
 */
namespace QuateNo.Core.Services.Canal;

public sealed class CanalDimensionService
{
    public object BuildDimensionParams(double chainage, string label = "K0+000")
        => new { status = "ok", chainage, label, dimensionType = "canal" };
}
