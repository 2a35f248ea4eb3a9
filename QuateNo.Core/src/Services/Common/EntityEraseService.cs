/*
 * Builds an erase status object, reporting negative affected counts as zero.
 */
namespace QuateNo.Core.Services.Common;

/// <summary>实体删除入口。</summary>
public sealed class EntityEraseService
{
    public object BuildEraseResult(string module, int affectedCount = 1)
        => new { status = "ok", module, affectedCount = Math.Max(0, affectedCount) };
}
