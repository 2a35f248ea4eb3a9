/*
 * Wraps one HttpClient rooted at the configured API address. LoginAsync must run first: it stores
 * the token and sets the default Bearer header, which every later call then carries. The GET and
 * POST helpers share one pattern, where a non-success status yields default. The list methods turn
 * that default into an empty list, so a caller cannot tell a failed call from an empty result.
 * Network errors and bad JSON are not caught and reach the caller.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using QuateNo.Core.Configuration;

namespace QuateNo.Core.Cloud;

/// <summary>
/// 云端 REST 客户端：登录、授权、同步、模板/项目/动态绘制列表与版本更新。
/// 登录后的请求带 Bearer 令牌；失败时同步方法返回 null，列表方法返回空列表。
/// </summary>
public sealed class QualabexApiClient : IDisposable
{
    /// <summary>
    /// Shared by every read, so replies bind regardless of property-name casing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly HttpClient _http;

    public QualabexApiClient(AppSettings? settings = null)
    {
        settings ??= AppSettings.Load();
        // Trimming and then adding one slash makes relative paths like api/licenses resolve under
        // the base path; without the trailing slash, Uri resolution would drop the last path
        // segment.
        _http = new HttpClient { BaseAddress = new Uri(settings.ApiBaseUrl.TrimEnd('/') + "/") };
    }

    public string? AccessToken { get; private set; }

    public bool IsAuthenticated => !string.IsNullOrEmpty(AccessToken);

    public async Task<bool> LoginAsync(string username, string password, CancellationToken ct = default)
    {
        using var resp = await _http.PostAsJsonAsync("api/auth/login", new { username, password }, ct);
        if (!resp.IsSuccessStatusCode) return false;
        var login = await resp.Content.ReadFromJsonAsync<QualabexLoginResult>(Json, ct);
        // This is reached only on a success status; a non-success reply returns false and keeps
        // any earlier token and header. A reply with neither token field leaves AccessToken null,
        // which also clears the header.
        AccessToken = login?.ResolvedToken;
        _http.DefaultRequestHeaders.Authorization =
            IsAuthenticated ? new AuthenticationHeaderValue("Bearer", AccessToken) : null;
        return IsAuthenticated;
    }

    public async Task<IReadOnlyList<QualabexLicenseDto>> GetLicensesAsync(CancellationToken ct = default)
        => await GetAsync<List<QualabexLicenseDto>>("api/licenses", ct) ?? new List<QualabexLicenseDto>();

    public async Task<QualabexSyncPullResponse?> PullSyncAsync(object request, CancellationToken ct = default)
        => await PostAsync<QualabexSyncPullResponse>("api/sync/pull", request, ct);

    public async Task<JsonElement?> PushSyncAsync(object request, CancellationToken ct = default)
        => await PostAsync<JsonElement?>("api/sync/push", request, ct);

    public async Task<IReadOnlyList<QualabexTemplateDto>> GetTemplatesAsync(DateTimeOffset? since = null, CancellationToken ct = default)
        => await GetAsync<List<QualabexTemplateDto>>("api/templates" + SinceQuery(since), ct) ?? new List<QualabexTemplateDto>();

    public async Task<IReadOnlyList<QualabexProjectDto>> GetProjectsAsync(DateTimeOffset? since = null, CancellationToken ct = default)
        => await GetAsync<List<QualabexProjectDto>>("api/projects" + SinceQuery(since), ct) ?? new List<QualabexProjectDto>();

    public async Task<IReadOnlyList<QualabexDynamicDrawDto>> GetDynamicDrawsAsync(DateTimeOffset? since = null, CancellationToken ct = default)
        => await GetAsync<List<QualabexDynamicDrawDto>>("api/dynamic-draws" + SinceQuery(since), ct) ?? new List<QualabexDynamicDrawDto>();

    /// <summary>
    /// A null platform sends an empty platform parameter rather than omitting it.
    /// </summary>
    public Task<QualabexSoftVersionDto?> GetLatestSoftVersionAsync(string? platform, CancellationToken ct = default)
        => GetAsync<QualabexSoftVersionDto>("api/soft-versions/latest?platform=" + Uri.EscapeDataString(platform ?? ""), ct);

    /// <summary>下载地址可为绝对地址或相对云端根地址；非成功状态抛 HttpRequestException。</summary>
    public async Task CopyDownloadToAsync(string url, Stream destination, CancellationToken ct = default)
    {
        // ResponseHeadersRead streams the body into destination instead of first buffering the
        // whole download in memory.
        using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        await resp.Content.CopyToAsync(destination, ct);
    }

    private static string SinceQuery(DateTimeOffset? since)
        => since is null ? "" : "?since=" + Uri.EscapeDataString(since.Value.UtcDateTime.ToString("o"));

    private async Task<T?> GetAsync<T>(string path, CancellationToken ct)
    {
        using var resp = await _http.GetAsync(path, ct);
        // A body that is not valid JSON for T throws instead of returning default.
        return resp.IsSuccessStatusCode ? await resp.Content.ReadFromJsonAsync<T>(Json, ct) : default;
    }

    private async Task<T?> PostAsync<T>(string path, object body, CancellationToken ct)
    {
        using var resp = await _http.PostAsJsonAsync(path, body, ct);
        return resp.IsSuccessStatusCode ? await resp.Content.ReadFromJsonAsync<T>(Json, ct) : default;
    }

    public void Dispose() => _http.Dispose();
}
