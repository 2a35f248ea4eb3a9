/*
 * Packs a diameter and depth with a fixed module tag into an anonymous object.
 */
namespace QuateNo.Core.Services.Pipeline;

public sealed class PipelineSectionService
{
    public object BuildSectionParams(double diameter, double depth) => new
    {
        diameter,
        depth,
        module = "GD",
    };
}
