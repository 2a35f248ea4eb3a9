using Microsoft.Data.Sqlite;
using QuateNo.Core.Models;

namespace QuateNo.Core.Repositories;

/// <summary>
/// Unified config store for drawing settings and layer colors (UNIQUE by data_type+data_key).
/// dbPath defaults to ls.db.
/// </summary>
public sealed class SavedataRepository
{
    private readonly string _dbPath;

    /// <summary>
    /// Without a path, the database sits under the user's application-data folder at quateno/ls.db.
    /// </summary>
    public SavedataRepository(string? dbPath = null)
    {
        _dbPath = dbPath ?? System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "quateno", "ls.db");
    }

    public LsSavedata? Get(string dataType, string dataKey)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, data_type, data_key, data_info, sync_id, version, dirty_flag FROM ls_savedata WHERE data_type=$t AND data_key=$k";
        cmd.Parameters.AddWithValue("$t", dataType);
        cmd.Parameters.AddWithValue("$k", dataKey);
        using var r = cmd.ExecuteReader();
        // A data_type+data_key pair with no row gives null.
        if (!r.Read()) return null;
        return ReadRow(r);
    }

    /// <summary>Upsert a single save entry (toggle data).</summary>
    public long Upsert(LsSavedata row)
    {
        using var conn = Open();

        // UPDATE path if Id is set
        if (row.Id > 0)
        {
            // A positive Id updates by id only. DataType and DataKey are ignored, the stored
            // version goes up by one, and dirty_flag comes from the row.
            using (var upd = conn.CreateCommand())
            {
                upd.CommandText = "UPDATE ls_savedata SET data_info=$info, dirty_flag=$dirty, version=version+1, update_date=datetime('now') WHERE id=$id";
                upd.Parameters.AddWithValue("$info", row.DataInfo);
                upd.Parameters.AddWithValue("$dirty", row.DirtyFlag);
                upd.Parameters.AddWithValue("$id", row.Id);
                upd.ExecuteNonQuery();
            }
            // Returns the given Id whether or not a row with that id exists.
            return row.Id;
        }

        // INSERT fallback: match on data_type+data_key (UNIQUE)
        using (var ins = conn.CreateCommand())
        {
            // Relies on the UNIQUE(data_type, data_key) constraint. A second save of the same pair
            // updates the existing row instead of failing and bumps its version (3 becomes 4).
            // Either way the entry is marked dirty for upload, and the trailing SELECT yields its
            // id. The result is 0 if nothing comes back.
            ins.CommandText =
                "INSERT INTO ls_savedata (data_type, data_key, data_info, dirty_flag) VALUES ($t, $k, $info, 1) " +
                "ON CONFLICT(data_type, data_key) DO UPDATE SET data_info=excluded.data_info, dirty_flag=1, version=version+1, update_date=datetime('now'); " +
                "SELECT id FROM ls_savedata WHERE data_type=$t AND data_key=$k";
            ins.Parameters.AddWithValue("$t", row.DataType);
            ins.Parameters.AddWithValue("$k", row.DataKey);
            ins.Parameters.AddWithValue("$info", row.DataInfo);
            return Convert.ToInt64(ins.ExecuteScalar() ?? 0L);
        }
    }

    /// <summary>LWW push: entries with dirty_flag=1.</summary>
    public IReadOnlyList<LsSavedata> GetDirty()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, data_type, data_key, data_info, sync_id, version, dirty_flag FROM ls_savedata WHERE dirty_flag=1 ORDER BY id";
        var list = new List<LsSavedata>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadRow(r));
        return list;
    }

    /// <summary>LWW upsert from cloud: match by data_type+data_key.</summary>
    public void UpsertFromCloud(LsSavedata row)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Cloud values replace the local row whatever its version or dirty state, including
        // sync_id and version, and the row is left clean.
        cmd.CommandText =
            "INSERT INTO ls_savedata (data_type, data_key, data_info, sync_id, version, dirty_flag)\r\n" +
            "VALUES ($t, $k, $info, $syncId, $version, 0)\r\n" +
            "ON CONFLICT(data_type, data_key) DO UPDATE SET\r\n" +
            "  data_info=excluded.data_info, sync_id=excluded.sync_id, version=excluded.version, dirty_flag=0, update_date=datetime('now')";
        cmd.Parameters.AddWithValue("$t", row.DataType);
        cmd.Parameters.AddWithValue("$k", row.DataKey);
        cmd.Parameters.AddWithValue("$info", row.DataInfo);
        cmd.Parameters.AddWithValue("$syncId", (object?)row.SyncId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$version", row.Version);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Ordinals follow the SELECT lists in Get and GetDirty. Ids are read as 64-bit here.
    /// </summary>
    private static LsSavedata ReadRow(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0),
        DataType = r.GetString(1),
        DataKey = r.GetString(2),
        DataInfo = r.GetString(3),
        SyncId = r.IsDBNull(4) ? (long?)null : r.GetInt64(4),
        Version = r.GetInt32(5),
        DirtyFlag = r.GetInt32(6)
    };

    /// <summary>
    /// Opens the file by path through DatabaseInitializer, so the tables exist. The caller owns the
    /// returned connection and must dispose it.
    /// </summary>
    private SqliteConnection Open() => Data.DatabaseInitializer.OpenConnection(_dbPath);

    /// <summary>After a successful push: stores the server sync_id and version and clears dirty_flag.</summary>
    public void MarkSynced(long id, int? syncId, int? version) => Data.DatabaseInitializer.MarkSynced(_dbPath, "ls_savedata", id, syncId, version);
}
