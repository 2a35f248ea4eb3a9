/*
 * Holds one canal cross-section row; the NaN defaults mark absent values that the importer's
 * interpolation fills in.
 */
namespace QuateNo.Core.Services.Excel;

public sealed class CanalSectionRow
{
    public int RowIndex { get; init; }
    public double SurveyChainage { get; set; }
    public double DesignInvert { get; set; }
    public double LeftOffset { get; set; }
    public double RightOffset { get; set; }
    public bool Interpolated { get; set; }
    public bool LegacyTwoColumn { get; set; }
    /// <summary>
    /// Defaulting to NaN rather than 0 lets Interpolate tell a missing value from a real zero.
    /// </summary>
    public double DesignChainage { get; set; } = double.NaN;
    public double OriginalInvert { get; set; } = double.NaN;
    public string GroundType { get; set; } = "";
    public string TemplateName { get; set; } = "";
    public string Remark { get; set; } = "";
}
