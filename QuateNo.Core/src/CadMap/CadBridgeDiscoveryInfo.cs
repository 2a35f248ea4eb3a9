/*
 * Holds the contents of the bridge discovery file. CadBridgeClient requires Token and a positive
 * Port when loading it and HttpBaseUrl when connecting. When SseUrl is empty it is filled from
 * WsUrl.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuateNo.Core.CadMap;

/// <summary>CAD 本机桥接发现文件（MibeVio %AppData%\quateno\cad-bridge.json）。</summary>
public sealed class CadBridgeDiscoveryInfo
{
    public int ProtocolVersion { get; set; }
    public int Port { get; set; }
    public string Host { get; set; } = "127.0.0.1";
    public string Token { get; set; } = "";
    public string HttpBaseUrl { get; set; } = "";
    public string WsUrl { get; set; } = "";
    public string SseUrl { get; set; } = "";
    public string StartedAt { get; set; } = "";
    public int Pid { get; set; }
}
