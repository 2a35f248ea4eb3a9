/*
 * Answers drawing-frame requests synchronously. Frame info comes from a fixed table of A-series
 * sheet sizes, and the other builders return status objects that echo their inputs without
 * touching a drawing.
 */
using QuateNo.Core.Ipc;

namespace QuateNo.Core.Services.Common;

/// <summary>
/// DWG图框 host handler：按图幅返回图框尺寸，并生成改图名、文字排序、图块复制的结果。
/// </summary>
public sealed class DwgFrameServiceImpl : IDwgFrameService
{
    /// <summary>
    /// ISO A0–A4 portrait width×height in millimetres; lookups ignore case, so "a1" matches.
    /// </summary>
    private static readonly Dictionary<string, (double W, double H)> Sizes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["A0"] = (841, 1189),
        ["A1"] = (594, 841),
        ["A2"] = (420, 594),
        ["A3"] = (297, 420),
        ["A4"] = (210, 297),
    };

    public Task<DwgFrameInfoResult> GetFrameInfoAsync(DwgFrameInfoRequest request, CancellationToken cancellationToken = default)
    {
        // A blank type falls back to A3, and an unknown type also gets A3 sizes but keeps its own
        // name in FrameType.
        var key = string.IsNullOrWhiteSpace(request.FrameType) ? "A3" : request.FrameType.Trim();
        var (w, h) = Sizes.TryGetValue(key, out var size) ? size : Sizes["A3"];
        var result = new DwgFrameInfoResult
        {
            Ok = true,
            Status = "ok",
            Message = request.DrawingName,
            FrameType = key,
            FrameWidth = w,
            FrameHeight = h,
        };
        return Task.FromResult(result);
    }

    /// <summary>
    /// Unlike BuildSort and BuildBlockCopy, this turns a blank frame type into A3.
    /// </summary>
    public object BuildQuickEdit(string? frameType, string? drawingName)
        => new { status = "ok", frameType = string.IsNullOrWhiteSpace(frameType) ? "A3" : frameType, drawingName, sorted = false };

    public object BuildSort(string? frameType)
        => new { status = "ok", frameType, sorted = true, sortOrder = "asc" };

    /// <summary>
    /// Copy counts below 1, including zero and negatives, are reported as 1.
    /// </summary>
    public object BuildBlockCopy(string? frameType, int copyCount = 1)
        => new { status = "ok", frameType, copyCount = Math.Max(1, copyCount), copied = true };
}
