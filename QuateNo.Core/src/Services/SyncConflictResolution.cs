/*
 * The values carry no explicit numbers, so Skip, KeepRemote and Merge are 0, 1 and 2.
 */
namespace QuateNo.Core.Services;

/// <summary>云端拉取冲突的处理方式。</summary>
public enum SyncConflictResolution
{
    Skip,
    KeepRemote,
    Merge
}
