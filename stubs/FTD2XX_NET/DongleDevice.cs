// Stand-in: an FTDI dongle described by a device file in STANDIN_DEVICES ("kind" and "serial").
// What the dongle answers is simulated behind Write and Read.
using System;
using System.Collections.Generic;
using System.IO;

namespace Valvorix.UsbLibrary.FTD2XX_NET
{
    internal class DongleDevice
    {
        private static readonly Dictionary<string, uint> IDs = new Dictionary<string, uint>
        {
            { "laird_dongle", 0x04036001 },
            { "blueradio_dongle", 0x16D008A6 },
            { "polarh7_dongle", 0x04036015 },
        };

        private readonly Queue<byte> rx = new Queue<byte>();

        public string FilePath { get; private set; }
        public string SerialNumber { get; private set; }
        public uint ID { get; private set; }
        public bool Attached { get { return File.Exists(FilePath); } }

        public uint Available { get { lock (rx) return (uint)rx.Count; } }

        public static List<DongleDevice> List()
        {
            var devices = new List<DongleDevice>();
            string folder = Environment.GetEnvironmentVariable("STANDIN_DEVICES");
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return devices;
            foreach (string file in Directory.GetFiles(folder))
            {
                if (Path.GetFileName(file).StartsWith("."))
                    continue;
                var values = ReadValues(file);
                if (values.TryGetValue("kind", out string kind) && IDs.ContainsKey(kind))
                {
                    devices.Add(new DongleDevice
                    {
                        FilePath = file,
                        SerialNumber = values.TryGetValue("serial", out string serial) ? serial : string.Empty,
                        ID = IDs[kind],
                    });
                }
            }
            devices.Sort((a, b) => string.CompareOrdinal(a.FilePath, b.FilePath));
            return devices;
        }

        public static Dictionary<string, string> ReadValues(string file)
        {
            var values = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(file))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                    values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return values;
        }

        public void Purge(uint mask)
        {
            if ((mask & 1) != 0)
                lock (rx) rx.Clear();
        }

        public void SetBitMode(byte mask, byte mode)
        {
        }

        public void SetBreak(bool enable)
        {
        }

        public uint Write(byte[] data, int count)
        {
            return (uint)count;
        }

        public uint Read(byte[] buffer, uint count)
        {
            uint n = 0;
            lock (rx)
            {
                while (n < count && rx.Count > 0)
                    buffer[n++] = rx.Dequeue();
            }
            return n;
        }
    }
}
