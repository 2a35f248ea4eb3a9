/*
 * Echoes module settings back as an "ok" status object, filling a null project name with "default"
 * and always flagging the result as updated.
 */
namespace QuateNo.Core.Services.Common;

/// <summary>基础信息IPC服务。</summary>
public sealed class BaseInfoService
{
    public object BuildBaseInfo(string module, string projectName = null, double defaultGrade = 0.001, double stationInterval = 20.0, int controlCount = 0)
    {
        return new
        {
            status = "ok",
            module,
            projectName = projectName ?? "default",
            updated = true,
            defaultGrade,
            stationInterval,
            controlCount
        };
    }
}
