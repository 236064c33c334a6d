// Stand-in for the AMP host's RCON plug-in (RCONPlugin): shared connect/retry logic of the clients.
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ModuleShared;

namespace RCONPlugin
{
    public abstract class RconClientBase : IRconClient
    {
        protected readonly ILogger Log;
        protected IPEndPoint EndPoint;
        protected string Password;
        private CancellationTokenSource Cancel;

        protected RconClientBase(ILogger log)
        {
            Log = log;
        }

        public bool Connected { get; private set; }
        public bool StartupCheck => Connected;
        public event EventHandler<IRconPacket> RConDataReceived;

        public Task Connect(IPAddress host, int port, string password, CancellationToken cancel, string username)
        {
            Disconnect();
            EndPoint = new IPEndPoint(host, port);
            Password = password ?? "";
            Cancel = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            var token = Cancel.Token;
            Task.Run(() => Run(token));
            return Task.CompletedTask;
        }

        private async Task Run(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await Login(token);
                    Connected = true;
                    Log?.Debug($"{GetType().Name} logged in to {EndPoint}");
                    await Receive(token);
                }
                catch (Exception ex)
                {
                    if (!token.IsCancellationRequested)
                        Log?.Debug($"{GetType().Name} on {EndPoint}: {ex.Message}");
                }
                Connected = false;
                if (token.IsCancellationRequested)
                    break;
                SafeClose();
                try
                {
                    await Task.Delay(3000, token);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        public async Task SendMessage(string message)
        {
            if (!Connected)
            {
                Log?.Warning($"{GetType().Name} is not connected.");
                return;
            }
            try
            {
                await Send(message);
            }
            catch (Exception ex)
            {
                Log?.Error($"{GetType().Name} could not send: {ex.Message}");
            }
        }

        public void Disconnect()
        {
            Cancel?.Cancel();
            Cancel = null;
            Connected = false;
            SafeClose();
        }

        private void SafeClose()
        {
            try
            {
                Close();
            }
            catch (Exception)
            {
            }
        }

        protected void Raise(string body)
        {
            if (!string.IsNullOrEmpty(body))
                RConDataReceived?.Invoke(this, new RconPacket(body));
        }

        protected abstract Task Login(CancellationToken token);
        protected abstract Task Receive(CancellationToken token);
        protected abstract Task Send(string message);
        protected abstract void Close();
    }
}
