/*
 * Project record with name, optional type and version tag, create and update dates kept as strings
 * defaulting to empty, plus sync fields and a Version starting at 1.
 */
namespace QuateNo.Core.Models;

public sealed class LsProject
{
    public int Id { get; set; }
    public string ProjectName { get; set; } = string.Empty;
    public int Version { get; set; } = 1;
    public string CreateDate { get; set; } = string.Empty;
    public string UpdateDate { get; set; } = string.Empty;
    public string? VersionTag { get; set; }
    public string? Type { get; set; }
    public int? SyncId { get; set; }
    public int DirtyFlag { get; set; }
}
