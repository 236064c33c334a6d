// Stand-in for the AMP host's RCON plug-in (RCONPlugin): line-based Telnet console client.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ModuleShared;

namespace RCONPlugin
{
    public class TelnetClient : RconClientBase
    {
        private TcpClient Tcp;
        private StreamReader Reader;
        private StreamWriter Writer;

        public TelnetClient(ILogger log) : base(log)
        {
        }

        public string LoginFormat { get; set; }

        protected override async Task Login(CancellationToken token)
        {
            Tcp = new TcpClient(EndPoint.AddressFamily);
            await Tcp.ConnectAsync(EndPoint, token);
            var stream = Tcp.GetStream();
            Reader = new StreamReader(stream, Encoding.UTF8);
            Writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
            await Send(string.IsNullOrEmpty(LoginFormat) ? Password : string.Format(LoginFormat, Password));
        }

        protected override async Task Receive(CancellationToken token)
        {
            string line;
            while ((line = await Reader.ReadLineAsync(token)) != null)
                Raise(line);
        }

        protected override Task Send(string message)
        {
            return Writer.WriteLineAsync(message);
        }

        protected override void Close()
        {
            Tcp?.Dispose();
        }
    }
}
