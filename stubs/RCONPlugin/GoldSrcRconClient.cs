// Stand-in for the AMP host's RCON plug-in (RCONPlugin): GoldSrc (Half-Life) UDP RCON client with challenge.
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ModuleShared;

namespace RCONPlugin
{
    public class GoldSrcRconClient : UdpRconClient
    {
        private string Challenge;

        public GoldSrcRconClient(ILogger log) : base(log)
        {
        }

        protected override async Task Login(CancellationToken token)
        {
            Open();
            await SendText("challenge rcon\n");
            var packet = await ReceiveOne(token, 3000);
            var reply = Encoding.UTF8.GetString(packet, 4, packet.Length - 4).TrimEnd('\0', '\n');
            if (!reply.StartsWith("challenge rcon "))
                throw new InvalidOperationException("No RCON challenge in reply: " + reply);
            Challenge = reply.Substring(15).Trim();
        }

        protected override Task Send(string message)
        {
            return SendText($"rcon {Challenge} \"{Password}\" {message}");
        }
    }
}
