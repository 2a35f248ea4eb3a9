/*
 * Project-scoped record keeping a JSON payload (default "{}") per channel name, with nullable
 * SyncId, DirtyFlag and Version starting at 1.
 */
namespace QuateNo.Core.Models;

public sealed class LsChannelDike
{
    public long Id { get; set; }
    public long ProjectId { get; set; }
    public string ChannelName { get; set; } = "";
    public string DikeInfoJson { get; set; } = "{}";
    public long? SyncId { get; set; }
    public int DirtyFlag { get; set; }
    public int Version { get; set; } = 1;
}
