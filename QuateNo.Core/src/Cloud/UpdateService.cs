/*
 * Keeps the local plugin install current by comparing the MD5 of the local config.xml with the
 * remote one. When they differ, it either applies listed delta files or downloads a zip, extracts
 * it and copies it over the install directory. Both paths replace the local config.xml, so the
 * next check compares against the new file. DownloadAndApplyAsync chains the steps and prefers
 * deltas over the full package.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using QuateNo.Core.Configuration;

namespace QuateNo.Core.Cloud;

/// <summary>配置增量更新：检查 config MD5 → 下载包 → 覆盖 plugin/config.xml。</summary>
public sealed class UpdateService
{
    private readonly QualabexApiClient _api;
    private readonly AppSettings _settings;

    public UpdateService(QualabexApiClient? api = null, AppSettings? settings = null)
    {
        // Settings are loaded when none are given, and a missing API client is built from those
        // same settings.
        _settings = settings ?? AppSettings.Load();
        _api = api ?? new QualabexApiClient(_settings);
    }

    /// <summary>本地 plugin config.xml 路径（MD5 比较基准）。</summary>
    public string LocalConfigPath => Path.Combine(AppSettings.SettingsDirectory, "config.xml");

    public string DownloadCacheDir => Path.Combine(AppSettings.SettingsDirectory, "updates");

    /// <summary>检查是否有新版本。</summary>
    public async Task<UpdateCheckResult> CheckLatestAsync(string? platform = "cad2020", CancellationToken ct = default)
    {
        var remote = await _api.GetLatestSoftVersionAsync(platform, ct);
        if (remote == null)
            return new UpdateCheckResult { HasUpdate = false, Message = "无法获取远程版本信息" };

        // Null when there is no local config.xml; any non-empty remote MD5 then counts as an
        // update.
        var localMd5 = ComputeLocalConfigMd5();
        // An empty remote MD5 never reports an update; the comparison ignores case because the
        // local hash is lowercase hex.
        var hasUpdate = !string.IsNullOrEmpty(remote.ConfigMd5)
            && !string.Equals(localMd5, remote.ConfigMd5, StringComparison.OrdinalIgnoreCase);

        return new UpdateCheckResult
        {
            HasUpdate = hasUpdate,
            RemoteVersion = remote.Version,
            DownloadUrl = remote.DownloadUrl,
            RemoteConfigMd5 = remote.ConfigMd5,
            LocalConfigMd5 = localMd5,
            DeltaFiles = remote.DeltaFiles,
            Message = hasUpdate
                ? $"发现新版本 {remote.Version}"
                : "已是最新版本",
        };
    }

    /// <summary>下载更新包到缓存目录。</summary>
    public async Task<string?> DownloadPackageAsync(string url, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        Directory.CreateDirectory(DownloadCacheDir);

        // The file name comes from the URL path, not the query, with "update.zip" as fallback; a
        // later download with the same name overwrites the earlier file.
        var fileName = Path.GetFileName(new Uri(url).LocalPath);
        if (string.IsNullOrEmpty(fileName)) fileName = "update.zip";
        var dest = Path.Combine(DownloadCacheDir, fileName);

        // File.Create truncates any existing file, and download errors propagate to the caller
        // instead of returning null.
        await using var file = File.Create(dest);
        await _api.CopyDownloadToAsync(url, file, ct);
        return dest;
    }

    /// <summary>应用更新包：解压覆盖 plugin 目录。</summary>
    public Task<UpdateApplyResult> ApplyUpdateAsync(string packagePath, string? installDir = null,
        CancellationToken ct = default)
    {
        if (!File.Exists(packagePath))
            return Task.FromResult(new UpdateApplyResult { Success = false, Message = "更新包不存在" });

        // The install directory is chosen in order: the argument, then the QUATENO_PLUGIN_HOME
        // variable, then quateno\plugin under AppData.
        installDir ??= Environment.GetEnvironmentVariable("QUATENO_PLUGIN_HOME")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "quateno", "plugin");

        try
        {
            // Each call extracts into its own folder named with 8 hex characters of a new GUID, so
            // repeated installs do not mix files.
            var extractDir = Path.Combine(DownloadCacheDir, "extract_" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(extractDir);
            ZipFile.ExtractToDirectory(packagePath, extractDir, overwriteFiles: true);

            // 复制到 installDir
            foreach (var dir in Directory.GetFiles(extractDir, "*", SearchOption.AllDirectories))
            {
                // Relative paths keep the package's folder structure under the install directory.
                var rel = Path.GetRelativePath(extractDir, dir);
                var dest = Path.Combine(installDir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                File.Copy(dir, dest, overwrite: true);
            }

            // 覆盖本地 config.xml
            var newConfig = Path.Combine(extractDir, "config.xml");
            // Only a config.xml at the package root refreshes the MD5 baseline used by
            // CheckLatestAsync.
            if (File.Exists(newConfig))
                File.Copy(newConfig, LocalConfigPath, overwrite: true);

            return Task.FromResult(new UpdateApplyResult
            {
                Success = true,
                Message = $"已安装到 {installDir}",
                InstalledFiles = Directory.GetFiles(extractDir, "*", SearchOption.AllDirectories).Length,
            });
        }
        catch (Exception ex)
        {
            // Any failure in extracting or copying becomes a failed result instead of an
            // exception; files already copied stay in place.
            return Task.FromResult(new UpdateApplyResult { Success = false, Message = ex.Message });
        }
    }

    /// <summary>应用文件级增量：按 DeltaFiles 逐文件复制本地源文件或下载，覆盖到 plugin 目录。</summary>
    public async Task<UpdateApplyResult> ApplyDeltaAsync(
        IEnumerable<UpdateDeltaFile> deltaFiles,
        string? installDir = null,
        CancellationToken ct = default)
    {
        installDir ??= Environment.GetEnvironmentVariable("QUATENO_PLUGIN_HOME")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "quateno", "plugin");
        Directory.CreateDirectory(installDir);

        var applied = 0;
        try
        {
            foreach (var file in deltaFiles)
            {
                // Entries without a path are skipped and do not count as applied.
                if (string.IsNullOrWhiteSpace(file.RelativePath)) continue;
                var destPath = Path.Combine(installDir, file.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);

                // An existing local source file is used before the download URL; an entry with
                // neither is passed over silently.
                if (!string.IsNullOrWhiteSpace(file.LocalSourcePath) && File.Exists(file.LocalSourcePath))
                {
                    File.Copy(file.LocalSourcePath, destPath, overwrite: true);
                    applied++;
                }
                else if (!string.IsNullOrWhiteSpace(file.DownloadUrl))
                {
                    await using var outFile = File.Create(destPath);
                    await _api.CopyDownloadToAsync(file.DownloadUrl, outFile, ct);
                    applied++;
                }

                // 与整包安装相同：新的 config.xml 覆盖本地 MD5 比较基准
                if (file.RelativePath == "config.xml" && File.Exists(destPath))
                    File.Copy(destPath, LocalConfigPath, overwrite: true);
            }

            return new UpdateApplyResult
            {
                Success = applied > 0,
                Message = applied > 0 ? $"增量更新 {applied} 个文件到 {installDir}" : "无增量文件可应用",
                InstalledFiles = applied,
            };
        }
        catch (Exception ex)
        {
            return new UpdateApplyResult { Success = false, Message = ex.Message };
        }
    }

    /// <summary>一键：检查 → 下载 → 安装。</summary>
    public async Task<UpdateApplyResult> DownloadAndApplyAsync(UpdateCheckResult check, CancellationToken ct = default)
    {
        // 优先增量更新：有更新且有 delta files 时直接应用
        if (check.HasUpdate && check.DeltaFiles is { Count: > 0 })
        {
            // Delta files take precedence even when a full package URL is also available.
            return await ApplyDeltaAsync(check.DeltaFiles, ct: ct);
        }

        // Reached only without usable deltas; a check with no update or no URL does nothing.
        if (!check.HasUpdate || string.IsNullOrEmpty(check.DownloadUrl))
            return new UpdateApplyResult { Success = false, Message = "无可用更新" };

        var pkg = await DownloadPackageAsync(check.DownloadUrl, ct);
        if (pkg == null)
            return new UpdateApplyResult { Success = false, Message = "下载失败" };

        return await ApplyUpdateAsync(pkg, ct: ct);
    }

    private string? ComputeLocalConfigMd5()
    {
        if (!File.Exists(LocalConfigPath)) return null;
        var bytes = File.ReadAllBytes(LocalConfigPath);
        // Lowercase hex, such as 32 characters for the 16-byte MD5, compared case-insensitively
        // with the remote value.
        return Convert.ToHexString(MD5.HashData(bytes)).ToLowerInvariant();
    }
}

/// <summary>
/// Result of CheckLatestAsync; DownloadAndApplyAsync uses HasUpdate, DeltaFiles and DownloadUrl to
/// pick the install path.
/// </summary>
public sealed class UpdateCheckResult
{
    public bool HasUpdate { get; set; }
    public string? RemoteVersion { get; set; }
    public string? DownloadUrl { get; set; }
    public string? RemoteConfigMd5 { get; set; }
    public string? LocalConfigMd5 { get; set; }
    public List<UpdateDeltaFile>? DeltaFiles { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>
/// One file in a delta update; RelativePath uses forward slashes, converted to the platform
/// separator when installing.
/// </summary>
public sealed class UpdateDeltaFile
{
    public string RelativePath { get; set; } = "";
    public string? Md5 { get; set; }
    public string? DownloadUrl { get; set; }
    public string? LocalSourcePath { get; set; }
}

/// <summary>
/// Outcome of an install; failures carry the exception message or a fixed reason in Message.
/// </summary>
public sealed class UpdateApplyResult
{
    public bool Success { get; set; }
    public int InstalledFiles { get; set; }
    public string Message { get; set; } = "";
}
