/*
 * Keeps an in-memory table of section baselines keyed by syncId with ordinal comparison. A lock on
 * the dictionary itself guards it, so attaching and reading may run on different threads.
 */
namespace QuateNo.Core.Cad;

/// <summary>
/// 断面基线本地登记表，按 syncId 保存；同一 syncId 再次登记时覆盖。
/// </summary>
public sealed class CadSectionBridge
{
    private readonly Dictionary<string, Baseline> _baselines = new(StringComparer.Ordinal);

    public sealed record Baseline(string SyncId, string Name, string Side, bool ReverseTrack);

    public IReadOnlyCollection<Baseline> Baselines
    {
        // Returns a snapshot list, so callers can enumerate it while other threads attach
        // baselines.
        get { lock (_baselines) return _baselines.Values.ToList(); }
    }

    /// <summary>登记一条基线，返回其摘要。</summary>
    public object AttachBaseline(string syncId, string name, string side, bool reverseTrack)
    {
        int count;
        lock (_baselines)
        {
            _baselines[syncId] = new Baseline(syncId, name, side, reverseTrack);
            count = _baselines.Count;
        }
        return new { status = "attached", syncId, name, side, reverseTrack, baselineCount = count };
    }
}
