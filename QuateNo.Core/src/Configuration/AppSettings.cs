/*
 * Loads the cloud and notification addresses from a JSON file under the user's roaming application
 * data folder, falling back to local defaults.
 */
using System.Text.Json;

namespace QuateNo.Core.Configuration;

/// <summary>
/// 客户端设置：云端地址与实时通知地址，读自 SettingsDirectory/settings.json；缺省指向本机。
/// </summary>
public sealed class AppSettings
{
    public static string SettingsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "quateno");

    public static string SettingsPath => Path.Combine(SettingsDirectory, "settings.json");

    /// <summary>云端 REST 根地址。</summary>
    public string ApiBaseUrl { get; set; } = "http://127.0.0.1:5080/";

    /// <summary>云端实时通知 WebSocket 地址。</summary>
    public string WsUrl { get; set; } = "ws://127.0.0.1:5080/ws";

    /// <summary>文件不存在或无法解析时返回缺省设置。</summary>
    public static AppSettings Load()
    {
        // Only JsonException is caught, so an unreadable file still throws. A file holding JSON
        // null gives the defaults, and keys absent from the file keep their initial values.
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new AppSettings();
        }
        catch (JsonException) { }
        return new AppSettings();
    }
}
