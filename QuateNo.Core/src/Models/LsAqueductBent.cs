/*
 * Mutable project-scoped record holding a named item's JSON payload (default "{}"), a nullable
 * SyncId, a DirtyFlag and a Version starting at 1.
 */
namespace QuateNo.Core.Models;

public sealed class LsAqueductBent
{
    public long Id { get; set; }
    public long ProjectId { get; set; }
    public string? Type { get; set; }
    public string Name { get; set; } = "";
    public string DataJson { get; set; } = "{}";
    public long? SyncId { get; set; }
    public int DirtyFlag { get; set; }
    public int Version { get; set; } = 1;
}
