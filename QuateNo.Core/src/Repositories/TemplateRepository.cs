/*
 * Reads and writes LsTemplate records in the ls_template SQLite table, opening a new connection
 * through DatabaseInitializer.OpenConnection in each method. All SELECTs share SelectColumns so
 * Map can read by fixed index, and Bind fills the parameters common to inserts and updates. Local
 * edits go through Update, which by default flags the row dirty; GetDirty then lists rows to push
 * and MarkSynced clears the flag. Pulled templates go through UpsertFromCloud, which matches on
 * sync_id and stores them with dirty_flag 0 so they are not pushed back.
 */
using QuateNo.Core.Data;
using QuateNo.Core.Models;
using Microsoft.Data.Sqlite;

namespace QuateNo.Core.Repositories;

/// <summary>
/// Repository for LsTemplate CRUD operations. Maps to table ls_template.
/// </summary>
public sealed class TemplateRepository
{
    private readonly string? _dbPath;

    /// <summary>
    /// This order fixes the indices Map reads, 0 for id through 9 for update_date, so the two must
    /// change together.
    /// </summary>
    private const string SelectColumns =
        "id, module, template_name, parameter_type, parameter_json, sync_id, version, dirty_flag, create_date, update_date";

    /// <summary>Creates a repository with an optional explicit DB path override.</summary>
    public TemplateRepository(string? dbPath = null)
    {
        _dbPath = dbPath;
    }

    /// <summary>Returns all templates, optionally filtered by module.</summary>
    public IReadOnlyList<LsTemplate> GetAll(string? module = null)
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        using var cmd = conn.CreateCommand();
        // An empty module string is treated like null and returns templates of every module.
        if (string.IsNullOrEmpty(module))
        {
            cmd.CommandText = $"SELECT {SelectColumns} FROM ls_template ORDER BY id";
        }
        else
        {
            cmd.CommandText = $"SELECT {SelectColumns} FROM ls_template WHERE module = $module ORDER BY id";
            cmd.Parameters.AddWithValue("$module", module);
        }

