/*
 * Reads newline-delimited JSON events from a shared file and publishes each one to IpcEventHub. A
 * static byte offset remembers how far earlier drains got, so each call handles only bytes
 * appended since the last one. Only complete lines are consumed, and one bad line is skipped
 * without stopping the rest.
 */
using QuateNo.Core.Ipc;
using System.Text.Json;

namespace QuateNo.Core.Cloud;

/// <summary>
/// MibeVio 通过文本文件写入 NDJSON（{eventType, data}），CAD 侧采用 offset 增量解析并发布到 IpcEventHub。
/// </summary>
public static class FileIpcEventSource
{
    /// <summary>
    /// When set, replaces the default path for calls that pass no explicit path.
    /// </summary>
    private static string? _pathOverride;
    /// <summary>
    /// One offset is shared by every path passed to DrainToHub; only the test helpers and the
    /// shrink check below reset it.
    /// </summary>
    private static long _readOffset;

    private static string DefaultEventPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "quateno", "ipc_events.jsonl");

    public static void SetPathForTests(string path) { _pathOverride = path; _readOffset = 0; }
    public static void ResetOffsetForTests() => _readOffset = 0;

    /// <summary>读取自上次 offset 以来新增的 NDJSON 行并发布到 IpcEventHub。事件文件不存在即 no-op。</summary>
    public static void DrainToHub(string? path = null)
    {
        var p = path ?? _pathOverride ?? DefaultEventPath;
        if (!File.Exists(p)) return;
        try
        {
            using var fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // A file shorter than the saved offset has been truncated or replaced, so reading
            // restarts from the beginning.
            if (_readOffset > fs.Length) _readOffset = 0;
            fs.Seek(_readOffset, SeekOrigin.Begin);
            var bytes = new byte[fs.Length - _readOffset];
            fs.ReadExactly(bytes);
            // A last line without its newline is still being written; it is left for the next drain.
            var complete = Array.LastIndexOf(bytes, (byte)'\n') + 1;
            // Only bytes up to and including the last newline are parsed; if there is no newline,
            // complete is 0 and nothing is read.
            using var reader = new StreamReader(new MemoryStream(bytes, 0, complete));
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                // A line that fails to parse or publish is dropped, and the loop goes on with the
                // next line.
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    var root = doc.RootElement;
                    // A missing or null eventType is published as "unknown".
                    var eventType = root.TryGetProperty("eventType", out var et) ? et.GetString() ?? "unknown" : "unknown";
                    // Data deserialized as object arrives as a JsonElement; a line without data
                    // publishes an empty anonymous object.
                    var data = root.TryGetProperty("data", out var d) ? JsonSerializer.Deserialize<object>(d.GetRawText()) : new { };
                    IpcEventHub.Publish(eventType, data);
                }
                catch { }
            }
            // Advances by complete bytes only. Example: 100 new bytes with the last newline at
            // index 89 move the offset by 90, and the trailing 10 bytes are read again next time.
            // An outer failure leaves the offset unchanged.
            _readOffset += complete;
        }
        catch { /* best-effort */ }
    }
}
