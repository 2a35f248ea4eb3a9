/*
 * Wraps pond area and depth, tagged with module SQ, into an anonymous object.
 */
namespace QuateNo.Core.Services.Pond;

/// <summary>池参数构造。</summary>
public sealed class PondSectionService
{
    public object BuildPondParams(double area, double depth) => new { area = area, depth = depth, module = "SQ" };
}
