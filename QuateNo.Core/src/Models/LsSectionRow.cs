namespace QuateNo.Core.Models;

/// <summary>
/// A row in the ls_section_row table storing freeze/no-freeze section data.
/// Rows are synced to cloud via sync_id.
/// </summary>
public sealed class LsSectionRow
{
    public int Id { get; set; }
    public int ProjectId { get; set; }
    public int RowIndex { get; set; }
    /// <summary>
    /// The repository stores null as SQL NULL and reads it back as null.
    /// </summary>
    public string? FreezeData { get; set; }
    public string? NoFreezeData { get; set; }
    public int Version { get; set; } = 1;
    public int? SyncId { get; set; }
    public int DirtyFlag { get; set; }
    /// <summary>
    /// Filled only when read back, because Insert does not write it.
    /// </summary>
    public string CreateDate { get; set; } = string.Empty;
}
