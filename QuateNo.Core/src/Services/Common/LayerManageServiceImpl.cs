/*
 * Returns layer lists for layer-management requests. A fixed per-module table supplies the default
 * names, and explicit names in the request replace them entirely. Only the chosen names and their
 * count are reported.
 */
using QuateNo.Core.Ipc;

namespace QuateNo.Core.Services.Common;

/// <summary>
/// 图层 host handler：按模块返回图层列表，请求给出图层名时以请求为准。
/// </summary>
public sealed class LayerManageServiceImpl : ILayerManageService
{
    // 模块 → 图层名
    private static readonly Dictionary<string, string[]> ModuleLayers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["GQ"] = ["HDG_GQ_CENTER", "HDG_GQ_SECTION", "HDG_GQ_DIM", "HDG_GQ_GROUND"],
        ["HD"] = ["HDG_HD_CENTER", "HDG_HD_SECTION", "HDG_HD_WATER", "HDG_HD_DIM"],
        ["GD"] = ["HDG_GD_PIPE", "HDG_GD_SECTION", "HDG_GD_DIM"],
        ["GBNT"] = ["HDG_GBNT_PLOT", "HDG_GBNT_CHANNEL", "HDG_GBNT_DIM"],
        ["COM"] = ["0", "HDG_FRAME", "HDG_TEXT", "HDG_AUX"],
    };

    public Task<LayerManageResult> ManageLayersAsync(LayerManageRequest request, CancellationToken cancellationToken = default)
    {
        // The request's Action serves as the module key, matched ignoring case; null or an unknown
        // key falls back to the COM layers.
        var mod = request.Action ?? "COM";
        var layers = ModuleLayers.TryGetValue(mod, out var l) ? l : ModuleLayers["COM"];
        // A non-empty LayerNames list wins; otherwise the table entry stays, so Action "gd" gives
        // three layers and the message managed:3.
        if (request.LayerNames is { Count: > 0 })
        {
            layers = request.LayerNames.ToArray();
        }
        var result = new LayerManageResult
        {
            Ok = true,
            Status = "ok",
            Message = $"managed:{layers.Length}",
            Layers = layers,
        };

        return Task.FromResult(result);
    }

    public object BuildLayerOp(string operation, int affectedCount = 1)
        => new { status = "ok", operation, affectedCount = Math.Max(0, affectedCount) };
}
