/*
 * Record keyed by DataType and DataKey, holding a DataInfo JSON string defaulting to "{}", with
 * long ids and sync fields.
 */
namespace QuateNo.Core.Models;

public sealed class LsSavedata
{
    public long Id { get; set; }
    public string DataType { get; set; } = "";
    public string DataKey { get; set; } = "";
    public string DataInfo { get; set; } = "{}";
    public int Version { get; set; } = 1;
    public long? SyncId { get; set; }
    public int DirtyFlag { get; set; }
}
