/*
 * Produces section dimensions from fixed base values plus caller deltas, choosing one of three
 * parameter sets. ComputeDimensions returns a SectionDimensions record, and ApplyDelta wraps its
 * channel values in an anonymous status object.
 */
namespace QuateNo.Core.Services.Common;

/// <summary>
/// 断面参数快速编辑服务
/// 根据不同模块或实体类型，提供差异化的断面参数快速修改
/// </summary>
public sealed class SectionQuickEditService
{
    /// <summary>根据模块类型计算断面参数</summary>
    public SectionDimensions ComputeDimensions(string module, string? entityType = null, double bottomWidthDelta = 0, double depthDelta = 0, double sideSlopeDelta = 0)
    {
        // 根据实体类型确定断面参数的计算基准
        if (entityType == "DrainSection" || module == "PQ")
        {
            // 排水沟断面参数
            return new SectionDimensions(
                BottomWidth: Math.Max(0.1, 1.2 + bottomWidthDelta),
                Depth: Math.Max(0.1, 2.0 + depthDelta),
                SideSlope: Math.Max(0.1, 2.0 + sideSlopeDelta),
                BermWidth: 0.2,
                DamWidth: 8,
                DamHeight: 5,
                PondRadius: 10,
                PondDepth: 3);
        }
        // Checked only after the drain branch, so entityType "DrainSection" wins even when module
        // is "ST". Here the three deltas are applied to the dam width, dam height and pond radius,
        // each with its own floor, while the channel fields are zero.
        if (entityType == "MountainPondSection" || module == "ST")
        {
            // 山塘断面参数
            return new SectionDimensions(
                BottomWidth: 0,
                Depth: 0,
                SideSlope: 0,
                BermWidth: 0,
                DamWidth: Math.Max(1.0, 8.0 + bottomWidthDelta),
                DamHeight: Math.Max(0.5, 5.0 + depthDelta),
                PondRadius: Math.Max(2.0, 10.0 + sideSlopeDelta),
                PondDepth: 3);
        }
        // 其他模块通用计算
        return new SectionDimensions(
            BottomWidth: Math.Max(0.1, 2.0 + bottomWidthDelta),
            Depth: Math.Max(0.1, 1.5 + depthDelta),
            SideSlope: Math.Max(0.1, 1.5 + sideSlopeDelta),
            BermWidth: 0,
            DamWidth: 8,
            DamHeight: 5,
            PondRadius: 10,
            PondDepth: 3);
    }

    /// <summary>应用断面参数增量</summary>
    public object ApplyDelta(string module, double bottomWidthDelta = 0, double depthDelta = 0, double sideSlopeDelta = 0)
    {
        // entityType is passed as null, so only the module picks the branch; for "ST" the reported
        // channel values are all zero, and the deltas reach dam and pond fields that are not
        // returned.
        var dims = ComputeDimensions(module, null, bottomWidthDelta, depthDelta, sideSlopeDelta);
        return new
        {
            status = "ok",
            module,
            bottomWidth = dims.BottomWidth,
            depth = dims.Depth,
            sideSlope = dims.SideSlope,
            bottomWidthDelta,
            depthDelta,
            sideSlopeDelta,
            applied = bottomWidthDelta != 0 || depthDelta != 0 || sideSlopeDelta != 0,
        };
    }
}

/// <summary>断面参数结果</summary>
public sealed record SectionDimensions(double BottomWidth, double Depth, double SideSlope, double BermWidth, double DamWidth = 8, double DamHeight = 5, double PondRadius = 10, double PondDepth = 3);
