/*
 * Holds a file access session read from JSON. It accepts both snake_case and camelCase spellings
 * of the URL and expiry fields.
 */
using System.Text.Json.Serialization;

namespace QuateNo.Core.Cloud;

public sealed class FileAccessSessionDto
{
    [JsonPropertyName("access_url")]
    public string? AccessUrlSnake { get; set; }

    [JsonPropertyName("accessUrl")]
    public string? AccessUrl { get; set; }

    [JsonPropertyName("expires_at")]
    public string? ExpiresAtSnake { get; set; }

    [JsonPropertyName("expiresAt")]
    public string? ExpiresAt { get; set; }

    [JsonPropertyName("filename")]
    public string? Filename { get; set; }

    [JsonPropertyName("mime")]
    public string? Mime { get; set; }

    /// <summary>
    /// Uses the camelCase URL first and falls back to the snake_case one. It is null only when
    /// neither was present.
    /// </summary>
    public string? ResolvedAccessUrl => AccessUrl ?? AccessUrlSnake;
}
