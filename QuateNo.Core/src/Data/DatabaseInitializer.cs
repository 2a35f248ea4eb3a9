/*
 * Owns the local SQLite store. OpenConnection resolves the database path, creates its folder,
 * opens a connection and replays the whole schema on every call, so every caller gets the tables
 * whatever order they run in. MarkSynced is the write-back step after a successful push: it opens
 * its own connection, stores the server's identifiers and clears the dirty flag on one row.
 * Callers own and dispose the connections they receive.
 */
using Microsoft.Data.Sqlite;

namespace QuateNo.Core.Data;

/// <summary>
/// 本地 SQLite 库 ls.db：打开连接并确保各仓储所用的表存在。
/// </summary>
public static class DatabaseInitializer
{
    /// <summary>
    /// Each table pairs a local autoincrement id with a nullable sync_id for the server row, a
    /// version starting at 1, and a dirty_flag defaulting to 0 that MarkSynced resets. IF NOT
    /// EXISTS makes repeat runs harmless, but it also means a table already on disk keeps its old
    /// columns; nothing here alters existing tables. ls_savedata allows only one row per data_type
    /// and data_key pair.
    /// </summary>
    private const string Schema = @"
CREATE TABLE IF NOT EXISTS ls_project (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    project_name TEXT NOT NULL,
    version_tag TEXT,
    type TEXT,
    sync_id INTEGER,
    version INTEGER NOT NULL DEFAULT 1,
    dirty_flag INTEGER NOT NULL DEFAULT 0,
    create_date TEXT NOT NULL DEFAULT (datetime('now')),
    update_date TEXT NOT NULL DEFAULT (datetime('now')));
CREATE TABLE IF NOT EXISTS ls_template (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    module TEXT NOT NULL,
    template_name TEXT NOT NULL,
    parameter_type TEXT NOT NULL,
    parameter_json TEXT NOT NULL,
    sync_id INTEGER,
    version INTEGER NOT NULL DEFAULT 1,
    dirty_flag INTEGER NOT NULL DEFAULT 0,
    create_date TEXT NOT NULL DEFAULT (datetime('now')),
    update_date TEXT NOT NULL DEFAULT (datetime('now')));
CREATE TABLE IF NOT EXISTS ls_section_row (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    project_id INTEGER NOT NULL,
    row_index INTEGER NOT NULL,
    freeze_data TEXT,
    no_freeze_data TEXT,
    sync_id INTEGER,
    version INTEGER NOT NULL DEFAULT 1,
    dirty_flag INTEGER NOT NULL DEFAULT 0,
    create_date TEXT NOT NULL DEFAULT (datetime('now')));
CREATE TABLE IF NOT EXISTS ls_dynamic_draw (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    ddp_type TEXT NOT NULL,
    ddp_name TEXT NOT NULL,
    line_info TEXT,
    text_info TEXT,
    label_info TEXT,
    ddp_param_json TEXT NOT NULL,
    sync_id INTEGER,
    version INTEGER NOT NULL DEFAULT 1,
    dirty_flag INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS ls_gbnt_plot (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT NOT NULL,
    uuid TEXT NOT NULL,
    type TEXT,
    savedata TEXT,
    sync_id INTEGER,
    version INTEGER NOT NULL DEFAULT 1,
    dirty_flag INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS ls_savedata (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    data_type TEXT NOT NULL,
    data_key TEXT NOT NULL,
    data_info TEXT NOT NULL,
    sync_id INTEGER,
    version INTEGER NOT NULL DEFAULT 1,
    dirty_flag INTEGER NOT NULL DEFAULT 0,
    update_date TEXT NOT NULL DEFAULT (datetime('now')),
    UNIQUE(data_type, data_key));
CREATE TABLE IF NOT EXISTS ls_channel_dike (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    project_id INTEGER NOT NULL,
    channel_name TEXT NOT NULL,
    dike_info_json TEXT NOT NULL,
    sync_id INTEGER,
    version INTEGER NOT NULL DEFAULT 1,
    dirty_flag INTEGER NOT NULL DEFAULT 0,
    update_date TEXT NOT NULL DEFAULT (datetime('now')));
CREATE TABLE IF NOT EXISTS ls_aqueduct_bent (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    project_id INTEGER NOT NULL,
    name TEXT NOT NULL,
    type TEXT,
    data_json TEXT NOT NULL,
    sync_id INTEGER,
    version INTEGER NOT NULL DEFAULT 1,
    dirty_flag INTEGER NOT NULL DEFAULT 0,
    update_date TEXT NOT NULL DEFAULT (datetime('now')));";

    /// <summary>缺省库文件：ApplicationData/quateno/ls.db（目录不存在时创建）。</summary>
    public static string GetDatabasePath()
    {
        // This is the same folder as AppSettings.SettingsDirectory, built again here;
        // CreateDirectory does nothing when the folder already exists.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "quateno");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "ls.db");
    }

    /// <summary>
    /// 推送成功后写回服务端 sync_id 与 version（回复未给出时保留原值），并清除 dirty_flag。
    /// </summary>
    public static void MarkSynced(string? dbPath, string table, long id, int? syncId, int? version)
    {
        using var conn = OpenConnection(dbPath);
        using var cmd = conn.CreateCommand();
        // The table name is placed into the SQL text, so it must be one of the schema's table
        // names; the values are bound as parameters. COALESCE keeps the stored value when an
        // argument is null: syncId 42 with version null sets sync_id to 42 and leaves version
        // unchanged. An id that matches no row changes nothing and raises no error.
        cmd.CommandText = $"UPDATE {table} SET sync_id=COALESCE($syncId, sync_id), version=COALESCE($version, version), dirty_flag=0 WHERE id=$id";
        cmd.Parameters.AddWithValue("$syncId", (object?)syncId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$version", (object?)version ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>打开连接（调用方负责释放），并在表缺失时建表。</summary>
    public static SqliteConnection OpenConnection(string? dbPath = null)
    {
        dbPath ??= GetDatabasePath();
        // The full path is taken first, so a relative path or a bare file name still yields a
        // folder to create.
        var dir = Path.GetDirectoryName(Path.GetFullPath(dbPath));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var conn = new SqliteConnection("Data Source=" + dbPath);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = Schema;
        cmd.ExecuteNonQuery();
        return conn;
    }
}
