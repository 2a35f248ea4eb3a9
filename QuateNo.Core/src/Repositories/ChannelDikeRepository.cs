/*
 * Keeps per-project channel dike records in the ls_channel_dike SQLite table. Each row holds a
 * channel name and a dike_info_json string, plus the sync_id, version and dirty_flag used for
 * syncing. Upsert marks local saves dirty, GetDirty lists what still has to be pushed, MarkSynced
 * records the push result, and UpsertFromCloud writes server rows back as clean. Both reads map
 * columns inline instead of through a shared helper.
 */
using QuateNo.Core.Models;
using Microsoft.Data.Sqlite;

namespace QuateNo.Core.Repositories;

public sealed class ChannelDikeRepository
{
    private readonly string _dbPath;
    /// <summary>
    /// A null path falls back to the same ls.db location that AqueductBentRepository uses, so by
    /// default both repositories work on one database file.
    /// </summary>
    public ChannelDikeRepository(string? dbPath = null)
    {
        _dbPath = dbPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "quateno", "ls.db");
    }

    public IReadOnlyList<LsChannelDike> ListByProject(long projectId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, project_id, channel_name, dike_info_json, sync_id, version, dirty_flag FROM ls_channel_dike WHERE project_id=$pid ORDER BY id";
        cmd.Parameters.AddWithValue("$pid", projectId);
        var list = new List<LsChannelDike>();
        using var r = cmd.ExecuteReader();
        // These assignments rely on the column order of the SELECT above and are copied in
        // GetDirty, so both copies must change together.
        while (r.Read())
        {
            list.Add(new LsChannelDike
            {
                Id = r.GetInt64(0),
                ProjectId = r.GetInt64(1),
                ChannelName = r.GetString(2),
                DikeInfoJson = r.GetString(3),
                SyncId = r.IsDBNull(4) ? null : r.GetInt64(4),
                Version = r.GetInt32(5),
                DirtyFlag = r.GetInt32(6)
            });
        }
        return list;
    }

    /// <summary>
    /// A positive Id updates that row and returns the same Id; otherwise a new row is inserted
    /// under row.ProjectId and the generated rowid is returned. For example, Id 0 inserts a row and
    /// returns the new rowid, while Id 7 rewrites row 7 and returns 7.
    /// </summary>
    public long Upsert(LsChannelDike row)
    {
        using var conn = Open();
        if (row.Id > 0)
        {
            using var cmd = conn.CreateCommand();
            // project_id is not in the SET list, so a local edit never moves a dike to another
            // project. version goes up by one, and the edit is always queued for upload.
            cmd.CommandText = "UPDATE ls_channel_dike SET channel_name=$name, dike_info_json=$data, dirty_flag=$dirty, version=version+1, update_date=datetime('now') WHERE id=$id";
            cmd.Parameters.AddWithValue("$name", row.ChannelName);
            cmd.Parameters.AddWithValue("$data", row.DikeInfoJson);
            cmd.Parameters.AddWithValue("$dirty", 1);
            cmd.Parameters.AddWithValue("$id", row.Id);
            cmd.ExecuteNonQuery();
            return row.Id;
        }
        else
        {
            using var cmd = conn.CreateCommand();
            // New rows start with dirty_flag 1 and no sync_id, so they appear in GetDirty until
            // MarkSynced stores the server id.
            cmd.CommandText = "INSERT INTO ls_channel_dike (project_id, channel_name, dike_info_json, dirty_flag) VALUES ($pid, $name, $data, 1); SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$pid", row.ProjectId);
            cmd.Parameters.AddWithValue("$name", row.ChannelName);
            cmd.Parameters.AddWithValue("$data", row.DikeInfoJson);
            return (long)(cmd.ExecuteScalar() ?? 0L);
        }
    }

    /// <summary>
    /// Collects dirty rows from every project in id order, which is the set the upload step of a
    /// sync works through.
    /// </summary>
    public IReadOnlyList<LsChannelDike> GetDirty()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, project_id, channel_name, dike_info_json, sync_id, version, dirty_flag FROM ls_channel_dike WHERE dirty_flag=1 ORDER BY id";
        var list = new List<LsChannelDike>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            list.Add(new LsChannelDike
            {
                Id = r.GetInt64(0),
                ProjectId = r.GetInt64(1),
                ChannelName = r.GetString(2),
                DikeInfoJson = r.GetString(3),
                SyncId = r.IsDBNull(4) ? null : r.GetInt64(4),
                Version = r.GetInt32(5),
                DirtyFlag = r.GetInt32(6)
            });
        }
        return list;
    }

    /// <summary>
    /// Matches the incoming row by sync_id. On a match, the local row takes the server's project,
    /// name, data and version, and its dirty_flag is cleared. A row with no sync_id, or with no
    /// match, is inserted clean, and its new id is not copied into row.
    /// </summary>
    public void UpsertFromCloud(LsChannelDike row)
    {
        using var conn = Open();
        if (row.SyncId is long syncId)
        {
            using var lookup = conn.CreateCommand();
            lookup.CommandText = "SELECT id FROM ls_channel_dike WHERE sync_id=$syncId";
            lookup.Parameters.AddWithValue("$syncId", syncId);
            // A stored integer id comes back as long; null means no local row has this sync_id.
            if (lookup.ExecuteScalar() is long localId)
            {
                row.Id = localId;
                using var u = conn.CreateCommand();
                u.CommandText = "UPDATE ls_channel_dike SET project_id=$pid, channel_name=$name, dike_info_json=$data, sync_id=$syncId, version=$version, dirty_flag=0, update_date=datetime('now') WHERE id=$id";
                u.Parameters.AddWithValue("$pid", row.ProjectId);
                u.Parameters.AddWithValue("$name", row.ChannelName);
                u.Parameters.AddWithValue("$data", row.DikeInfoJson);
                // SyncId cannot be null here because of the pattern match above, so this binding
                // needs no DBNull fallback.
                u.Parameters.AddWithValue("$syncId", row.SyncId);
                u.Parameters.AddWithValue("$version", row.Version);
                u.Parameters.AddWithValue("$id", row.Id);
                u.ExecuteNonQuery();
                return;
            }
        }
        using var i = conn.CreateCommand();
        i.CommandText = "INSERT INTO ls_channel_dike (project_id, channel_name, dike_info_json, sync_id, version, dirty_flag) VALUES ($pid, $name, $data, $syncId, $version, 0); SELECT last_insert_rowid();";
        i.Parameters.AddWithValue("$pid", row.ProjectId);
        i.Parameters.AddWithValue("$name", row.ChannelName);
        i.Parameters.AddWithValue("$data", row.DikeInfoJson);
        // This insert is also reached when SyncId is null, so a null SyncId is bound as DBNull.
        i.Parameters.AddWithValue("$syncId", row.SyncId ?? (object)DBNull.Value);
        i.Parameters.AddWithValue("$version", row.Version);
        i.ExecuteScalar();
    }

    private SqliteConnection Open() => Data.DatabaseInitializer.OpenConnection(_dbPath);

    /// <summary>After a successful push: stores the server sync_id and version and clears dirty_flag.</summary>
    public void MarkSynced(long id, int? syncId, int? version) => Data.DatabaseInitializer.MarkSynced(_dbPath, "ls_channel_dike", id, syncId, version);
}
