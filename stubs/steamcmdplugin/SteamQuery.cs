// Stand-in for the AMP host's Steam plug-in (steamcmdplugin): Steam A2S_INFO query client, query server and UDP wake-up listener.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ModuleShared;

namespace steamcmdplugin
{
    public static class SteamQueryClient
    {
        internal static readonly byte[] InfoRequest = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, (byte)'T' }
            .Concat(System.Text.Encoding.ASCII.GetBytes("Source Engine Query")).Concat(new byte[] { 0 }).ToArray();

        public static async Task<byte[]> GetServerInfo(IPAddress host, int port)
        {
            using (var client = new UdpClient(host.AddressFamily))
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
            {
                var endpoint = new IPEndPoint(host, port);
                var request = InfoRequest;
                try
                {
                    for (int i = 0; i < 3; i++)
                    {
                        await client.SendAsync(request, endpoint, cts.Token);
                        var reply = (await client.ReceiveAsync(cts.Token)).Buffer;
                        if (reply.Length >= 9 && reply.Take(4).All(b => b == 0xFF) && reply[4] == (byte)'A')
                        {
                            request = InfoRequest.Concat(reply.Skip(5).Take(4)).ToArray();
                            continue;
                        }
                        return reply;
                    }
                }
                catch (Exception)
                {
                }
                return null;
            }
        }
    }

    internal sealed class UdpListener
    {
        private readonly IPEndPoint endpoint;
        private readonly ILogger log;
        private readonly Action<UdpClient, UdpReceiveResult> onPacket;
        private UdpClient client;
        private CancellationTokenSource cts;

        public UdpListener(IPAddress address, int port, ILogger log, Action<UdpClient, UdpReceiveResult> onPacket)
        {
            endpoint = new IPEndPoint(address, port);
            this.log = log;
            this.onPacket = onPacket;
        }

        public bool Init()
        {
            if (client != null)
            {
                return true;
            }
            try
            {
                client = new UdpClient(endpoint);
            }
            catch (Exception ex)
            {
                log?.Warning($"Unable to listen on UDP {endpoint}: {ex.Message}");
                return false;
            }
            cts = new CancellationTokenSource();
            _ = Listen(client, cts.Token);
            return true;
        }

        public void Shutdown()
        {
            cts?.Cancel();
            client?.Dispose();
            client = null;
        }

        private async Task Listen(UdpClient udp, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    onPacket(udp, await udp.ReceiveAsync(token));
                }
                catch (Exception ex)
                {
                    if (!token.IsCancellationRequested)
                    {
                        log?.Debug($"UDP {endpoint}: {ex.Message}");
                    }
                }
            }
        }
    }

    public class SteamQueryServer
    {
        private readonly UdpListener listener;
        public byte[] responsedata;

        public event EventHandler<EventArgs> PacketReceived;
        public event EventHandler<EventArgs> ServerQueryReceived;

        public SteamQueryServer(IPAddress address, int port, ILogger log)
        {
            listener = new UdpListener(address, port, log, OnPacket);
        }

        public bool Init() => listener.Init();

        public void Shutdown() => listener.Shutdown();

        private void OnPacket(UdpClient udp, UdpReceiveResult packet)
        {
            var data = packet.Buffer;
            var request = SteamQueryClient.InfoRequest;
            bool isQuery = data.Length >= request.Length && data.Take(request.Length).SequenceEqual(request);
            var reply = responsedata;
            if (isQuery && reply != null)
            {
                udp.Send(reply, reply.Length, packet.RemoteEndPoint);
            }
            PacketReceived?.Invoke(this, EventArgs.Empty);
            if (isQuery)
            {
                ServerQueryReceived?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class UdpPacketWaiter
    {
        private readonly UdpListener listener;

        public event EventHandler<EventArgs> UDPPacketReceived;

        public UdpPacketWaiter(IPAddress address, int port, ILogger log)
        {
            listener = new UdpListener(address, port, log, (udp, packet) => UDPPacketReceived?.Invoke(this, EventArgs.Empty));
        }

        public bool Init() => listener.Init();

        public void Shutdown() => listener.Shutdown();
    }
}
