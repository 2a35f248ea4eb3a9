/*
 * Holds the static catalog of canal cross-section types and the Excel import columns, and converts
 * chainage text such as 1+250 to metres and back. FindType resolves a user or file value to one
 * type definition, whose display name SuggestTemplateName then uses. ParseChainage and
 * FormatChainage are inverses over kilometre-plus-metre text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuateNo.Core.Services.Canal;

public static class CanalCatalog
{
    public const string ModuleGq = "GQ";

    /// <summary>
    /// Keys, display names and parameter types are all distinct across these nine entries, so any
    /// FindType lookup matches at most one of them.
    /// </summary>
    public static readonly IReadOnlyList<CanalTypeDef> Types =
    [
        new(
            Key: "trapezoid",
            DisplayName: "梯形土渠",
            ParameterType: "CanalTrapezoid",
            DefaultLining: "earth",
            FormFields: ["bottomWidth", "depth", "sideSlope", "bermWidth", "freeboard"]),

        new(
            Key: "rectangular",
            DisplayName: "矩形渠",
            ParameterType: "CanalRectangular",
            DefaultLining: "concrete",
            FormFields: ["bottomWidth", "depth", "wallThickness", "freeboard"]),

        new(
            Key: "uChannel",
            DisplayName: "U型槽",
            ParameterType: "CanalUChannel",
            DefaultLining: "concrete",
            FormFields: ["innerWidth", "depth", "wallThickness", "freeboard"]),

        new(
            Key: "monolithic",
            DisplayName: "一体式衬砌",
            ParameterType: "CanalMonolithic",
            DefaultLining: "concrete",
            FormFields: ["bottomWidth", "depth", "sideSlope", "liningThickness", "material"]),

        new(
            Key: "split",
            DisplayName: "分体式衬砌",
            ParameterType: "CanalSplit",
            DefaultLining: "concrete",
            FormFields: ["bottomWidth", "depth", "sideSlope", "liningThickness", "jointWidth", "material"]),

        new(
            Key: "compound",
            DisplayName: "复式断面",
            ParameterType: "CanalCompound",
            DefaultLining: "earth",
            FormFields: ["bottomWidth", "depth", "sideSlope", "bermWidth", "upperSlope", "freeboard"]),

        new(
            Key: "masonry",
            DisplayName: "浆砌石渠",
            ParameterType: "CanalMasonry",
            DefaultLining: "masonry",
            FormFields: ["bottomWidth", "depth", "sideSlope", "liningThickness"]),

        new(
            Key: "brick",
            DisplayName: "砖砌沟",
            ParameterType: "CanalBrick",
            DefaultLining: "brick",
            FormFields: ["bottomWidth", "depth", "wallThickness"]),

        new(
            Key: "precastU",
            DisplayName: "预制U型",
            ParameterType: "CanalPrecastU",
            DefaultLining: "precast",
            FormFields: ["innerWidth", "depth", "wallThickness", "jointSpacing"])
    ];

    public sealed record CanalTypeDef(
        string Key,
        string DisplayName,
        string ParameterType,
        string DefaultLining,
        IReadOnlyList<string> FormFields);

    public static CanalTypeDef? FindType(string? keyOrDisplay)
    {
        // Null, empty or whitespace input returns null without scanning.
        if (string.IsNullOrWhiteSpace(keyOrDisplay)) return null;
        // Matches Key, DisplayName or ParameterType ignoring case, so "TRAPEZOID" and
        // "CanalTrapezoid" both find the trapezoid entry; no match gives null.
        return Types.FirstOrDefault(t =>
            t.Key.Equals(keyOrDisplay, StringComparison.OrdinalIgnoreCase)
            || t.DisplayName.Equals(keyOrDisplay, StringComparison.OrdinalIgnoreCase)
            || t.ParameterType.Equals(keyOrDisplay, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// For example, 1.5 and 0.8 produce the display name, then 底宽1.5m深0.8m, then the material text.
    /// </summary>
    public static string SuggestTemplateName(CanalTypeDef type, double bottomOrInner, double depth, string material)
        => $"{type.DisplayName}底宽{Trim(bottomOrInner)}m深{Trim(depth)}m{material}";

    /// <summary>
    /// Rounds to at most two decimals and drops trailing zeros: 2.0 gives "2" and 1.256 gives
    /// "1.26"; the decimal separator follows the current culture.
    /// </summary>
    private static string Trim(double v) => v.ToString("0.##");

    // ── Excel 列 ─────────────────────────────────────────────────────
    public static readonly IReadOnlyList<string> ExcelColumns =
    [
        "测量桩号", "设计桩号", "原始渠底高程", "设计渠底高程",
        "地面类型", "数据模板名称", "左边距", "右边距", "备注"
    ];

    /// <summary>列名别名 → 规范列名</summary>
    public static readonly IReadOnlyDictionary<string, string[]> ColumnAliases =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["测量桩号"] = ["测量桩号", "桩号", "chainage", "surveyChainage"],
            ["设计桩号"] = ["设计桩号", "designChainage"],
            ["原始渠底高程"] = ["原始渠底高程", "原渠底", "groundInvert"],
            ["设计渠底高程"] = ["设计渠底高程", "渠底高程", "designInvert", "高程"],
            ["地面类型"] = ["地面类型", "groundType"],
            ["数据模板名称"] = ["数据模板名称", "模板名称", "templateName"],
            ["左边距"] = ["左边距", "左开口", "leftOffset"],
            ["右边距"] = ["右边距", "右开口", "rightOffset"],
            ["备注"] = ["备注", "remark"],
        };

    /// <summary>解析桩号：1+000 = 1000m；也接受纯数字米数。</summary>
    public static double ParseChainage(string? text)
    {
        // Blank input yields NaN rather than zero, so a missing chainage stays distinct from
        // 0+000.
        if (string.IsNullOrWhiteSpace(text)) return double.NaN;
        var t = text.Trim();
        var idx = t.IndexOf('+');
        // idx > 0 requires digits before the plus, so "1+250.5" splits into 1 and 250.5, giving
        // 1250.5. If either half fails to parse, the whole text is tried as a plain number, which
        // fails while the plus remains and yields NaN.
        if (idx > 0
            && double.TryParse(t[..idx], out var km)
            && double.TryParse(t[(idx + 1)..], out var m))
            return km * 1000 + m;
        return double.TryParse(t, out var v) ? v : double.NaN;
    }

    public static string FormatChainage(double meters)
    {
        // NaN, which ParseChainage returns for bad input, formats as an empty string.
        if (double.IsNaN(meters)) return "";
        // Floor keeps the metre part in the range 0 to 1000 even for negatives: -200 becomes -1
        // and 800, printed "-1+800", which ParseChainage reads back as -200.
        var km = Math.Floor(meters / 1000.0);
        var m = meters - km * 1000;
        // Metres are zero-padded to three integer digits, so 1005 prints "1+005".
        return $"{km:0}+{m:000.###}";
    }
}
