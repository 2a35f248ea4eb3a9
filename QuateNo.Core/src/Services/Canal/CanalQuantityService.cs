/*
 * Estimates canal earthwork from a trapezoidal section, splitting section area times length 30/70
 * into cut and fill, with lining as mean width times length.
 */
namespace QuateNo.Core.Services.Canal;

public sealed class CanalQuantityService
{
    public QuantityResult Compute(double length, double bottomWidth, double depth, double sideSlope)
    {
        double top = bottomWidth + 2 * depth * sideSlope;
        double avgWidth = (bottomWidth + top) * 0.5;
        double area = avgWidth * depth;
        return new QuantityResult(area * length * 0.3, area * length * 0.7, avgWidth * length);
    }

    public QuantityResult ComputeStub() => Compute(1000, 2.0, 1.5, 1.5);

    public record QuantityResult(double CutVolume, double FillVolume, double LiningArea);

    public object BuildIpcParams(QuantityResult? result = null)
    {
        // Sample dimensions give area 6.375 m², so cut 1912.5, fill 4462.5, lining 4250.
        result ??= ComputeStub();
        return new { status = "ok", totalVolume = result.CutVolume + result.FillVolume, cutVolume = result.CutVolume, fillVolume = result.FillVolume, liningArea = result.LiningArea };
    }
}
