/*
 * Holds a fixed table of eight rolled steel sections and looks one up by name, ignoring case and
 * surrounding whitespace. Lookup returns the whole table, the match or null, a report string and
 * sketch draw operations. ToIpc flattens that result into an anonymous object for messaging.
 */
using QuateNo.Core.Drawing;

namespace QuateNo.Core.Services.Struct;

/// <summary>
/// 钢结构：常用型钢截面表（可选型号 + 查询）。
/// </summary>
public sealed class SteelSectionCatalogService
{
    public sealed record Section(string Name, string Kind, double MassKgM, double Ix, double Wx, double HeightMm);

    /// <summary>
    /// Entries are approximate figures. The report labels mass in kg/m, Ix in m⁴ and Wx in m³.
    /// </summary>
    public static readonly Section[] Catalog =
    [
        new("I20a", "工字钢", 27.9, 2.5e-5, 2.5e-4, 200),
        new("I25a", "工字钢", 38.1, 5.02e-5, 4.02e-4, 250),
        new("I32a", "工字钢", 52.7, 1.11e-4, 6.92e-4, 320),
        new("HW200", "H 型钢", 49.9, 5.69e-5, 5.69e-4, 200),
        new("HW300", "H 型钢", 106, 2.04e-4, 1.36e-3, 300),
        new("[20a", "槽钢", 22.6, 1.78e-5, 1.78e-4, 200),
        new("[25a", "槽钢", 27.9, 3.37e-5, 2.7e-4, 250),
        new("L100x10", "等边角钢", 15.1, 1.4e-6, 2.0e-5, 100),
    ];

    public sealed record Result(
        IReadOnlyList<Section> Sections,
        Section? Matched,
        string ReportText,
        object[] DrawOps);

    public Result Lookup(string? name = null)
    {
        Section? hit = null;
        // A null, empty or blank name skips the search, so Matched stays null and the report lists
        // the table. An unknown name also leaves it null.
        if (!string.IsNullOrWhiteSpace(name))
            hit = Catalog.FirstOrDefault(s => s.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
        string text = $"型钢截面表计算书（{Catalog.Length} 条，近似值）\n" +
                      (hit is not null
                          ? $"选中 {hit.Name} {hit.Kind}，质量 {hit.MassKgM:0.###} kg/m，Ix={hit.Ix:0.###e+0} m⁴，Wx={hit.Wx:0.###e+0} m³"
                          : "未指定型号，列出目录");
        // The outline frame is 14 wide and Catalog.Length + 1 tall, which is 9 for eight entries,
        // so it grows with the table. Each section gets one label.
        object[] ops = DrawOpsBuilder.StructureRebarSketch(
            "型钢表",
            [
                [0, 0, 0], [14, 0, 0], [14, Catalog.Length + 1, 0], [0, Catalog.Length + 1, 0], [0, 0, 0],
            ],
            [[[0.3, 0.3, 0], [13.7, 0.3, 0]]],
            Catalog.Select(s => (string)$"{s.Name} {s.MassKgM:0.#}kg/m").ToArray());
        return new Result(Catalog, hit, text, ops);
    }

    /// <summary>
    /// matched and massKgM become null when nothing matched. Each section keeps only its name, kind
    /// and mass, dropping Ix, Wx and height.
    /// </summary>
    public object ToIpc(Result r) => new
    {
        method = "steel-catalog",
        count = r.Sections.Count,
        matched = r.Matched is null ? null : r.Matched.Name,
        massKgM = r.Matched is null ? (double?)null : r.Matched.MassKgM,
        sections = r.Sections.Select(s => new { name = s.Name, kind = s.Kind, massKgM = s.MassKgM }),
        reportText = r.ReportText,
        drawOps = r.DrawOps,
    };
}
