/*
 * Holds an order number and a payment URL read from camelCase JSON.
 */
using System.Text.Json.Serialization;

namespace QuateNo.Core.Cloud;

public sealed class QualabexOrderResult
{
    [JsonPropertyName("orderNo")]
    public string? OrderNo { get; set; }

    [JsonPropertyName("payUrl")]
    public string? PayUrl { get; set; }
}