        var list = new List<LsTemplate>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(Map(reader));
        return list;
    }

    /// <summary>Returns a template by name (first match), optionally scoped to a module.</summary>
    public LsTemplate? GetByName(string name, string? module = null)
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        using var cmd = conn.CreateCommand();
        if (string.IsNullOrEmpty(module))
        {
            // With LIMIT 1 and no ORDER BY, which of several same-named rows is returned is up to
            // SQLite.
            cmd.CommandText = $"SELECT {SelectColumns} FROM ls_template WHERE template_name = $name LIMIT 1";
            cmd.Parameters.AddWithValue("$name", name);
        }
        else
        {
            cmd.CommandText = $"SELECT {SelectColumns} FROM ls_template WHERE template_name = $name AND module = $module LIMIT 1";
            cmd.Parameters.AddWithValue("$name", name);
            cmd.Parameters.AddWithValue("$module", module);
        }

        using var reader = cmd.ExecuteReader();
        return reader.Read() ? Map(reader) : null;
    }

    /// <summary>Returns a template by primary key, or null when not found.</summary>
    public LsTemplate? GetById(int id)
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT {SelectColumns} FROM ls_template WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        using var reader = cmd.ExecuteReader();
        // Null means no row has this id.
        return reader.Read() ? Map(reader) : null;
    }

    /// <summary>Returns all templates with dirty_flag=1 for cloud sync.</summary>
    public IReadOnlyList<LsTemplate> GetDirty()
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT {SelectColumns} FROM ls_template WHERE dirty_flag = 1 ORDER BY id";
        var list = new List<LsTemplate>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(Map(reader));
        return list;
    }

    /// <summary>Inserts a new template and returns the generated id.</summary>
    public int Insert(LsTemplate template)
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        using var cmd = conn.CreateCommand();
        // create_date and update_date are not written, so they take the table defaults; dirty_flag
        // is stored as the caller set it.
        cmd.CommandText =
            "INSERT INTO ls_template (module, template_name, parameter_type, parameter_json, sync_id, version, dirty_flag) " +
            "VALUES ($module, $name, $type, $json, $syncId, $version, $dirty); SELECT last_insert_rowid();";
        Bind(cmd, template);
        // The trailing SELECT makes ExecuteScalar return the new rowid; Convert.ToInt32 throws if
        // it exceeds int.MaxValue.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Updates an existing template. Sets dirty_flag=1 when markDirty is true.</summary>
    public void Update(LsTemplate template, bool markDirty = true)
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        using var cmd = conn.CreateCommand();
        // With markDirty the flag is the literal 1; otherwise it comes from template.DirtyFlag.
        // Either way update_date becomes the current UTC time from SQLite's datetime('now'), and
        // sync_id is overwritten from the object, so a null SyncId clears it.
        cmd.CommandText = markDirty
            ? "UPDATE ls_template SET module=$module, template_name=$name, parameter_type=$type, parameter_json=$json, sync_id=$syncId, version=$version, dirty_flag=1, update_date=datetime('now') WHERE id=$id"
            : "UPDATE ls_template SET module=$module, template_name=$name, parameter_type=$type, parameter_json=$json, sync_id=$syncId, version=$version, dirty_flag=$dirty, update_date=datetime('now') WHERE id=$id";
        Bind(cmd, template);
        cmd.Parameters.AddWithValue("$id", template.Id);
        if (!markDirty)
            cmd.Parameters["$dirty"].Value = template.DirtyFlag;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Inserts or updates a template from cloud sync data (sync_id mode).
    /// Finds existing row by sync_id; inserts if not found.
    /// </summary>
    public void UpsertFromCloud(LsTemplate template)
    {
        // Mutates the passed object: Id becomes the local key in both paths, and DirtyFlag is
        // zeroed on insert. Example: SyncId 15 matching local id 3 updates row 3 in place; a null
        // SyncId, or one not found, inserts a new row.
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);

        if (template.SyncId is int syncId)
        {
            using var find = conn.CreateCommand();
            find.CommandText = "SELECT id FROM ls_template WHERE sync_id = $syncId";
            find.Parameters.AddWithValue("$syncId", syncId);
            // SQLite returns integers as long and a missing row gives null, so only a found row
            // takes the update path.
            if (find.ExecuteScalar() is long existing)
            {
                template.Id = (int)existing;
                using var upd = conn.CreateCommand();
                // sync_id is left out because the row already holds this value.
                upd.CommandText = "UPDATE ls_template SET module=$module, template_name=$name, parameter_type=$type, parameter_json=$json, version=$version, dirty_flag=0, update_date=datetime('now') WHERE id=$id";
                Bind(upd, template);
                upd.Parameters.AddWithValue("$id", template.Id);
                upd.ExecuteNonQuery();
                return;
            }
        }

        // Set before Insert because Insert binds DirtyFlag as given; without this a pulled
        // template could be stored dirty and pushed back.
        template.DirtyFlag = 0;
        template.Id = Insert(template);
    }

    private static void Bind(SqliteCommand cmd, LsTemplate template)
    {
        cmd.Parameters.AddWithValue("$module", template.Module);
        cmd.Parameters.AddWithValue("$name", template.TemplateName);
        cmd.Parameters.AddWithValue("$type", template.ParameterType);
        cmd.Parameters.AddWithValue("$json", template.ParameterJson);
        // A null SyncId is bound as DBNull so the column stores SQL NULL.
        cmd.Parameters.AddWithValue("$syncId", (object?)template.SyncId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$version", template.Version);
        cmd.Parameters.AddWithValue("$dirty", template.DirtyFlag);
    }

    /// <summary>
    /// Only sync_id is checked for NULL; the text columns, including both dates, are read with
    /// GetString and must hold values.
    /// </summary>
    private static LsTemplate Map(SqliteDataReader reader) => new()
    {
        Id = reader.GetInt32(0),
        Module = reader.GetString(1),
        TemplateName = reader.GetString(2),
        ParameterType = reader.GetString(3),
        ParameterJson = reader.GetString(4),
        SyncId = reader.IsDBNull(5) ? null : reader.GetInt32(5),
        Version = reader.GetInt32(6),
        DirtyFlag = reader.GetInt32(7),
        CreateDate = reader.GetString(8),
        UpdateDate = reader.GetString(9)
    };

    /// <summary>After a successful push: stores the server sync_id and version and clears dirty_flag.</summary>
    public void MarkSynced(long id, int? syncId, int? version) => DatabaseInitializer.MarkSynced(_dbPath, "ls_template", id, syncId, version);
}
