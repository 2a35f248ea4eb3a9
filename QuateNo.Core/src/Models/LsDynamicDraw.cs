/*
 * Record with int ids holding a draw type, name and JSON parameters (default "{}"), optional line,
 * text and label strings, a creation date as text, and sync fields.
 */
namespace QuateNo.Core.Models;

public sealed class LsDynamicDraw
{
    public int Id { get; set; }
    public string DdpType { get; set; } = string.Empty;
    public string DdpName { get; set; } = string.Empty;
    public string DdpParamJson { get; set; } = "{}";
    public string? LineInfo { get; set; }
    public string? TextInfo { get; set; }
    public string? LabelInfo { get; set; }
    public int Version { get; set; } = 1;
    public int? SyncId { get; set; }
    public int DirtyFlag { get; set; }
    public string? CreateDate { get; set; }
}
