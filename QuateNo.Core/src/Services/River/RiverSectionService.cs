/*
 * Packs bottom width, depth and side slope, unchanged, into an anonymous object tagged module HD.
 */
namespace QuateNo.Core.Services.River;

/// <summary>
/// 河道横断面参数。
/// </summary>
public sealed class RiverSectionService
{
    public object BuildSectionParams(double bottomWidth, double depth, double sideSlope) => new
    {
        bottomWidth,
        depth,
        sideSlope,
        module = "HD",
    };
}
