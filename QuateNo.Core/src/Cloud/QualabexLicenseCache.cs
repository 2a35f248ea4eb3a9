/*
 * Decides whether a module code is licensed, either from a live API query or from a JSON file in
 * the user's application data folder. LicenseCache refreshes its module set from the API when its
 * TTL lapses, then writes that set to the file with enforcement on. FileLicenseCache reads the
 * same file, so it sees whatever the last successful refresh saved. A refresh while signed out
 * deletes the file, and then both checkers allow every module.
 */
using System.Text.Json;
using QuateNo.Core.Configuration;

namespace QuateNo.Core.Cloud;

public sealed class FileLicenseCache : ILicenseChecker
{
    public IReadOnlyCollection<string> LicensedModules => LicenseFileCache.Load().Modules;

    public bool IsModuleLicensed(string moduleCode)
    {
        // COM always passes without the file being read.
        if (string.Equals(moduleCode, "COM", StringComparison.OrdinalIgnoreCase))
            return true;
        var (enforce, modules) = LicenseFileCache.Load();
        // A missing or unreadable file, or one with enforce set to false, means every module
        // passes.
        if (!enforce)
            return true;
        return modules.Contains(moduleCode, StringComparer.OrdinalIgnoreCase);
    }
}

public sealed class LicenseCache : ILicenseChecker
{
    private readonly QualabexApiClient _api;
    private readonly TimeSpan _ttl;
    private HashSet<string> _modules = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// MinValue marks the set as stale, so the first check made while signed in triggers a refresh.
    /// </summary>
    private DateTimeOffset _expiresAt = DateTimeOffset.MinValue;
    public LicenseCache(QualabexApiClient api, TimeSpan? ttl = null)
    {
        _api = api;
        _ttl = ttl ?? TimeSpan.FromMinutes(15);
    }

    public IReadOnlyCollection<string> LicensedModules => _modules;

    public bool IsModuleLicensed(string moduleCode)
    {
        EnsureFresh();
        // When signed out with nothing loaded, every module is allowed. When signed in and the API
        // returned an empty list, every module is denied.
        if (_modules.Count == 0 && !_api.IsAuthenticated)
            return true;
        return _modules.Contains(moduleCode);
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        if (!_api.IsAuthenticated)
        {
            _modules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _expiresAt = DateTimeOffset.MinValue;
            LicenseFileCache.ClearLocalMode();
            return;
        }
        var list = await _api.GetLicensesAsync(ct);
        // Codes that resolve to null or empty are dropped.
        _modules = list.Select(l => l.ResolvedModuleCode).Where(c => !string.IsNullOrEmpty(c))!
            .ToHashSet(StringComparer.OrdinalIgnoreCase)!;
        _expiresAt = DateTimeOffset.UtcNow.Add(_ttl);
        LicenseFileCache.Save(true, _modules);
    }

    public void Invalidate() => _expiresAt = DateTimeOffset.MinValue;

    private void EnsureFresh()
    {
        if (DateTimeOffset.UtcNow < _expiresAt) return;
        if (!_api.IsAuthenticated) return;
        // Blocks the caller until the refresh finishes. A failed request is rethrown from
        // IsModuleLicensed.
        RefreshAsync().GetAwaiter().GetResult();
    }
}

public static class LicenseFileCache
{
    private static string CachePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "quateno", "license_cache.json");

    public static (bool Enforce, HashSet<string> Modules) Load()
    {
        if (!File.Exists(CachePath))
            return (false, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(CachePath));
            var root = doc.RootElement;
            // Enforcement is on only when the enforce property exists and is true. A non-boolean
            // value throws, which ends in the catch and turns enforcement off.
            var enforce = root.TryGetProperty("enforce", out var e) && e.GetBoolean();
            var modules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (root.TryGetProperty("modules", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var m in arr.EnumerateArray())
                {
                    var s = m.GetString();
                    if (!string.IsNullOrEmpty(s)) modules.Add(s);
                }
            }
            return (enforce, modules);
        }
        catch
        {
            return (false, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        }
    }

    public static void Save(bool enforce, IEnumerable<string> moduleCodes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
        var json = JsonSerializer.Serialize(new { enforce, modules = moduleCodes.ToList() });
        File.WriteAllText(CachePath, json);
    }

    public static void ClearLocalMode() { if (File.Exists(CachePath)) File.Delete(CachePath); }
}
