// Stand-in for the AMP host's RCON plug-in (RCONPlugin): the client and packet interfaces.
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace RCONPlugin
{
    public interface IRconClient
    {
        bool Connected { get; }
        bool StartupCheck { get; }
        Task Connect(IPAddress host, int port, string password, CancellationToken cancel, string username);
        Task SendMessage(string message);
        void Disconnect();
        event EventHandler<IRconPacket> RConDataReceived;
    }

    public interface IRconPacket
    {
        string Body { get; }
    }

    public class RconPacket : IRconPacket
    {
        public RconPacket(string body)
        {
            Body = body;
        }

        public string Body { get; }
    }
}
