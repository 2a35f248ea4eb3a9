/*
 * Turns canal section rows into drawing jobs. For each row it looks up the template by exact name,
 * takes the section type and dimensions from the template JSON, builds the profile, and fits a
 * ground line to either HDM ground interpolated at the row's chainage or the row's original
 * invert. ToIpc reports a summary of the jobs plus a follow-up command.
 */
using QuateNo.Core.Models;
using QuateNo.Core.Services.Excel;
using QuateNo.Core.Services.Common;

namespace QuateNo.Core.Services.Canal;

public sealed class CanalBatchSectionService
{
    public sealed record SectionJob(
        int RowIndex, string TemplateName, double Chainage, double DesignInvert,
        double GroundInvert, string SectionType, string ParameterJson,
        IReadOnlyList<CanalSectionGeometry.Point> Profile,
        IReadOnlyList<CanalSectionGeometry.Point> GroundLine,
        bool Updated);

    public IReadOnlyList<SectionJob> Build(
        IReadOnlyList<CanalSectionRow> rows,
        IReadOnlyList<LsTemplate> templates,
        IReadOnlyList<HdmExportService.HdmStation>? hdm = null,
        IReadOnlySet<int>? modifiedRowIndexes = null,
        double crossScale = 100d)
    {
        // ToDictionary throws on duplicate template names, and lookups are case-sensitive.
        var byName = templates.ToDictionary(t => t.TemplateName, t => t, StringComparer.Ordinal);
        var jobs = new List<SectionJob>();
        foreach (var row in rows)
        {
            // A null or empty set means every row is processed. Otherwise only the listed row
            // indexes are processed.
            if (modifiedRowIndexes is { Count: > 0 } && !modifiedRowIndexes.Contains(row.RowIndex)) continue;
            // One unknown template name aborts the whole build, and no partial list is returned.
            if (!byName.TryGetValue(row.TemplateName, out var tpl))
                throw new InvalidOperationException($"找不到对应模板「{row.TemplateName}」。请从模板库复制名称。");

            var catalogKey = CanalCatalog.FindType(tpl.ParameterType)?.Key;
            // The catalog key for the template's ParameterType wins, then a string "sectionType"
            // in the JSON, then "trapezoid".
            var sectionType = catalogKey ?? ReadJsonString(tpl.ParameterJson, "sectionType") ?? "trapezoid";
            // Missing keys, non-numeric values or unparsable JSON fall back to these defaults. A
            // U-channel stores its width as innerWidth.
            var bottomWidth = ReadJsonDouble(tpl.ParameterJson, "bottomWidth", ReadJsonDouble(tpl.ParameterJson, "innerWidth", 2d));
            var depth = ReadJsonDouble(tpl.ParameterJson, "depth", 1.5);
            var sideSlope = ReadJsonDouble(tpl.ParameterJson, "sideSlope", 1.5);

            // These trailing arguments are fixed and do not come from the template or the row.
            var profile = CanalSectionGeometry.BuildProfile(sectionType, bottomWidth, depth, sideSlope,
                0.3,
                0.2,
                0.2,
                0d,
                0.1,
                1d);

            IReadOnlyList<CanalSectionGeometry.Point> groundLine;
            if (hdm is { Count: > 0 })
            {
                // A NaN result falls back to the design invert. This branch passes 0.0 as the last
                // argument, while the other branch passes 0.4.
                var ground = HdmExportService.InterpolateGround(hdm, row.DesignChainage);
                groundLine = CanalSectionGeometry.FitGroundLine(profile,
                    double.IsNaN(ground) ? row.DesignInvert : ground, 0.0);
            }
            else
            {
                groundLine = CanalSectionGeometry.FitGroundLine(profile,
                    double.IsNaN(row.OriginalInvert) ? row.DesignInvert : row.OriginalInvert,
                    0.4);
            }

            // GroundInvert always stores the row's OriginalInvert, even when HDM ground was used
            // for the line. Updated is always true.
            jobs.Add(new SectionJob(row.RowIndex, row.TemplateName, row.DesignChainage, row.DesignInvert,
                row.OriginalInvert, sectionType, tpl.ParameterJson, profile, groundLine, true));
        }
        return jobs;
    }

    /// <summary>
    /// Only point counts are sent for each job, not the profile or ground coordinates.
    /// </summary>
    public object ToIpc(IReadOnlyList<SectionJob> jobs, double crossScale = 100d) => new
    {
        status = "ok",
        sectionCount = jobs.Count,
        crossScale = crossScale,
        followUpCommands = new[] { "LS_CANAL_SECTION" },
        jobs = jobs.Select(j => new
        {
            j.RowIndex, j.TemplateName, j.Chainage,
            j.SectionType, j.Updated,
            profileCount = j.Profile.Count, groundCount = j.GroundLine.Count
        })
    };

    /// <summary>
    /// A parse failure, a missing key or a non-numeric value all return def.
    /// </summary>
    private static double ReadJsonDouble(string json, string key, double def)
    {
        try { using var d = System.Text.Json.JsonDocument.Parse(json);
            if (d.RootElement.TryGetProperty(key, out var v) && v.TryGetDouble(out var n)) return n; }
        catch { }
        return def;
    }
    /// <summary>
    /// Returns null for a missing key, a value that is not a string, or invalid JSON.
    /// </summary>
    private static string? ReadJsonString(string json, string key)
    {
        try { using var d = System.Text.Json.JsonDocument.Parse(json);
            if (d.RootElement.TryGetProperty(key, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String) return v.GetString(); }
        catch { }
        return null;
    }
}
