/*
 * Works out how many sheets of a given width a cross-section drawing of a total length needs.
 */
namespace QuateNo.Core.Services.Common;

/// <summary>横断面分幅。</summary>
public sealed class CrossFramingService
{
    public object BuildCrossFraming(string module, double sectionWidth, double totalLength, double sheetWidth = 200)
    {
        sheetWidth = sheetWidth > 0 ? sheetWidth : 200;
        // Partial sheets round up, with a minimum of one: 450 over 200 gives 3, and zero length
        // gives 1.
        var sheets = Math.Max(1, (int)Math.Ceiling(totalLength / sheetWidth));
        return new { status = "ok", module, frameCount = sheets, sectionWidth, totalLength, sheetWidth };
    }
}
