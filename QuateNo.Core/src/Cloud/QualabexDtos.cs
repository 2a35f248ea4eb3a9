/*
 * Defines the shapes that the cloud client deserializes replies into. Where the server may spell a
 * field in camelCase or snake_case, a class maps each spelling to its own property. A Resolved
 * property then picks the camelCase value first and falls back to the snake_case one.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuateNo.Core.Cloud;

public sealed class QualabexLoginResult
{
    [JsonPropertyName("token")]
    public string? Token { get; set; }

    [JsonPropertyName("access_token")]
    public string? AccessTokenSnake { get; set; }

    /// <summary>
    /// Example: a reply carrying only access_token yields that value; when both fields are present,
    /// token wins.
    /// </summary>
    public string? ResolvedToken => Token ?? AccessTokenSnake;
}

public sealed class QualabexLicenseDto
{
    [JsonPropertyName("moduleCode")]
    public string? ModuleCode { get; set; }

    [JsonPropertyName("module_code")]
    public string? ModuleCodeSnake { get; set; }

    /// <summary>
    /// Null when the licence carries neither spelling of the module code.
    /// </summary>
    public string? ResolvedModuleCode => ModuleCode ?? ModuleCodeSnake;
}

public sealed class QualabexSyncPullResponse
{
    /// <summary>
    /// Records stay as raw JsonElements, so SyncRecordMapper can read each one with its own key
    /// fallbacks.
    /// </summary>
    [JsonPropertyName("records")]
    public List<JsonElement>? Records { get; set; }
}

public sealed class QualabexTemplateDto
{
    [JsonPropertyName("id")]
    public int? Id { get; set; }

    [JsonPropertyName("module")]
    public string Module { get; set; } = "";

    [JsonPropertyName("templateName")]
    public string? TemplateName { get; set; }

    [JsonPropertyName("template_name")]
    public string? TemplateNameSnake { get; set; }

    [JsonPropertyName("parameterType")]
    public string ParameterType { get; set; } = "";

    [JsonPropertyName("parameterJson")]
    public string ParameterJson { get; set; } = "{}";

    /// <summary>
    /// Defaults apply when the reply omits a field: version 1, empty strings, and an empty JSON
    /// object for the parameters.
    /// </summary>
    [JsonPropertyName("version")]
    public int Version { get; set; } = 1;

    /// <summary>
    /// Unlike the other Resolved properties, this one never returns null; when both spellings are
    /// absent it gives an empty string.
    /// </summary>
    public string ResolvedTemplateName => TemplateName ?? TemplateNameSnake ?? "";
}

public sealed class QualabexProjectDto
{
    [JsonPropertyName("id")]
    public int? Id { get; set; }

    [JsonPropertyName("projectName")]
    public string ProjectName { get; set; } = "";

    [JsonPropertyName("versionTag")]
    public string? VersionTag { get; set; }

    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("version")]
    public int Version { get; set; } = 1;
}

public sealed class QualabexDynamicDrawDto
{
    [JsonPropertyName("id")]
    public int? Id { get; set; }

    [JsonPropertyName("ddpType")]
    public string DdpType { get; set; } = "";

    [JsonPropertyName("ddpName")]
    public string DdpName { get; set; } = "";

    [JsonPropertyName("ddpParamJson")]
    public string DdpParamJson { get; set; } = "{}";

    [JsonPropertyName("version")]
    public int Version { get; set; } = 1;
}

public sealed class QualabexSoftVersionDto
{
    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("downloadUrl")]
    public string? DownloadUrl { get; set; }

    [JsonPropertyName("configMd5")]
    public string? ConfigMd5 { get; set; }

    [JsonPropertyName("deltaFiles")]
    public List<UpdateDeltaFile>? DeltaFiles { get; set; }
}
