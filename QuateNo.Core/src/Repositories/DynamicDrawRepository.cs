/*
 * Stores dynamic drawing definitions in the ls_dynamic_draw SQLite table. Each is a typed, named
 * row with optional line, text and label info and a parameter JSON string, and no row is tied to a
 * project. Insert and Update write the caller's own version and dirty_flag values instead of
 * setting them in SQL. Bind and Map hold the column-to-property mapping shared by the writes and
 * the reads. Apart from MarkSynced, each public method opens a connection through
 * DatabaseInitializer for that one call.
 */
using QuateNo.Core.Data;
using QuateNo.Core.Models;
using Microsoft.Data.Sqlite;

namespace QuateNo.Core.Repositories;

public sealed class DynamicDrawRepository
{
    private readonly string? _dbPath;
    /// <summary>
    /// The path is kept exactly as given, null included, and passed to DatabaseInitializer on every
    /// call.
    /// </summary>
    public DynamicDrawRepository(string? dbPath = null) => _dbPath = dbPath;

    /// <summary>
    /// A null ddpType returns every row; any other value returns only rows whose ddp_type equals it
    /// exactly. Both queries order by id.
    /// </summary>
    public IReadOnlyList<LsDynamicDraw> GetAll(string? ddpType = null)
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = ddpType is null
            ? "SELECT id, ddp_type, ddp_name, line_info, text_info, label_info, ddp_param_json, sync_id, version, dirty_flag FROM ls_dynamic_draw ORDER BY id"
            : "SELECT id, ddp_type, ddp_name, line_info, text_info, label_info, ddp_param_json, sync_id, version, dirty_flag FROM ls_dynamic_draw WHERE ddp_type = $type ORDER BY id";
        if (ddpType is not null) cmd.Parameters.AddWithValue("$type", ddpType);
        var list = new List<LsDynamicDraw>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    /// <summary>
    /// Writes every bound field exactly as it is on row, including sync_id, version and dirty_flag.
    /// Convert.ToInt32 throws OverflowException if the new rowid exceeds int.MaxValue.
    /// </summary>
    public int Insert(LsDynamicDraw row)
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO ls_dynamic_draw (ddp_type, ddp_name, line_info, text_info, label_info, ddp_param_json, sync_id, version, dirty_flag) VALUES ($type, $name, $line, $text, $label, $param, $syncId, $version, $dirty); SELECT last_insert_rowid();";
        Bind(cmd, row);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// version is written as it is on row, not incremented. sync_id is not in the SET list, so it
    /// keeps its stored value. With markDirty true, the caller's object also gets DirtyFlag 1; with
    /// false, the row's existing DirtyFlag is written unchanged.
    /// </summary>
    public void Update(LsDynamicDraw row, bool markDirty = true)
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE ls_dynamic_draw SET ddp_type=$type, ddp_name=$name, line_info=$line, text_info=$text, label_info=$label, ddp_param_json=$param, version=$version, dirty_flag=$dirty WHERE id=$id";
        if (markDirty) row.DirtyFlag = 1;
        Bind(cmd, row);
        cmd.Parameters.AddWithValue("$id", row.Id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes the row outright, so no dirty row is left behind and GetDirty has nothing to report
    /// for it.
    /// </summary>
    public void Delete(int id)
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM ls_dynamic_draw WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Matches by sync_id, and a matched row is overwritten and stored with dirty_flag 0. Any other
    /// row goes through Insert, which writes row.DirtyFlag as given, and row.Id is then set to the
    /// new id.
    /// </summary>
    public void UpsertFromCloud(LsDynamicDraw row)
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        if (row.SyncId is int syncId)
        {
            using var lookup = conn.CreateCommand();
            lookup.CommandText = "SELECT id FROM ls_dynamic_draw WHERE sync_id = $syncId";
            lookup.Parameters.AddWithValue("$syncId", syncId);
            if (lookup.ExecuteScalar() is long localId)
            {
                // The stored id comes back as long and is narrowed to int for the model.
                row.Id = (int)localId;
                using var u = conn.CreateCommand();
                u.CommandText = "UPDATE ls_dynamic_draw SET ddp_type=$type, ddp_name=$name, line_info=$line, text_info=$text, label_info=$label, ddp_param_json=$param, version=$version, dirty_flag=0 WHERE id=$id";
                Bind(u, row);
                u.Parameters.AddWithValue("$id", row.Id);
                u.ExecuteNonQuery();
                return;
            }
        }
        row.Id = Insert(row);
    }

    public IReadOnlyList<LsDynamicDraw> GetDirty()
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        using var cmd = conn.CreateCommand();
        // This query has no ORDER BY, so unlike GetAll the order of the dirty list is left to
        // SQLite.
        cmd.CommandText = "SELECT id, ddp_type, ddp_name, line_info, text_info, label_info, ddp_param_json, sync_id, version, dirty_flag FROM ls_dynamic_draw WHERE dirty_flag = 1";
        var list = new List<LsDynamicDraw>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    /// <summary>
    /// $id is not bound here; Update and UpsertFromCloud add it themselves. The update in
    /// UpsertFromCloud fixes dirty_flag at 0 in its SQL instead of using $dirty.
    /// </summary>
    private static void Bind(SqliteCommand cmd, LsDynamicDraw row)
    {
        cmd.Parameters.AddWithValue("$type", row.DdpType);
        cmd.Parameters.AddWithValue("$name", row.DdpName);
        cmd.Parameters.AddWithValue("$line", (object?)row.LineInfo ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$text", (object?)row.TextInfo ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$label", (object?)row.LabelInfo ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$param", row.DdpParamJson);
        cmd.Parameters.AddWithValue("$syncId", (object?)row.SyncId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$version", row.Version);
        cmd.Parameters.AddWithValue("$dirty", row.DirtyFlag);
    }

    /// <summary>
    /// The ordinals follow the column order of the SELECTs in GetAll and GetDirty, so all three
    /// must change together.
    /// </summary>
    private static LsDynamicDraw Map(SqliteDataReader reader) => new()
    {
        Id = reader.GetInt32(0),
        DdpType = reader.GetString(1),
        DdpName = reader.GetString(2),
        LineInfo = reader.IsDBNull(3) ? null : reader.GetString(3),
        TextInfo = reader.IsDBNull(4) ? null : reader.GetString(4),
        LabelInfo = reader.IsDBNull(5) ? null : reader.GetString(5),
        DdpParamJson = reader.GetString(6),
        SyncId = reader.IsDBNull(7) ? null : reader.GetInt32(7),
        Version = reader.GetInt32(8),
        DirtyFlag = reader.GetInt32(9)
    };

    /// <summary>After a successful push: stores the server sync_id and version and clears dirty_flag.</summary>
    public void MarkSynced(long id, int? syncId, int? version) => DatabaseInitializer.MarkSynced(_dbPath, "ls_dynamic_draw", id, syncId, version);
}
