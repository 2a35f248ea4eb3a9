/*
 * Stores project rows in the ls_project SQLite table and keeps them in step with a server copy.
 * Each public method opens and disposes its own connection for the path given at construction.
 * Rows can be looked up by local id or by server sync_id, and Update stamps update_date. GetDirty
 * feeds the push, and MarkSynced records the server result afterwards. UpsertFromCloud matches
 * incoming rows by sync_id and applies cloud data only when the cloud version is not older than
 * the local one. Otherwise it inserts a new row.
 */
using Microsoft.Data.Sqlite;
using QuateNo.Core.Data;
using QuateNo.Core.Models;

namespace QuateNo.Core.Repositories;

public sealed class ProjectRepository
{
    private readonly string? _dbPath;
    public ProjectRepository(string? dbPath = null) { _dbPath = dbPath; }

    public IReadOnlyList<LsProject> GetAll()
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, project_name, version_tag, type, sync_id, version, dirty_flag, create_date, update_date FROM ls_project ORDER BY id";
        var list = new List<LsProject>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    public LsProject? GetById(int id)
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        using var cmd = conn.CreateCommand();
        // Returns null when no row has this id.
        cmd.CommandText = "SELECT id, project_name, version_tag, type, sync_id, version, dirty_flag, create_date, update_date FROM ls_project WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? Map(r) : null;
    }

    public LsProject? GetBySyncId(int syncId)
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        using var cmd = conn.CreateCommand();
        // If several rows share a sync_id, LIMIT 1 returns whichever one SQLite reads first.
        cmd.CommandText = "SELECT id, project_name, version_tag, type, sync_id, version, dirty_flag, create_date, update_date FROM ls_project WHERE sync_id = $syncId LIMIT 1";
        cmd.Parameters.AddWithValue("$syncId", syncId);
        using var r = cmd.ExecuteReader();
        return r.Read() ? Map(r) : null;
    }

    public int Insert(LsProject project)
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        using var cmd = conn.CreateCommand();
        // Bind supplies $dirty here, so the caller's DirtyFlag is stored as given. The create_date
        // and update_date values are not set by this statement.
        cmd.CommandText = @"INSERT INTO ls_project (project_name, version_tag, type, sync_id, version, dirty_flag)
            VALUES ($name, $tag, $type, $syncId, $version, $dirty); SELECT last_insert_rowid();";
        Bind(cmd, project);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void Update(LsProject project)
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        using var cmd = conn.CreateCommand();
        // Unlike the plot repository, Update also rewrites sync_id. It stamps update_date with
        // SQLite's datetime('now'), which is UTC.
        cmd.CommandText = "UPDATE ls_project SET project_name=$name, version_tag=$tag, type=$type, sync_id=$syncId, version=$version, dirty_flag=$dirty, update_date=datetime('now') WHERE id=$id";
        Bind(cmd, project);
        cmd.Parameters.AddWithValue("$id", project.Id);
        cmd.ExecuteNonQuery();
    }

    public void Delete(int id)
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM ls_project WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// LWW push: entries with dirty_flag=1. Server applies UPSERT with version comparison.
    /// This is a helper that returns dirty rows for the Sync Core to push.
    /// </summary>
    public IReadOnlyList<LsProject> GetDirty()
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, project_name, version_tag, type, sync_id, version, dirty_flag, create_date, update_date FROM ls_project WHERE dirty_flag = 1 ORDER BY id";
        var list = new List<LsProject>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    /// <summary>
    /// LWW upsert from cloud: local id + sync_id. If local version > cloud version, do nothing
    /// (local wins, will be pushed next sync).
    /// </summary>
    public void UpsertFromCloud(LsProject project)
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        // The connection is opened here and passed down so that the lookup and the write run on
        // one connection.
        UpsertFromCloudManual(conn, project);
    }

    /// <summary>
    /// A project with no SyncId skips the lookup and is inserted as a new row. So is one whose
    /// sync_id matches no local row.
    /// </summary>
    private static void UpsertFromCloudManual(SqliteConnection conn, LsProject project)
    {
        // Find local row by sync_id
        if (project.SyncId is int sid)
        {
            using var find = conn.CreateCommand();
            find.CommandText = "SELECT id FROM ls_project WHERE sync_id = $syncId";
            find.Parameters.AddWithValue("$syncId", sid);
            var existing = find.ExecuteScalar();
            // A found id comes back as long, and a null result skips to the insert below.
            if (existing is long existingId)
            {
                // Sets the local id on the caller's object even when the version check then leaves
                // the row unchanged.
                project.Id = (int)existingId;
                // LWW: cloud wins if cloud version >= local version
                using var upd = conn.CreateCommand();
                upd.CommandText = @"UPDATE ls_project SET project_name=$name, version_tag=$tag, type=$type,
                    version=$version, dirty_flag=0, update_date=datetime('now') WHERE id=$id AND $version >= version";
                Bind(upd, project);
                upd.Parameters.AddWithValue("$id", project.Id);
                upd.ExecuteNonQuery();
                // Returning here stops a matched row from also being inserted below, including
                // when the guard rejected the update.
                return;
            }
        }
        // Insert as new
        using var ins = conn.CreateCommand();
        ins.CommandText = @"INSERT INTO ls_project (project_name, version_tag, type, sync_id, version, dirty_flag)
            VALUES ($name, $tag, $type, $syncId, $version, 0); SELECT last_insert_rowid();";
        Bind(ins, project);
        // The new row keeps the cloud sync_id and version with dirty_flag 0, so it is not pushed
        // back. Its local id is written back to the caller's object.
        project.Id = Convert.ToInt32(ins.ExecuteScalar());
    }

    /// <summary>
    /// Always binds $dirty, but the cloud SQL ignores it and uses a literal 0.
    /// </summary>
    private static void Bind(SqliteCommand cmd, LsProject project)
    {
        cmd.Parameters.AddWithValue("$name", project.ProjectName);
        cmd.Parameters.AddWithValue("$tag", (object?)project.VersionTag ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$type", (object?)project.Type ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$syncId", (object?)project.SyncId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$version", project.Version);
        cmd.Parameters.AddWithValue("$dirty", project.DirtyFlag);
    }

    /// <summary>
    /// CreateDate and UpdateDate are read with GetString and no null check, so both columns must
    /// hold text.
    /// </summary>
    private static LsProject Map(SqliteDataReader reader) => new()
    {
        Id = reader.GetInt32(0),
        ProjectName = reader.GetString(1),
        VersionTag = reader.IsDBNull(2) ? null : reader.GetString(2),
        Type = reader.IsDBNull(3) ? null : reader.GetString(3),
        SyncId = reader.IsDBNull(4) ? null : reader.GetInt32(4),
        Version = reader.GetInt32(5),
        DirtyFlag = reader.GetInt32(6),
        CreateDate = reader.GetString(7),
        UpdateDate = reader.GetString(8)
    };

    /// <summary>After a successful push: stores the server sync_id and version and clears dirty_flag.</summary>
    public void MarkSynced(long id, int? syncId, int? version) => DatabaseInitializer.MarkSynced(_dbPath, "ls_project", id, syncId, version);
}
