namespace QuateNo.Core.Cloud;

/// <summary>模块授权查询（客户端 LicenseCache 与 CAD 侧 FileLicenseCache 共用）。</summary>
public interface ILicenseChecker
{
    IReadOnlyCollection<string> LicensedModules { get; }

    bool IsModuleLicensed(string moduleCode);
}
