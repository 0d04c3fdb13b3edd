// Stand-in: the BT121 module (BGAPI) behind the FTDI chip of a "kind=bt121_dongle" device file.
// Each command frame (0x20, payload length, class, method, payload) is answered by a response
// frame of the same type, class and method whose payload starts with a 16-bit little-endian
// result, 0 for success:
//   class 4 method 0, SPP open (6 address bytes, lowest first, ...): result, 0, endpoint; a new
//     endpoint for a remote device present (file kind=bt_remote), result 1 and no endpoint
//     otherwise
//   class 11 method 2, endpoint close (endpoint): result, endpoint; result 1 if it is not open
// CBUS0 driven low and released (SetBitMode 0x10, 0x11 in mode 0x20) resets the module, which
// closes its endpoints and, booted, sends the event frame 0xA0, 6, class 1, method 0 with the
// version of file key fw (default 1.0.0) as three 16-bit little-endian numbers.
using System.Collections.Generic;
using System.Linq;

namespace Valvorix.UsbLibrary.FTD2XX_NET
{
    internal class BgapiDongle : DongleDevice
    {
        private readonly object sync = new object();
        private readonly List<byte> input = new List<byte>();
        private readonly Dictionary<byte, Remote> endpoints = new Dictionary<byte, Remote>();
        private bool cbusLow;

        public override uint Write(byte[] data, int count)
        {
            lock (sync)
            {
                input.AddRange(data.Take(count));
                while (input.Count > 0)
                {
                    if (input[0] != 0x20)
                    {
                        input.RemoveAt(0);
                        continue;
                    }
                    if (input.Count < 4 || input.Count < 4 + input[1])
                        break;
                    byte[] frame = input.Take(4 + input[1]).ToArray();
                    input.RemoveRange(0, frame.Length);
                    Command(frame[2], frame[3], frame.Skip(4).ToArray());
                }
            }
            return (uint)count;
        }

        private void Command(byte cls, byte method, byte[] payload)
        {
            byte[] reply;
            if (cls == 4 && method == 0 && payload.Length >= 6)
            {
                Remote remote = Remote.Find(string.Concat(payload.Take(6).Reverse().Select(b => b.ToString("X2"))));
                byte endpoint = 1;
                while (endpoints.ContainsKey(endpoint))
                    endpoint++;
                if (remote != null && remote.Present)
                {
                    endpoints[endpoint] = remote;
                    reply = new byte[] { 0, 0, 0, endpoint };
                }
                else
                    reply = new byte[] { 1, 0, 0, 0 };
            }
            else if (cls == 11 && method == 2 && payload.Length == 1)
                reply = new byte[] { (byte)(endpoints.Remove(payload[0]) ? 0 : 1), 0, payload[0] };
            else
                return;
            Send(new byte[] { 0x20, (byte)reply.Length, cls, method }.Concat(reply).ToArray());
        }

        public override void SetBitMode(byte mask, byte mode)
        {
            if (mode != 0x20)
                return;
            lock (sync)
            {
                bool low = (mask & 0x10) != 0 && (mask & 0x01) == 0;
                if (cbusLow && !low)
                {
                    endpoints.Clear();
                    input.Clear();
                    ushort[] version = Value("fw", "1.0.0").Split('.').Select(ushort.Parse).ToArray();
                    Send(new byte[] { 0xA0, 6, 1, 0 }.Concat(version.Take(3).SelectMany(System.BitConverter.GetBytes)).ToArray());
                }
                cbusLow = low;
            }
        }
    }
}
