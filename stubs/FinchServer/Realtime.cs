// Stand-in for the design server's realtime channel (wss://{ApiBaseUrl}/realtime): signed-in
// clients connect with their Bearer token; every message the server sends goes to all of them as
// one JSON text frame (the add-in reads eventType, resourceType, resourceId, variantId, actionId,
// clientInstanceId, message, paths).
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace FinchServer;

static class Realtime
{
    static readonly ConcurrentDictionary<WebSocket, SemaphoreSlim> sockets = new();

    public static void Map(WebApplication app)
    {
        app.Map("/realtime", async (HttpContext context) =>
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            if (SignIn.GetCaller(context) == null) { context.Response.StatusCode = 401; return; }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            sockets[socket] = new SemaphoreSlim(1);
            try
            {
                // Clients do not send anything the server acts on; read until they close.
                var buffer = new byte[1024];
                while (socket.State == WebSocketState.Open)
                {
                    var received = await socket.ReceiveAsync(buffer, context.RequestAborted);
                    if (received.MessageType == WebSocketMessageType.Close)
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None);
                }
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            finally { sockets.TryRemove(socket, out _); }
        });
    }

    /// <summary>
    /// Sends the message (serialized as JSON) to every connected client. Awaiting it keeps the
    /// order of successive messages.
    /// </summary>
    public static async Task Broadcast(object message)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message));
        foreach (var (socket, gate) in sockets)
        {
            await gate.WaitAsync();
            try
            {
                if (socket.State == WebSocketState.Open)
                    await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
            finally { gate.Release(); }
        }
    }

    public static Task ResourceChanged(string resourceType, string resourceId) =>
        Broadcast(new { eventType = "resourceChanged", resourceType, resourceId });
}
