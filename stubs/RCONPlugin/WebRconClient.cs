// Stand-in for the AMP host's RCON plug-in (RCONPlugin): WebSocket JSON RCON client (Rust-style WebRcon).
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ModuleShared;

namespace RCONPlugin
{
    public class WebRconClient : RconClientBase
    {
        private ClientWebSocket Socket;
        private int Identifier;

        public WebRconClient(ILogger log) : base(log)
        {
        }

        protected override Task Login(CancellationToken token)
        {
            Socket = new ClientWebSocket();
            return Socket.ConnectAsync(new Uri($"ws://{EndPoint}/{Uri.EscapeDataString(Password)}"), token);
        }

        protected override async Task Receive(CancellationToken token)
        {
            var buffer = new byte[8192];
            while (true)
            {
                using (var message = new MemoryStream())
                {
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await Socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                        if (result.MessageType == WebSocketMessageType.Close)
                            return;
                        message.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage);
                    using (var json = JsonDocument.Parse(message.ToArray()))
                    {
                        if (json.RootElement.ValueKind == JsonValueKind.Object && json.RootElement.TryGetProperty("Message", out var body))
                            Raise(body.ToString());
                    }
                }
            }
        }

        protected override Task Send(string message)
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(new { Identifier = Interlocked.Increment(ref Identifier), Message = message, Name = "WebRcon" });
            return Socket.SendAsync(new ArraySegment<byte>(json), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        protected override void Close()
        {
            Socket?.Dispose();
        }
    }
}
