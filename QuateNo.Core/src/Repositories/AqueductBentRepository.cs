/*
 * Reads and writes aqueduct bent rows in the ls_aqueduct_bent SQLite table and tracks which ones
 * still need uploading. Local saves go through Upsert, which sets dirty_flag to 1. A sync pass
 * reads GetDirty, pushes those rows and calls MarkSynced with the server's ids. Server rows come
 * back through UpsertFromCloud, which matches them by sync_id and stores them with dirty_flag 0.
 * Apart from MarkSynced, each public method opens its own connection through Open and disposes it
 * before returning.
 */
using QuateNo.Core.Models;
using Microsoft.Data.Sqlite;

namespace QuateNo.Core.Repositories;

public sealed class AqueductBentRepository
{
    private readonly string _dbPath;
    public AqueductBentRepository(string? dbPath = null)
    {
        // With no path given, every instance shares ls.db in an quateno folder under the user's
        // application-data folder.
        _dbPath = dbPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "quateno", "ls.db");
    }

    /// <summary>
    /// Returns an empty list when the project has no rows; otherwise the rows are in ascending id
    /// order.
    /// </summary>
    public IReadOnlyList<LsAqueductBent> ListByProject(long projectId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, project_id, name, type, data_json, sync_id, version, dirty_flag FROM ls_aqueduct_bent WHERE project_id=$pid ORDER BY id";
        cmd.Parameters.AddWithValue("$pid", projectId);
        var list = new List<LsAqueductBent>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadRow(r));
        return list;
    }

    /// <summary>
    /// Id picks the path: a positive Id updates that row and returns the same Id, while zero or a
    /// negative Id inserts a new row and returns its rowid. The update writes only name, type and
    /// data_json, so project_id and sync_id keep their stored values.
    /// </summary>
    public long Upsert(LsAqueductBent row)
    {
        using var conn = Open();
        if (row.Id > 0)
        {
            using var cmd = conn.CreateCommand();
            // A local edit bumps version by one and is always queued for upload, whatever flag the
            // row was loaded with.
            cmd.CommandText = "UPDATE ls_aqueduct_bent SET name=$name, type=$type, data_json=$data, dirty_flag=$dirty, version=version+1, update_date=datetime('now') WHERE id=$id";
            cmd.Parameters.AddWithValue("$name", row.Name);
            cmd.Parameters.AddWithValue("$type", (object?)row.Type ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$data", row.DataJson);
            cmd.Parameters.AddWithValue("$dirty", 1);
            cmd.Parameters.AddWithValue("$id", row.Id);
            cmd.ExecuteNonQuery();
            return row.Id;
        }
        else
        {
            using var cmd = conn.CreateCommand();
            // The new row starts with dirty_flag 1 and no sync_id, so GetDirty lists it until
            // MarkSynced stores the server id. The second statement returns the rowid this insert
            // generated.
            cmd.CommandText = "INSERT INTO ls_aqueduct_bent (project_id, name, type, data_json, dirty_flag) VALUES ($pid, $name, $type, $data, 1); SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$pid", row.ProjectId);
            cmd.Parameters.AddWithValue("$name", row.Name);
            cmd.Parameters.AddWithValue("$type", (object?)row.Type ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$data", row.DataJson);
            return (long)(cmd.ExecuteScalar() ?? 0L);
        }
    }

    public IReadOnlyList<LsAqueductBent> GetDirty()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, project_id, name, type, data_json, sync_id, version, dirty_flag FROM ls_aqueduct_bent WHERE dirty_flag=1 ORDER BY id";
        var list = new List<LsAqueductBent>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadRow(r));
        return list;
    }

    /// <summary>
    /// A row whose sync_id already exists locally overwrites that row, including project_id and
    /// version, and clears dirty_flag, so the server copy replaces a pending local edit. A row with
    /// no sync_id, or with one not found locally, is inserted as a clean row, and its new local id
    /// is not copied back into row.
    /// </summary>
    public void UpsertFromCloud(LsAqueductBent row)
    {
        using var conn = Open();
        if (row.SyncId is long syncId)
        {
            using var lookup = conn.CreateCommand();
            lookup.CommandText = "SELECT id FROM ls_aqueduct_bent WHERE sync_id=$syncId";
            lookup.Parameters.AddWithValue("$syncId", syncId);
            // SQLite returns a stored integer id as long; a null result means no match, and
            // control falls through to the insert.
            if (lookup.ExecuteScalar() is long localId)
            {
                row.Id = localId;
                using var u = conn.CreateCommand();
                u.CommandText = "UPDATE ls_aqueduct_bent SET project_id=$pid, name=$name, type=$type, data_json=$data, sync_id=$syncId, version=$version, dirty_flag=0, update_date=datetime('now') WHERE id=$id";
                Bind(u, row);
                u.Parameters.AddWithValue("$id", row.Id);
                u.ExecuteNonQuery();
                return;
            }
        }
        using var i = conn.CreateCommand();
        i.CommandText = "INSERT INTO ls_aqueduct_bent (project_id, name, type, data_json, sync_id, version, dirty_flag) VALUES ($pid, $name, $type, $data, $syncId, $version, 0); SELECT last_insert_rowid();";
        Bind(i, row);
        i.ExecuteScalar();
    }

    /// <summary>
    /// $id is not bound here, because only the update in UpsertFromCloud needs it and adds it
    /// itself.
    /// </summary>
    private static void Bind(SqliteCommand cmd, LsAqueductBent row)
    {
        cmd.Parameters.AddWithValue("$pid", row.ProjectId);
        cmd.Parameters.AddWithValue("$name", row.Name);
        cmd.Parameters.AddWithValue("$type", (object?)row.Type ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$data", row.DataJson);
        cmd.Parameters.AddWithValue("$syncId", (object?)row.SyncId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$version", row.Version);
    }

    /// <summary>
    /// The ordinals follow the column order of the SELECTs in ListByProject and GetDirty, so a
    /// change to either list must be made here too.
    /// </summary>
    private static LsAqueductBent ReadRow(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0),
        ProjectId = r.GetInt64(1),
        Name = r.GetString(2),
        Type = r.IsDBNull(3) ? null : r.GetString(3),
        DataJson = r.GetString(4),
        SyncId = r.IsDBNull(5) ? null : r.GetInt64(5),
        Version = r.GetInt32(6),
        DirtyFlag = r.GetInt32(7)
    };

    private SqliteConnection Open() => Data.DatabaseInitializer.OpenConnection(_dbPath);

    /// <summary>After a successful push: stores the server sync_id and version and clears dirty_flag.</summary>
    public void MarkSynced(long id, int? syncId, int? version) => Data.DatabaseInitializer.MarkSynced(_dbPath, "ls_aqueduct_bent", id, syncId, version);
}
