/*
 * Builds anonymous parameter objects for drawing a gate chamber and for its dimension annotations,
 * echoing the inputs with fixed tags and counts.
 */
namespace QuateNo.Core.Services.Gate;

/// <summary>闸门设计：闸室绘图与标注参数。</summary>
public sealed class GateDesignService
{
    public object BuildDrawParams(double chamberWidth, double chamberHeight, double gateOpening)
        => new { chamberWidth, chamberHeight, gateOpening, entityType = "GateChamber" };

    public object BuildDimensionParams(string part, double width = 4, double height = 3)
        => new { status = "ok", part, width, height, dimCount = 4 };
}
