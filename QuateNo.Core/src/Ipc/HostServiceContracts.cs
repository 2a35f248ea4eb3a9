/*
 * Declares request and result shapes, plus async service interfaces, for the CAD-side host
 * handlers. Every result shares the Ok, Status and Message fields of one base class.
 */
namespace QuateNo.Core.Ipc;

/// <summary>CAD 侧 host handler 的公共结果字段。</summary>
public abstract class HostServiceResult
{
    /// <summary>
    /// These are plain settable properties, and nothing here ties Ok to Status or Message, so each
    /// handler sets them together.
    /// </summary>
    public bool Ok { get; set; }
    public string? Status { get; set; }
    public string? Message { get; set; }
}

public sealed class DwgFrameInfoRequest
{
    public string? FrameType { get; set; }
    public string? DrawingName { get; set; }
}

public sealed class DwgFrameInfoResult : HostServiceResult
{
    public string? FrameType { get; set; }
    public double FrameWidth { get; set; }
    public double FrameHeight { get; set; }
}

/// <summary>DWG 图框：按图幅返回图框尺寸。</summary>
public interface IDwgFrameService
{
    Task<DwgFrameInfoResult> GetFrameInfoAsync(DwgFrameInfoRequest request, CancellationToken cancellationToken = default);
}

public sealed class LayerManageRequest
{
    /// <summary>模块代码（GQ/HD/GD/GBNT/COM）。</summary>
    public string? Action { get; set; }
    public IReadOnlyList<string>? LayerNames { get; set; }
}

public sealed class LayerManageResult : HostServiceResult
{
    public string[]? Layers { get; set; }
    /// <summary>
    /// Computed from Layers, so it is 0 when Layers is null and is never stored separately.
    /// </summary>
    public int LayerCount => Layers?.Length ?? 0;
}

/// <summary>图层管理：按模块返回图层列表。</summary>
public interface ILayerManageService
{
    Task<LayerManageResult> ManageLayersAsync(LayerManageRequest request, CancellationToken cancellationToken = default);
}

public sealed class PileNumberRequest
{
    /// <summary>
    /// All three inputs are nullable, so an implementation has to handle a missing start, interval
    /// or prefix.
    /// </summary>
    public double? StartChainage { get; set; }
    public double? Interval { get; set; }
    public string? Prefix { get; set; }
}

public sealed class PileNumberResult : HostServiceResult
{
    public IReadOnlyList<string>? Labels { get; set; }
}

/// <summary>桩号：从起始里程按桩距生成桩号标注文字。</summary>
public interface IPileNumberService
{
    Task<PileNumberResult> ComputePileNumbersAsync(PileNumberRequest request, CancellationToken cancellationToken = default);
}
