// Stand-in for the AMP host's RCON plug-in (RCONPlugin): Quake-style UDP RCON client.
using System.Threading;
using System.Threading.Tasks;
using ModuleShared;

namespace RCONPlugin
{
    public class QuakeRconClient : UdpRconClient
    {
        public QuakeRconClient(ILogger log) : base(log)
        {
        }

        protected override async Task Login(CancellationToken token)
        {
            Open();
            await Send("status");
            await ReceiveOne(token, 3000);
        }

        protected override Task Send(string message)
        {
            return SendText($"rcon {Password} {message}");
        }
    }
}
