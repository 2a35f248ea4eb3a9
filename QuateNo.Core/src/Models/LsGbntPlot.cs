/*
 * Named record whose Uuid defaults to a fresh GUID in 32-digit "N" form without hyphens, so each
 * new instance gets its own key.
 */
namespace QuateNo.Core.Models;

public sealed class LsGbntPlot
{
    public int Id { get; set; }
    public string Uuid { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string? Type { get; set; }
    public string? SaveData { get; set; }
    public int Version { get; set; } = 1;
    public int? SyncId { get; set; }
    public int DirtyFlag { get; set; }
}
