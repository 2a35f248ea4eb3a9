/*
 * DTOs for the CAD–map bridge: association points and coordinate reference for solving, DWG
 * identity for sessions, and synced entities grouped into batches. Ids and timestamps get a value
 * when an object is constructed, which deserialized input then overwrites.
 */
namespace QuateNo.Core.CadMap;

/// <summary>一组 CAD 与 CGCS2000 的关联点</summary>
public sealed class CadAssocPointDto
{
    /// <summary>
    /// Each new instance gets a fresh GUID as 32 hex digits without hyphens, so points built in
    /// code are distinct without an explicit id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public double CadX { get; set; }
    public double CadY { get; set; }
    public double Lng { get; set; }
    public double Lat { get; set; }
    public string? Label { get; set; }
}

/// <summary>CAD↔CGCS2000 坐标参考</summary>
public sealed class CadCoordRefDto
{
    public int? Epsg { get; set; }
    public string AxisOrder { get; set; } = "xy";
    public string Units { get; set; } = "m";
    public double? RmseM { get; set; }
    public double? MaxResidualM { get; set; }
    /// <summary>
    /// Starts as an empty list, not null, so callers can add points directly.
    /// </summary>
    public List<CadAssocPointDto> AssocPoints { get; set; } = [];
    public bool Validated { get; set; }
    public string? UpdatedAt { get; set; }
}

/// <summary>CAD DWG 图纸身份</summary>
public sealed class CadDwgIdentityDto
{
    public string DocumentId { get; set; } = Guid.NewGuid().ToString("N");
    public string DwgName { get; set; } = "untitled";
    public string? DwgPath { get; set; }
}

/// <summary>CAD 要素桥接 DTO</summary>
public sealed class CadBridgeEntityDto
{
    public string SyncId { get; set; } = "";
    public string? Handle { get; set; }
    public string? Layer { get; set; }
    public int Version { get; set; } = 1;
    public string Kind { get; set; } = "point";
    public string? Name { get; set; }
    /// <summary>
    /// Geometry is untyped, so whatever shape the serializer produces or receives passes through
    /// unchanged.
    /// </summary>
    public object? GeometryCad { get; set; }
    public object? GeometryMap { get; set; }
    public Dictionary<string, object?>? Props { get; set; }
    public string? Remark { get; set; }
    public string? Degraded { get; set; }
    public bool Readonly { get; set; }
    public string? SourceSessionId { get; set; }
    /// <summary>
    /// Stamped in UTC with the round-trip "O" format when the object is constructed, not when it is
    /// sent.
    /// </summary>
    public string UpdatedAt { get; set; } = DateTime.UtcNow.ToString("O");
}

/// <summary>CAD 同步批次</summary>
public sealed class CadSyncBatchDto
{
    public string BatchId { get; set; } = Guid.NewGuid().ToString("N");
    public string SessionId { get; set; } = "";
    public string Direction { get; set; } = "cadToMap";
    /// <summary>
    /// Starts empty, so a batch that only carries deletions still serializes a valid entity list.
    /// </summary>
    public List<CadBridgeEntityDto> Entities { get; set; } = [];
    /// <summary>MibeVio 批量移除后，CAD 侧用这些 syncId 删除本地副本。</summary>
    public List<string>? DeletedSyncIds { get; set; }
    public string ConflictPolicy { get; set; } = "prompt";
}
