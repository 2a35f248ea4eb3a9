/*
 * Stores plot rows in the ls_gbnt_plot SQLite table and keeps them in step with a server copy.
 * Every public method opens its own connection through DatabaseInitializer.OpenConnection with the
 * path given at construction and disposes it before returning, so calls share no connection. Local
 * writes store the caller's DirtyFlag. GetDirty collects rows flagged 1 for pushing, and
 * MarkSynced records the server result afterwards. UpsertFromCloud applies incoming rows matched
 * by uuid with dirty_flag set to 0. Bind and Map hold the parameter names and column order that
 * the SQL strings rely on.
 */
using Microsoft.Data.Sqlite;
using QuateNo.Core.Data;
using QuateNo.Core.Models;

namespace QuateNo.Core.Repositories;

public sealed class GbntPlotRepository
{
    private readonly string? _dbPath;
    public GbntPlotRepository(string? dbPath = null) { _dbPath = dbPath; }

    public IReadOnlyList<LsGbntPlot> GetAll()
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        using var cmd = conn.CreateCommand();
        // The column order here must match the ordinal reads in Map, and ordering by id keeps the
        // list order stable between calls.
        cmd.CommandText = "SELECT id, name, uuid, type, savedata, sync_id, version, dirty_flag FROM ls_gbnt_plot ORDER BY id";
        var list = new List<LsGbntPlot>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    public int Insert(LsGbntPlot plot)
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        using var cmd = conn.CreateCommand();
        // The command runs two statements: the insert, then last_insert_rowid() on the same
        // connection, whose single value ExecuteScalar returns as the new id.
        cmd.CommandText = @"INSERT INTO ls_gbnt_plot (name, uuid, type, savedata, sync_id, version, dirty_flag)
            VALUES ($name, $uuid, $type, $data, $syncId, $version, $dirty); SELECT last_insert_rowid();";
        Bind(cmd, plot);
        // Bind does not add $dirty, so Insert and Update bind it themselves, while UpsertFromCloud
        // writes a literal 0 instead.
        cmd.Parameters.AddWithValue("$dirty", plot.DirtyFlag);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void Update(LsGbntPlot plot)
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        using var cmd = conn.CreateCommand();
        // uuid and sync_id are not in the SET list, so an Update leaves the row's identity and
        // server link as they were, even though Bind supplies both parameters.
        cmd.CommandText = "UPDATE ls_gbnt_plot SET name=$name, type=$type, savedata=$data, version=$version, dirty_flag=$dirty WHERE id=$id";
        Bind(cmd, plot);
        cmd.Parameters.AddWithValue("$id", plot.Id);
        cmd.Parameters.AddWithValue("$dirty", plot.DirtyFlag);
        cmd.ExecuteNonQuery();
    }

    public void Delete(int id)
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM ls_gbnt_plot WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public void UpsertFromCloud(LsGbntPlot plot)
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        using var cmd = conn.CreateCommand();
        // Cloud rows are matched to local rows by uuid, and the local id is kept.
        cmd.CommandText = "SELECT id FROM ls_gbnt_plot WHERE uuid = $uuid";
        cmd.Parameters.AddWithValue("$uuid", plot.Uuid);
        var existing = cmd.ExecuteScalar();
        // Microsoft.Data.Sqlite returns SQLite integers as long, so a found id matches this
        // pattern, while a null result (no row) falls through to the insert.
        if (existing is long existingId)
        {
            // Writing the local id back into the caller's object means plot.Id names the local row
            // after either branch.
            plot.Id = (int)existingId;
            using var upd = conn.CreateCommand();
            // Cloud data overwrites the local row without any version comparison. dirty_flag=0
            // keeps the row out of the next GetDirty.
            upd.CommandText = "UPDATE ls_gbnt_plot SET name=$name, type=$type, savedata=$data, sync_id=$syncId, version=$version, dirty_flag=0 WHERE id=$id";
            Bind(upd, plot);
            upd.Parameters.AddWithValue("$id", plot.Id);
            upd.ExecuteNonQuery();
        }
        else
        {
            using var ins = conn.CreateCommand();
            ins.CommandText = "INSERT INTO ls_gbnt_plot (name, uuid, type, savedata, sync_id, version, dirty_flag) VALUES ($name, $uuid, $type, $data, $syncId, $version, 0); SELECT last_insert_rowid();";
            Bind(ins, plot);
            plot.Id = Convert.ToInt32(ins.ExecuteScalar());
        }
    }

    public IReadOnlyList<LsGbntPlot> GetDirty()
    {
        using var conn = DatabaseInitializer.OpenConnection(_dbPath);
        using var cmd = conn.CreateCommand();
        // Uses the same column list as GetAll, so Map can read both results.
        cmd.CommandText = "SELECT id, name, uuid, type, savedata, sync_id, version, dirty_flag FROM ls_gbnt_plot WHERE dirty_flag = 1 ORDER BY id";
        var list = new List<LsGbntPlot>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(Map(r));
        return list;
    }

    /// <summary>
    /// Null Type, SaveData and SyncId are sent as DBNull.Value, so those columns store SQL NULL.
    /// </summary>
    private static void Bind(SqliteCommand cmd, LsGbntPlot plot)
    {
        cmd.Parameters.AddWithValue("$name", plot.Name);
        cmd.Parameters.AddWithValue("$uuid", plot.Uuid);
        cmd.Parameters.AddWithValue("$type", (object?)plot.Type ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$data", (object?)plot.SaveData ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$syncId", (object?)plot.SyncId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$version", plot.Version);
    }

    /// <summary>
    /// Reads by ordinal, so it depends on the SELECT column order. Name, Uuid, Version and
    /// DirtyFlag are read without a null check.
    /// </summary>
    private static LsGbntPlot Map(SqliteDataReader reader) => new()
    {
        Id = reader.GetInt32(0),
        Name = reader.GetString(1),
        Uuid = reader.GetString(2),
        Type = reader.IsDBNull(3) ? null : reader.GetString(3),
        SaveData = reader.IsDBNull(4) ? null : reader.GetString(4),
        SyncId = reader.IsDBNull(5) ? null : reader.GetInt32(5),
        Version = reader.GetInt32(6),
        DirtyFlag = reader.GetInt32(7)
    };

    /// <summary>After a successful push: stores the server sync_id and version and clears dirty_flag.</summary>
    public void MarkSynced(long id, int? syncId, int? version) => DatabaseInitializer.MarkSynced(_dbPath, "ls_gbnt_plot", id, syncId, version);
}
