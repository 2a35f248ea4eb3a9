/*
 * Keeps a WebSocket open using the API client's access token and raises OnMessage for each
 * complete JSON message, passing its type field and root element. ConnectAsync first tears down
 * any earlier socket and token source, then connects and starts a background listen loop. That
 * loop runs until the socket closes or Dispose or a later ConnectAsync cancels it.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using QuateNo.Core.Configuration;

namespace QuateNo.Core.Cloud;

public sealed class QualabexWebSocketClient : IDisposable
{
    private readonly QualabexApiClient _api;
    private readonly AppSettings _settings;
    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;
    private Task? _listenTask;

    public event Action<string, JsonElement>? OnMessage;

    public QualabexWebSocketClient(QualabexApiClient api, AppSettings? settings = null)
    {
        _api = api;
        _settings = settings ?? AppSettings.Load();
    }

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(_api.AccessToken)) return;
        _ws?.Dispose();
        _cts?.Cancel();
        _cts?.Dispose();

        _ws = new ClientWebSocket();
        _ws.Options.SetRequestHeader("Authorization",
            "Bearer " + _api.AccessToken);
        var url = new Uri(_settings.WsUrl.TrimEnd('/') + "?token=" + Uri.EscapeDataString(_api.AccessToken!));
        await _ws.ConnectAsync(url, ct);
        _cts = new CancellationTokenSource();
        // The loop uses its own token source rather than the caller's, so it keeps running after
        // ConnectAsync returns.
        _listenTask = Task.Run(() => ListenLoopAsync(_cts.Token), CancellationToken.None);
    }

    private async Task ListenLoopAsync(CancellationToken ct)
    {
        if (_ws == null) return;
        var buffer = new byte[8192];
        var message = new MemoryStream();
        while (_ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            try
            {
                var result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                if (result.MessageType == WebSocketMessageType.Close) break;
                // A message larger than the buffer, or sent in fragments, is parsed once whole.
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                // GetBuffer exposes the whole backing array, so only Length bytes are decoded.
                var json = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                var type = root.TryGetProperty("type", out var t) ? t.GetString() ?? "" : "";
                // Handlers run on the listener thread. The root element is only valid until the
                // document is disposed at the end of this iteration.
                OnMessage?.Invoke(type, root);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // After a receive, parse or handler error, the loop waits one second and retries
                // while the socket stays open.
                await Task.Delay(1000, ct);
            }
        }
    }

    public void Dispose()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _ws?.Dispose();
    }
}
