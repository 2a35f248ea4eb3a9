using System;
using System.Collections.Generic;
using System.Linq;

namespace QuateNo.Core.Services.Geo;

/// <summary>
/// 预置的荷载等级目录（公路/铁路）。Dialog 端把这张表送去渲染下拉，
/// 用户选一项后，后端从这里解析"等级 → 汽车荷载 qk"。纯函数、不依赖 IO。
/// </summary>
public static class TrafficLoadCatalog
{
    /// <summary>预置映射表：公路 / 铁路的荷载等级及其等效均布荷载。</summary>
    public static IReadOnlyList<LoadClass> All { get; } = new[]
    {
        // 公路
        new LoadClass("汽车-10级", "highway", 10.0),
        new LoadClass("汽车-15级", "highway", 12.5),
        new LoadClass("汽车-20级", "highway", 15.0),
        new LoadClass("汽车-超20级", "highway", 20.0),
        new LoadClass("履带-50", "highway", 25.0),
        new LoadClass("挂车-80", "highway", 30.0),
        new LoadClass("挂车-100", "highway", 35.0),
        new LoadClass("挂车-120", "highway", 40.0),
        new LoadClass("城-A级", "highway", 10.0),
        new LoadClass("城-B级", "highway", 15.0),

        // 铁路
        new LoadClass("铁路Ⅰ级(特重型)", "railway", 50.0),
        new LoadClass("铁路Ⅰ级(重型)", "railway", 48.0),
        new LoadClass("铁路Ⅰ、Ⅱ级(次重型)", "railway", 46.0),
        new LoadClass("铁路Ⅱ级(中型)", "railway", 44.0),
        new LoadClass("铁路Ⅲ级(轻型)", "railway", 40.0),
    };

    /// <summary>按 name 解析。返回空表示未命中（调用方应给出 "unknown load class" 错误）。</summary>
    public static LoadClass? Find(string? name)
    {
        // Null, empty or blank names never match, so ResolveSurcharge falls back.
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Trimming lets padded names still match exactly.
        var key = name.Trim();
        // Exact case-insensitive match wins first; only then the first entry in table order whose
        // name contains the key, or is contained in it. So a partial key like "铁路Ⅰ级" resolves to
        // "铁路Ⅰ级(特重型)", and reordering All changes fuzzy results.
        return All.FirstOrDefault(c => c.Name.Equals(key, StringComparison.OrdinalIgnoreCase))
            ?? All.FirstOrDefault(c => key.Contains(c.Name, StringComparison.OrdinalIgnoreCase)
                                       || c.Name.Contains(key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 把用户在 IPC 里写的 surcharge_kpa 解析成实际等效均布 qk：
    /// 命中目录则取 catalog 值（Dialog 已经把等级名送过来）；
    /// 未命中回退 <paramref name="fallback"/>（兼容旧脚本直接传 surcharge_kpa）。
    /// </summary>
    public static double ResolveSurcharge(string? loadCode, double fallback)
    {
        // A catalog hit always overrides fallback; with no hit, a negative fallback becomes 0.
        var hit = Find(loadCode);
        return hit?.SurchargeKPa ?? Math.Max(0, fallback);
    }

    /// <summary>
    /// 给 dialog 用：返回 UI 下拉需要的清单。Dialog 直接渲染 Name，用户挑出后再回送 Name。
    /// </summary>
    public static object ToIpc(LoadClass? selected = null) => new
    {
        method = "traffic-load-catalog",
        count = All.Count,
        selected = selected?.Name,
        surchargeKPa = selected?.SurchargeKPa ?? 0,
        classes = All.Select(c => new { c.Name, c.Kind, c.SurchargeKPa }).ToArray()
    };

    /// <summary>一行映射：等级名 / 荷载类型（highway / railway）/ 等效均布 kN/m²。</summary>
    public sealed record LoadClass(string Name, string Kind, double SurchargeKPa);
}
