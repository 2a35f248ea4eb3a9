/*
 * Reads and writes LsSectionRow records in the ls_section_row SQLite table, opening a new
 * connection through DatabaseInitializer.OpenConnection in each method with the path fixed at
 * construction. Bind fills the parameters shared by inserts and updates, and Map turns a reader
 * row into a record using the column order both SELECTs share. Sync runs both ways: GetDirty lists
 * rows with dirty_flag 1 for pushing and MarkSynced clears them afterwards, while UpsertFromCloud
 * applies pulled rows by matching sync_id.
 */
using QuateNo.Core.Data;
using QuateNo.Core.Models;
using Microsoft.Data.Sqlite;

namespace QuateNo.Core.Repositories;

/// <summary>
/// Repository for LsSectionRow CRUD operations. Maps to table ls_section_row.
/// </summary>
public sealed class SectionRowRepository
{
    /// <summary>
    /// Passed unchanged to every OpenConnection call; null is allowed here and its meaning is left
    /// to DatabaseInitializer.
    /// </summary>
    private readonly string? _dbPath;

    /// <summary>Creates a repository with an optional explicit DB path override.</summary>
    public SectionRowRepository(string? dbPath = null)
    {
        _dbPath = dbPath;
    }

    /// <summary>Returns all section rows for a project, ordered by row index.</summary>
    public IReadOnlyList<LsSectionRow> GetByProjectId(int projectId)
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        using var cmd = conn.CreateCommand();
        // Column order must match the indices Map reads, 0 for id through 8 for create_date.
        cmd.CommandText = "SELECT id, project_id, row_index, freeze_data, no_freeze_data, sync_id, version, dirty_flag, create_date FROM ls_section_row WHERE project_id = $pid ORDER BY row_index";
        cmd.Parameters.AddWithValue("$pid", projectId);
        var list = new List<LsSectionRow>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) list.Add(Map(reader));
        return list;
    }

    /// <summary>Inserts a new section row and returns the generated id.</summary>
    public int Insert(LsSectionRow row)
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        using var cmd = conn.CreateCommand();
        // create_date is not written, so it takes the table default; dirty_flag and sync_id are
        // stored as the caller set them. ExecuteScalar yields the rowid from the trailing SELECT,
        // and Convert.ToInt32 throws if it exceeds int.MaxValue.
        cmd.CommandText = "INSERT INTO ls_section_row (project_id, row_index, freeze_data, no_freeze_data, sync_id, version, dirty_flag) VALUES ($pid, $idx, $freeze, $noFreeze, $syncId, $version, $dirty); SELECT last_insert_rowid();";
        Bind(cmd, row);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Updates an existing section row.</summary>
    public void Update(LsSectionRow row)
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        using var cmd = conn.CreateCommand();
        // sync_id and create_date stay unchanged, and dirty_flag is written as given, so a caller
        // must set DirtyFlag to 1 itself to queue a push.
        cmd.CommandText = "UPDATE ls_section_row SET project_id=$pid, row_index=$idx, freeze_data=$freeze, no_freeze_data=$noFreeze, version=$version, dirty_flag=$dirty WHERE id=$id";
        Bind(cmd, row);
        // Bind adds no $id, so it is bound here for the WHERE clause.
        cmd.Parameters.AddWithValue("$id", row.Id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Deletes a section row by id.</summary>
    public void Delete(int id)
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        using var cmd = conn.CreateCommand();
        // An id with no row deletes nothing and raises no error.
        cmd.CommandText = "DELETE FROM ls_section_row WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Inserts or updates a section row from cloud sync data (sync_id mode).</summary>
    public void UpsertFromCloud(LsSectionRow row)
    {
        // Example: a row with SyncId 42 whose sync_id matches local id 7 gets Id 7 and overwrites
        // that row with dirty_flag 0; a row without SyncId, or with one not found, is inserted
        // with its DirtyFlag as passed.
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        if (row.SyncId is int syncId)
        {
            using var find = conn.CreateCommand();
            find.CommandText = "SELECT id FROM ls_section_row WHERE sync_id = $syncId";
            find.Parameters.AddWithValue("$syncId", syncId);
            // SQLite returns integers as long, and a missing row gives null, which fails the
            // pattern and falls through to insert; with several matches the first returned row is
            // used.
            if (find.ExecuteScalar() is long existing)
            {
                row.Id = (int)existing;
                using var upd = conn.CreateCommand();
                upd.CommandText = "UPDATE ls_section_row SET project_id=$pid, row_index=$idx, freeze_data=$freeze, no_freeze_data=$noFreeze, version=$version, dirty_flag=0 WHERE id=$id";
                Bind(upd, row);
                upd.Parameters.AddWithValue("$id", row.Id);
                upd.ExecuteNonQuery();
                return;
            }
        }
        // Both paths leave row.Id holding the local primary key.
        row.Id = Insert(row);
    }

    /// <summary>Returns all section rows with dirty_flag=1 for cloud sync.</summary>
    public IReadOnlyList<LsSectionRow> GetDirty()
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, project_id, row_index, freeze_data, no_freeze_data, sync_id, version, dirty_flag, create_date FROM ls_section_row WHERE dirty_flag = 1 ORDER BY id";
        var list = new List<LsSectionRow>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) list.Add(Map(reader));
        return list;
    }

    private static void Bind(SqliteCommand cmd, LsSectionRow row)
    {
        cmd.Parameters.AddWithValue("$pid", row.ProjectId);
        cmd.Parameters.AddWithValue("$idx", row.RowIndex);
        // Null strings become DBNull so the columns store SQL NULL rather than failing to bind.
        cmd.Parameters.AddWithValue("$freeze", (object?)row.FreezeData ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$noFreeze", (object?)row.NoFreezeData ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$syncId", (object?)row.SyncId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$version", row.Version);
        cmd.Parameters.AddWithValue("$dirty", row.DirtyFlag);
    }

    /// <summary>
    /// Only the nullable columns are checked for NULL; create_date is read with GetString directly,
    /// so it must hold text.
    /// </summary>
    private static LsSectionRow Map(SqliteDataReader reader) => new()
    {
        Id = reader.GetInt32(0),
        ProjectId = reader.GetInt32(1),
        RowIndex = reader.GetInt32(2),
        FreezeData = reader.IsDBNull(3) ? null : reader.GetString(3),
        NoFreezeData = reader.IsDBNull(4) ? null : reader.GetString(4),
        SyncId = reader.IsDBNull(5) ? null : reader.GetInt32(5),
        Version = reader.GetInt32(6),
        DirtyFlag = reader.GetInt32(7),
        CreateDate = reader.GetString(8)
    };

    /// <summary>After a successful push: stores the server sync_id and version and clears dirty_flag.</summary>
    public void MarkSynced(long id, int? syncId, int? version) => DatabaseInitializer.MarkSynced(_dbPath, "ls_section_row", id, syncId, version);
}
