/*
 * Stores and reads type-library entries in the saveData repository: plane and cross-section scales
 * as small JSON objects under the key "default", and canal and road types serialized whole under
 * their names. Every write is an upsert with DirtyFlag set to 1. Scale reads return a fallback
 * (1000 for plane, 100 for cross) when the row is missing or has no numeric "scale", and also when
 * parsing throws; canal and road lookups return null for a missing row. The static ExpandInvert
 * turns invert rows into station and elevation pairs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using QuateNo.Core.Models;
using QuateNo.Core.Repositories;

namespace QuateNo.Core.Services.Gbnt;

/// <summary>saveData 中的类型库门面（渠道类型、道路类型及比例）。</summary>
public sealed class GbntTypeLibraryService
{
    private readonly SavedataRepository _repo;

    /// <summary>
    /// Without a repository argument, the service builds its own SavedataRepository from a null
    /// argument.
    /// </summary>
    public GbntTypeLibraryService(SavedataRepository? repo = null) => _repo = repo ?? new SavedataRepository(null);

    public const string DataTypeScale = "gbnt.planeScale";
    public const string DataTypeCanal = "gbnt.canalType";
    public const string DataTypeRoad = "gbnt.roadType";
    public const double DefaultScale = 1000.0;
    public const string JointPeFoam = "聚乙烯闭孔泡沫板";
    public const string JointAsphaltFir = "沥青杉木板";

    /// <summary>
    /// Station is kept as text because it may be a plain number, a "km+m" form or the letter J.
    /// </summary>
    public record InvertRow(string Station, double Elevation, string? Building, string? Alias);

    public record CanalType(
        string Name,
        string JointMaterial,
        double JointThickness,
        double JointSpacing,
        string LeftStructure,
        string RightStructure,
        string ExistingStyle,
        IReadOnlyList<InvertRow> InvertRows);

    public record RoadType(
        string Name,
        double PavementWidth,
        double PavementSlope,
        string LeftWallType,
        double LeftShoulderWidth,
        double LeftShoulderHeight,
        string LeftShoulderMaterial,
        string RightWallType,
        double RightShoulderWidth,
        double RightShoulderHeight,
        string RightShoulderMaterial);

    public static readonly string[] ExistingCanalStyles = ["土沟", "U型槽", "砖砌沟", "混凝土沟"];

    public double GetPlaneScale()
    {
        var row = _repo.Get(DataTypeScale, "default");
        if (row == null) return DefaultScale;
        try
        {
            using var doc = JsonDocument.Parse(row.DataInfo);
            // Only a numeric "scale" property is accepted; a string value or any other shape falls
            // through to the default.
            if (doc.RootElement.TryGetProperty("scale", out var e) && e.TryGetDouble(out var v))
                return v;
        }
        catch { /* 忽略 */ }
        return DefaultScale;
    }

    /// <summary>
    /// The scale is written with the invariant culture so the decimal separator is always '.',
    /// keeping the JSON parseable, e.g. 500.5 becomes {"scale":500.5}.
    /// </summary>
    public void SetPlaneScale(double scale) => _repo.Upsert(new LsSavedata
    {
        DataType = DataTypeScale,
        DataKey = "default",
        DataInfo = "{\"scale\":" + scale.ToString(CultureInfo.InvariantCulture) + "}",
        DirtyFlag = 1
    });

    public const string DataTypeCanalCrossScale = "gq.crossScale";

    public void SetCrossScale(double scale) => _repo.Upsert(new LsSavedata
    {
        DataType = DataTypeCanalCrossScale,
        DataKey = "default",
        DataInfo = "{\"scale\":" + scale.ToString(CultureInfo.InvariantCulture) + "}",
        DirtyFlag = 1
    });

    public double GetCrossScale()
    {
        var row = _repo.Get(DataTypeCanalCrossScale, "default");
        if (row == null) return 100.0;
        try
        {
            using var doc = JsonDocument.Parse(row.DataInfo);
            if (doc.RootElement.TryGetProperty("scale", out var e) && e.TryGetDouble(out var v))
                return v;
        }
        catch { /* 忽略 */ }
        return 100.0;
    }

    /// <summary>
    /// The type name is the row key, so saving a second type with the same name replaces the first.
    /// </summary>
    public void SaveCanal(CanalType type) => _repo.Upsert(new LsSavedata
    {
        DataType = DataTypeCanal,
        DataKey = type.Name,
        DataInfo = JsonSerializer.Serialize(type),
        DirtyFlag = 1
    });

    public void SaveRoad(RoadType type) => _repo.Upsert(new LsSavedata
    {
        DataType = DataTypeRoad,
        DataKey = type.Name,
        DataInfo = JsonSerializer.Serialize(type),
        DirtyFlag = 1
    });

    public CanalType? GetCanal(string name)
    {
        var row = _repo.Get(DataTypeCanal, name);
        return row == null ? null : JsonSerializer.Deserialize<CanalType>(row.DataInfo);
    }

    public RoadType? GetRoad(string name)
    {
        var row = _repo.Get(DataTypeRoad, name);
        return row == null ? null : JsonSerializer.Deserialize<RoadType>(row.DataInfo);
    }

    /// <summary>展开纵断面渠底：桩号可为数值、或全部为 J（整体均分）。</summary>
    public static IReadOnlyList<(double Station, double Elevation)> ExpandInvert(
        IReadOnlyList<InvertRow> rows,
        double start,
        double end)
    {
        if (rows.Count < 2)
            throw new System.InvalidOperationException("纵断面渠底至少配置两行。桩号可填数值或全部为 J（整体均分）。" );

        // J mode applies only when every row is J, compared case-insensitively.
        bool allJ = rows.All(r => r.Station.Equals("J", StringComparison.OrdinalIgnoreCase));
        if (allJ)
        {
            int n = rows.Count;
            // Rows are spaced evenly from start to end in row order, e.g. three J rows with start
            // 0 and end 100 give stations 0, 50 and 100.
            return rows.Select((r, i) =>
                (start + (end - start) * i / Math.Max(1, n - 1), r.Elevation)).ToList();
        }

        return rows.Select(r => (ParseStation(r.Station), r.Elevation)).ToList();
    }

    private static double ParseStation(string s)
    {
        var plus = s.IndexOf('+');
        // A '+' must follow at least one character; "1+250" gives 1 × 1000 + 250 = 1250, with the
        // km part scaled by DefaultScale.
        if (plus > 0 && double.TryParse(s[..plus], out var km) && double.TryParse(s[(plus + 1)..], out var m))
            return km * DefaultScale + m;
        // A string that parses in neither form gives station 0.
        return double.TryParse(s, out var v) ? v : 0;
    }
}
