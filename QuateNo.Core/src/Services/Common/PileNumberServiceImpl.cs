/*
 * Produces kilometre-plus-metre pile labels at a fixed interval from a start chainage. Defaults
 * are start 0, interval 20 and prefix K.
 */
using QuateNo.Core.Ipc;

namespace QuateNo.Core.Services.Common;

/// <summary>
/// pile-number host handler：按桩距（默认 20m）从起始里程生成桩号标注文字。
/// </summary>
public sealed class PileNumberServiceImpl : IPileNumberService
{
    public Task<PileNumberResult> ComputePileNumbersAsync(PileNumberRequest request, CancellationToken cancellationToken = default)
    {
        var start = request.StartChainage ?? 0;
        var interval = request.Interval is > 0 ? request.Interval.Value : 20;
        var prefix = string.IsNullOrWhiteSpace(request.Prefix) ? "K" : request.Prefix!;
        var labels = new List<string>();
        // Six labels cover the start through five intervals, so start 0 and interval 20 give
        // K0+000 to K0+100.
        for (var ch = start; ch <= start + interval * 5; ch += interval)
        {
            labels.Add(FormatChainage(prefix, ch));
        }

        var result = new PileNumberResult
        {
            Ok = true,
            Status = "ok",
            Message = $"start:{start}",
            Labels = labels,
        };

        return Task.FromResult(result);
    }

    public static string FormatChainage(string prefix, double chainage)
    {
        // 公里桩格式：K5+200
        var km = (int)(chainage / 1000.0);
        // 5200 splits into km 5 and 200 m, giving K5+200; the metre part is padded to three
        // digits.
        var m = chainage - km * 1000.0;
        return $"{prefix}{km}+{m:000}";
    }
}
