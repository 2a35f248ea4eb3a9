/*
 * Turns raw sync records pulled from the cloud into local row models, and reads the server's
 * stamps out of push replies. Each field is looked up under several candidate keys, snake_case
 * first, so either spelling from the server binds. Missing strings get fixed defaults and missing
 * versions become 1. Every mapped row has DirtyFlag 0, because it holds server state rather than a
 * local edit. Each record must be a JSON object, since TryGetProperty throws on other kinds.
 */
using System.Text.Json;
using QuateNo.Core.Models;

namespace QuateNo.Core.Cloud;

public static class SyncRecordMapper
{
    /// <summary>
    /// SyncId falls back to the record's id key, so a record that has only id still links the local
    /// row to its server row.
    /// </summary>
    public static LsTemplate? ToTemplate(JsonElement rec) => new LsTemplate
    {
        SyncId = GetInt(rec, "sync_id", "syncId", "id"),
        Module = GetString(rec, "module") ?? "",
        TemplateName = GetString(rec, "template_name", "templateName") ?? "",
        ParameterType = GetString(rec, "parameter_type", "parameterType") ?? "",
        ParameterJson = GetString(rec, "parameter_json", "parameterJson") ?? "{}",
        Version = GetInt(rec, "version", "sync_version") ?? 1,
        DirtyFlag = 0
    };

    public static LsProject? ToProject(JsonElement rec) => new LsProject
    {
        SyncId = GetInt(rec, "sync_id", "syncId", "id"),
        ProjectName = GetString(rec, "project_name", "projectName") ?? "",
        VersionTag = GetString(rec, "version_tag", "versionTag"),
        Type = GetString(rec, "type"),
        Version = GetInt(rec, "version", "sync_version") ?? 1,
        DirtyFlag = 0
    };

    /// <summary>
    /// Rows that belong to a project take the local project id from the caller, not from the
    /// record; GetServerProjectId gives the server id, which the caller can map first.
    /// </summary>
    public static LsSectionRow? ToSectionRow(JsonElement rec, int localProjectId) => new LsSectionRow
    {
        SyncId = GetInt(rec, "sync_id", "syncId", "id"),
        ProjectId = localProjectId,
        RowIndex = GetInt(rec, "row_index", "rowIndex") ?? 0,
        FreezeData = GetString(rec, "freeze_data", "freezeData"),
        NoFreezeData = GetString(rec, "no_freeze_data", "noFreezeData"),
        Version = GetInt(rec, "version", "sync_version") ?? 1,
        DirtyFlag = 0
    };

    /// <summary>
    /// A record without a uuid gets a fresh 32-hex-digit GUID with no dashes, so two pulls of such
    /// a record produce different uuids.
    /// </summary>
    public static LsGbntPlot? ToGbntPlot(JsonElement rec) => new LsGbntPlot
    {
        SyncId = GetInt(rec, "sync_id", "syncId", "id"),
        Uuid = GetString(rec, "uuid") ?? Guid.NewGuid().ToString("N"),
        Name = GetString(rec, "name") ?? "",
        Type = GetString(rec, "type"),
        SaveData = GetString(rec, "savedata", "saveData"),
        Version = GetInt(rec, "version", "sync_version") ?? 1,
        DirtyFlag = 0
    };

    public static LsDynamicDraw? ToDynamicDraw(JsonElement rec) => new LsDynamicDraw
    {
        SyncId = GetInt(rec, "sync_id", "syncId", "id"),
        DdpType = GetString(rec, "ddp_type", "ddpType") ?? "",
        DdpName = GetString(rec, "ddp_name", "ddpName") ?? "",
        DdpParamJson = GetString(rec, "ddp_param_json", "ddpParamJson") ?? "{}",
        Version = GetInt(rec, "version", "sync_version") ?? 1,
        DirtyFlag = 0
    };

    public static LsChannelDike? ToChannelDike(JsonElement rec, int localProjectId) => new LsChannelDike
    {
        SyncId = GetInt(rec, "sync_id", "syncId", "id"),
        ProjectId = localProjectId,
        ChannelName = GetString(rec, "channel_name", "channelName") ?? "",
        DikeInfoJson = GetString(rec, "dike_info_json", "dikeInfoJson") ?? "{}",
        Version = GetInt(rec, "version", "sync_version") ?? 1,
        DirtyFlag = 0
    };
    public static LsSavedata? ToSavedata(JsonElement rec) => new LsSavedata
    {
        SyncId = GetInt(rec, "sync_id", "syncId", "id"),
        DataType = GetString(rec, "data_type", "dataType") ?? "",
        DataKey = GetString(rec, "data_key", "dataKey") ?? "",
        DataInfo = GetString(rec, "data_info", "dataInfo") ?? "{}",
        Version = GetInt(rec, "version", "sync_version") ?? 1,
        DirtyFlag = 0
    };
    public static LsAqueductBent? ToAqueductBent(JsonElement rec, int localProjectId) => new LsAqueductBent
    {
        SyncId = GetInt(rec, "sync_id", "syncId", "id"),
        ProjectId = localProjectId,
        Name = GetString(rec, "name") ?? "",
        Type = GetString(rec, "type"),
        DataJson = GetString(rec, "data_json", "dataJson") ?? "{}",
        Version = GetInt(rec, "version", "sync_version") ?? 1,
        DirtyFlag = 0
    };

    /// <summary>
    /// The server syncId and version of the index-th pushed record, from the push reply's records
    /// (in request order); null where the reply does not give them.
    /// </summary>
    public static (int? SyncId, int? Version) GetPushStamp(JsonElement reply, int index) =>
        reply.ValueKind == JsonValueKind.Object && reply.TryGetProperty("records", out var r) && r.ValueKind == JsonValueKind.Array
        && index < r.GetArrayLength() && r[index].ValueKind == JsonValueKind.Object
            ? (GetInt(r[index], "syncId", "id"), GetInt(r[index], "version"))
            : (null, null);

    /// <summary>
    /// Returns the first key found among project_id, projectId, project_sync_id and projectSyncId,
    /// so both id styles resolve through one lookup.
    /// </summary>
    public static int? GetServerProjectId(JsonElement rec) =>
        GetInt(rec, "project_id", "projectId", "project_sync_id", "projectSyncId");

    /// <summary>
    /// Returns the value of the first key that holds a JSON string. A key that is present but holds
    /// a number or null is skipped, so a module given as the number 5 ends as an empty string.
    /// </summary>
    private static string? GetString(JsonElement rec, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (rec.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String)
                return v.GetString();
        }
        return null;
    }

    /// <summary>
    /// Takes the first key that yields an Int32, either from a number or from a numeric string.
    /// Example: version 3 gives 3 and version "7" gives 7. Version 2.5 fails, so the lookup moves
    /// on to sync_version, and if nothing parses the caller's default of 1 applies.
    /// </summary>
    private static int? GetInt(JsonElement rec, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (!rec.TryGetProperty(key, out var v)) continue;
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n;
            if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var s)) return s;
        }
        return null;
    }
}
