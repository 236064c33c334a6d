// Stand-in for the AMP host's RCON plug-in (RCONPlugin): Source RCON client handing on to CoreRCON.
using System;
using System.Threading;
using System.Threading.Tasks;
using CoreRCON;
using ModuleShared;

namespace RCONPlugin
{
    public class SourceRconClient : RconClientBase
    {
        private RCON Rcon;
        private TaskCompletionSource<bool> Disconnected;

        public SourceRconClient(ILogger log) : base(log)
        {
        }

        protected override async Task Login(CancellationToken token)
        {
            Disconnected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var done = Disconnected;
            Rcon = new RCON(EndPoint.Address, (ushort)EndPoint.Port, Password);
            Rcon.OnDisconnected += () => done.TrySetResult(true);
            Rcon.OnPacketReceived += packet =>
            {
                if (packet.Type == PacketType.Response)
                    Raise(packet.Body);
            };
            await Rcon.ConnectAsync().WaitAsync(token);
        }

        protected override Task Receive(CancellationToken token)
        {
            return Disconnected.Task.WaitAsync(token);
        }

        protected override Task Send(string message)
        {
            return Rcon.SendCommandAsync(message);
        }

        protected override void Close()
        {
            Rcon?.Dispose();
        }
    }
}
