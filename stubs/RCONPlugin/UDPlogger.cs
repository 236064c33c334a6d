// Stand-in for the AMP host's RCON plug-in (RCONPlugin): listener for Source engine UDP log packets.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RCONPlugin
{
    public class UDPlogger : IDisposable
    {
        private readonly UdpClient Udp;
        private readonly CancellationTokenSource Cancel = new CancellationTokenSource();

        public UDPlogger(IPAddress address)
        {
            Udp = new UdpClient(new IPEndPoint(address, 0));
            var local = (IPEndPoint)Udp.Client.LocalEndPoint;
            ListeningIP = local.Address;
            ListeningPort = local.Port;
        }

        public IPAddress ListeningIP { get; }
        public int ListeningPort { get; }
        public event EventHandler<string> MessageReceived;

        public void Listen()
        {
            Task.Run(Receive);
        }

        private async Task Receive()
        {
            while (!Cancel.IsCancellationRequested)
            {
                byte[] p;
                try
                {
                    p = (await Udp.ReceiveAsync(Cancel.Token)).Buffer;
                }
                catch (SocketException)
                {
                    continue;
                }
                catch (Exception)
                {
                    return;
                }
                if (p.Length > 5 && p[0] == 0xFF && p[1] == 0xFF && p[2] == 0xFF && p[3] == 0xFF && (p[4] == 'R' || p[4] == 'S'))
                    MessageReceived?.Invoke(this, Encoding.UTF8.GetString(p, 5, p.Length - 5).TrimEnd('\0', '\n', '\r'));
            }
        }

        public void Dispose()
        {
            Cancel.Cancel();
            Udp.Dispose();
        }
    }
}
