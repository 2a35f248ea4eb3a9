/*
 * Builds what is sent to CAD and reads results back. BuildCadSendPayload chooses between a local
 * calculation and the raw parameters, then hands the result on for drawing operations. The other
 * helpers inspect that result, whatever its shape, through one Members walker. That walker accepts
 * JSON documents, JSON elements, dictionaries or ordinary objects.
 */
using System.Collections;
using System.Text.Json;
using QuateNo.Core.Ipc;
using QuateNo.Core.Services.Calc;

namespace QuateNo.Core.Services;

/// <summary>
/// 上位 → CAD 下发载荷：GEO/YST 先在本地核算，再按命令补 drawOps；并提供回执摘要。
/// </summary>
public static class CadSend
{
    /// <summary>
    /// GEO/YST 目录内的命令返回核算成果，其余命令以参数本身为成果；可出图命令补上 drawOps。
    /// </summary>
    public static object BuildCadSendPayload(string command, JsonElement paramsEl)
    {
        // Both checks must pass: a GEO/YST command with no catalog entry is not dispatched, and
        // its parameters pass through unchanged.
        object computed = CalcCatalog.IsGeoYstCommand(command) && CalcCatalog.FindByCommand(command) != null
            ? CalcCatalog.Dispatch(command, paramsEl)
            : paramsEl;
        return IpcBusinessDispatcher.AttachDrawOpsIfNeeded(command, computed, paramsEl);
    }

    /// <summary>原参数保持原值，核算成果只补原参数没有的键。</summary>
    public static Dictionary<string, object?> MergeParamsWithComputed(JsonElement paramsEl, object computed)
    {
        var merged = new Dictionary<string, object?>(StringComparer.Ordinal);
        // Parameters that are not a JSON object add nothing, so the computed members fill the
        // dictionary alone.
        if (paramsEl.ValueKind == JsonValueKind.Object)
            foreach (var prop in paramsEl.EnumerateObject())
                merged[prop.Name] = prop.Value;
        // TryAdd keeps the first value. Example: parameters a=1 with computed a=2, b=3 give a=1 as
        // a JsonElement and b=3.
        foreach (var (key, value) in Members(computed))
            merged.TryAdd(key, value);
        return merged;
    }

    /// <summary>取出 drawOps；没有或为空时返回 null。</summary>
    public static object? TryExtractDrawOps(object? source)
    {
        // With no drawOps member, the default pair's Value is null, which falls to the null arm
        // below.
        var ops = Members(source).FirstOrDefault(kv => kv.Key == "drawOps").Value;
        // An empty array or empty collection counts as no drawOps; any other value, such as a JSON
        // object, also yields null.
        return ops switch
        {
            JsonElement je when je.ValueKind == JsonValueKind.Array && je.GetArrayLength() > 0 => je,
            ICollection c when c.Count > 0 => c,
            _ => null
        };
    }

    public static bool HasNonEmptyDrawOps(object? source) => TryExtractDrawOps(source) != null;

    public static string ExtractReportText(object? source)
    {
        if (source is JsonElement je)
            return je.ValueKind == JsonValueKind.Object && je.TryGetProperty("reportText", out var rt)
                && rt.ValueKind == JsonValueKind.String ? rt.GetString() ?? "" : "";
        // Non-JSON results go to the catalog's own extractor, and null gives an empty string.
        return source == null ? "" : CalcCatalog.ExtractReportText(source);
    }

    /// <summary>下发结果摘要：drawOps 数量与 CAD 回执。</summary>
    public static string DescribeSend(object computed, JsonDocument? reply)
    {
        var count = TryExtractDrawOps(computed) switch
        {
            JsonElement je => je.GetArrayLength(),
            ICollection c => c.Count,
            _ => 0
        };
        if (reply == null)
            return $"drawOps {count} 条，CAD 无回执";
        var root = reply.RootElement;
        // Only a literal true counts as success; a missing ok, or ok false, falls through to the
        // error text.
        if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return $"已发送到 CAD（drawOps {count} 条）";
        var message = root.TryGetProperty("error", out var err) && err.TryGetProperty("message", out var m)
            ? m.GetString()
            : root.GetRawText();
        return $"CAD 返回错误：{message}";
    }

    /// <summary>JSON 对象、字典或普通对象的成员。</summary>
    private static IEnumerable<KeyValuePair<string, object?>> Members(object? source)
    {
        // Plain objects are read through their public instance properties, skipping indexers, so
        // anonymous result objects expose their members by name.
        switch (source)
        {
            case null:
                yield break;
            case JsonDocument doc:
                foreach (var kv in Members(doc.RootElement)) yield return kv;
                yield break;
            case JsonElement je:
                if (je.ValueKind == JsonValueKind.Object)
                    foreach (var prop in je.EnumerateObject())
                        yield return new(prop.Name, prop.Value);
                yield break;
            case IDictionary d:
                foreach (DictionaryEntry kv in d)
                    yield return new(kv.Key.ToString()!, kv.Value);
                yield break;
            default:
                foreach (var prop in source.GetType().GetProperties())
                    if (prop.GetIndexParameters().Length == 0)
                        yield return new(prop.Name, prop.GetValue(source));
                yield break;
        }
    }
}
