// Stand-in for the AMP host's RCON plug-in (RCONPlugin): shared UDP plumbing of the Quake, GoldSrc and BattlEye clients.
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ModuleShared;

namespace RCONPlugin
{
    public abstract class UdpRconClient : RconClientBase
    {
        protected UdpClient Udp;

        protected UdpRconClient(ILogger log) : base(log)
        {
        }

        protected void Open()
        {
            Udp = new UdpClient(EndPoint.AddressFamily);
            Udp.Connect(EndPoint);
        }

        protected async Task<byte[]> ReceiveOne(CancellationToken token, int timeoutMs)
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                timeout.CancelAfter(timeoutMs);
                return (await Udp.ReceiveAsync(timeout.Token)).Buffer;
            }
        }

        protected Task SendText(string text)
        {
            var bytes = new byte[4 + Encoding.UTF8.GetByteCount(text)];
            bytes[0] = bytes[1] = bytes[2] = bytes[3] = 0xFF;
            Encoding.UTF8.GetBytes(text, 0, text.Length, bytes, 4);
            return Udp.SendAsync(bytes, bytes.Length);
        }

        protected static string Text(byte[] packet)
        {
            if (packet.Length < 5 || packet[0] != 0xFF || packet[1] != 0xFF || packet[2] != 0xFF || packet[3] != 0xFF)
                return null;
            var text = Encoding.UTF8.GetString(packet, 4, packet.Length - 4);
            text = text.StartsWith("print\n") ? text.Substring(6) : text.Substring(1);
            return text.TrimEnd('\0', '\n');
        }

        protected override async Task Receive(CancellationToken token)
        {
            while (true)
                Raise(Text((await Udp.ReceiveAsync(token)).Buffer));
        }

        protected override void Close()
        {
            Udp?.Dispose();
        }
    }
}
