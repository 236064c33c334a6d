// Stand-in for the AMP host's RCON plug-in (RCONPlugin): BattlEye RCon UDP client.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ModuleShared;

namespace RCONPlugin
{
    public class BattlEyeClient : UdpRconClient
    {
        private static readonly uint[] CrcTable = BuildCrcTable();
        private readonly Dictionary<byte, string[]> Parts = new Dictionary<byte, string[]>();
        private int Sequence = -1;

        public BattlEyeClient(ILogger log) : base(log)
        {
        }

        protected override async Task Login(CancellationToken token)
        {
            Open();
            await SendPacket(0x00, Encoding.UTF8.GetBytes(Password));
            var reply = await ReceiveOne(token, 3000);
            if (Check(reply) && reply[7] == 0x00 && reply.Length > 8 && reply[8] == 0x01)
                return;
            throw new InvalidOperationException("BattlEye login refused.");
        }

        protected override async Task Receive(CancellationToken token)
        {
            using (var keepAlive = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                _ = KeepAlive(keepAlive.Token);
                try
                {
                    while (true)
                        await Handle((await Udp.ReceiveAsync(token)).Buffer);
                }
                finally
                {
                    keepAlive.Cancel();
                }
            }
        }

        private async Task KeepAlive(CancellationToken token)
        {
            try
            {
                while (true)
                {
                    await Task.Delay(30000, token);
                    await Send("");
                }
            }
            catch (Exception)
            {
            }
        }

        private async Task Handle(byte[] p)
        {
            if (!Check(p) || p.Length < 9)
                return;
            byte seq = p[8];
            if (p[7] == 0x02)
            {
                await SendPacket(0x02, new[] { seq });
                Raise(Encoding.UTF8.GetString(p, 9, p.Length - 9));
            }
            else if (p[7] == 0x01 && p.Length >= 12 && p[9] == 0x00)
            {
                if (!Parts.TryGetValue(seq, out var parts) || parts.Length != p[10])
                    Parts[seq] = parts = new string[p[10]];
                if (p[11] < parts.Length)
                    parts[p[11]] = Encoding.UTF8.GetString(p, 12, p.Length - 12);
                if (Array.IndexOf(parts, null) < 0)
                {
                    Parts.Remove(seq);
                    Raise(string.Concat(parts));
                }
            }
            else if (p[7] == 0x01)
            {
                Raise(Encoding.UTF8.GetString(p, 9, p.Length - 9));
            }
        }

        protected override Task Send(string message)
        {
            var text = Encoding.UTF8.GetBytes(message);
            var payload = new byte[text.Length + 1];
            payload[0] = (byte)Interlocked.Increment(ref Sequence);
            text.CopyTo(payload, 1);
            return SendPacket(0x01, payload);
        }

        private Task SendPacket(byte type, byte[] payload)
        {
            var packet = new byte[8 + payload.Length];
            packet[0] = (byte)'B';
            packet[1] = (byte)'E';
            packet[6] = 0xFF;
            packet[7] = type;
            payload.CopyTo(packet, 8);
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(2), Crc32(packet, 6));
            return Udp.SendAsync(packet, packet.Length);
        }

        private static bool Check(byte[] p)
        {
            return p.Length >= 8 && p[0] == 'B' && p[1] == 'E' && p[6] == 0xFF
                && BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(2)) == Crc32(p, 6);
        }

        private static uint Crc32(byte[] data, int start)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = start; i < data.Length; i++)
                crc = CrcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return ~crc;
        }

        private static uint[] BuildCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }
    }
}
