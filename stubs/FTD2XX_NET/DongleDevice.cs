// Stand-in: an FTDI dongle described by a device file in STANDIN_DEVICES ("kind" and "serial").
// This part is the FTDI chip (receive queue, purge); what the Bluetooth module behind it answers
// is simulated by the subclasses: AtDongle (Laird, Blueradio, Polar H7) and BgapiDongle (BT121).
// Remote Bluetooth devices that the dongles find are the files of kind bt_remote (Remote below).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Valvorix.UsbLibrary.FTD2XX_NET
{
    internal class DongleDevice
    {
        private static readonly Dictionary<string, uint> IDs = new Dictionary<string, uint>
        {
            { "laird_dongle", 0x04036001 },
            { "blueradio_dongle", 0x16D008A6 },
            { "polarh7_dongle", 0x04036015 },
            { "bt121_dongle", 0x16D008A6 },
        };

        private readonly Queue<byte> rx = new Queue<byte>();

        public string FilePath { get; private set; }
        public string SerialNumber { get; private set; }
        public uint ID { get; private set; }
        public bool Attached { get { return File.Exists(FilePath); } }

        /// <summary>
        /// An empty queue costs a moment, as the USB round trip of the real call does.
        /// </summary>
        public uint Available
        {
            get
            {
                lock (rx)
                    if (rx.Count > 0)
                        return (uint)rx.Count;
                Thread.Sleep(1);
                return 0;
            }
        }

        public static List<DongleDevice> List()
        {
            var devices = new List<DongleDevice>();
            foreach (var values in Files())
            {
                if (values.TryGetValue("kind", out string kind) && IDs.ContainsKey(kind))
                {
                    DongleDevice device = kind == "bt121_dongle" ? (DongleDevice)new BgapiDongle() : new AtDongle();
                    device.FilePath = values["file"];
                    device.SerialNumber = values.TryGetValue("serial", out string serial) ? serial : string.Empty;
                    device.ID = IDs[kind];
                    devices.Add(device);
                }
            }
            return devices;
        }

        /// <summary>
        /// The values of every device file (with "file" = its path), in file name order.
        /// </summary>
        public static List<Dictionary<string, string>> Files()
        {
            var files = new List<Dictionary<string, string>>();
            string folder = Environment.GetEnvironmentVariable("STANDIN_DEVICES");
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return files;
            foreach (string file in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal))
            {
                if (Path.GetFileName(file).StartsWith("."))
                    continue;
                try
                {
                    var values = ReadValues(file);
                    values["file"] = file;
                    files.Add(values);
                }
                catch (IOException)
                {
                }
            }
            return files;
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

        public string Value(string key, string defaultValue)
        {
            return Attached && ReadValues(FilePath).TryGetValue(key, out string value) ? value : defaultValue;
        }

        /// <summary>
        /// Stores key=value in the device file (null removes the key), as the dongle's flash.
        /// </summary>
        public void SetValue(string key, string value)
        {
            var lines = File.ReadAllLines(FilePath).Where(l => !l.StartsWith(key + "=")).ToList();
            if (value != null)
                lines.Add(key + "=" + value);
            File.WriteAllLines(FilePath, lines);
        }

        public void Purge(uint mask)
        {
            if ((mask & 1) != 0)
                lock (rx) rx.Clear();
        }

        /// <summary>
        /// Bytes the module sends to the host.
        /// </summary>
        protected void Send(byte[] data)
        {
            lock (rx)
                foreach (byte b in data)
                    rx.Enqueue(b);
        }

        public virtual void SetBitMode(byte mask, byte mode)
        {
        }

        public virtual void SetBreak(bool enable)
        {
        }

        public virtual uint Write(byte[] data, int count)
        {
            return (uint)count;
        }

        public virtual void Close()
        {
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

    /// <summary>
    /// A remote Bluetooth device: a device file "kind=bt_remote" with address (12 hex digits),
    /// name and rssi. It is present while its file exists and echoes what it is sent.
    /// </summary>
    internal class Remote
    {
        public string File;
        public string Address;
        public string Name;
        public string Rssi;

        public bool Present { get { return System.IO.File.Exists(File); } }

        public static List<Remote> All()
        {
            return DongleDevice.Files().Where(v => v.TryGetValue("kind", out string k) && k == "bt_remote").Select(v => new Remote
            {
                File = v["file"],
                Address = v.TryGetValue("address", out string a) ? a.ToUpperInvariant() : string.Empty,
                Name = v.TryGetValue("name", out string n) ? n : string.Empty,
                Rssi = v.TryGetValue("rssi", out string r) ? r : "-60",
            }).ToList();
        }

        public static Remote Find(string address)
        {
            return All().FirstOrDefault(r => r.Address == address.ToUpperInvariant());
        }
    }
}
