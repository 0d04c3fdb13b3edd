// Stand-in: the Bluetooth module behind the FTDI chip of an AT command dongle (device file kind
// laird_dongle, blueradio_dongle or polarh7_dongle). Command lines end in CR (a LF is dropped)
// and are answered in CRLF lines; a command that is not understood gets "ERROR":
//   AT, ATSDIF,.., ATSDITLE,.., ATSUART,.., ATSDIT,n (n = 1..48 scans of 1.28 s) -> OK
//   ATA? -> OK, own address (file key "address")       ATMI -> OK, HW:, FW:, LMP: lines (hw, fw)
//   ATSPL,le,cb -> OK; ATSPL? -> OK, le,cb             ATSFC=v -> OK; ATSFC? -> OK, v (default 1)
//   (TX power and flash configuration are kept in the device file as txpower= and sfc=)
//   ATDI / ATDILE -> OK, then "DISCOVERY,i,address,0,rssi,0,name" for each remote present,
//                    "DONE,count" after the ATSDIT scans; ATDC.. -> OK, ends a running discovery
//   ATDM,address -> OK, then CONNECT,address and SPP,address,1 (data mode), or NO CARRIER when
//                   no remote has that address; ATDMLE,address,0 -> OK, CONNECT,id,address
//   ATDH -> OK, drops the link; ATMRC (link up) -> OK, SPP,address,1
// In data mode what is written goes to the remote, which echoes it; a write of exactly
// "+++\r\n" returns to command mode keeping the link, one of "ATDH\r\n" is that command. When
// the remote's file is removed the link drops with "\r\nDISCONNECT\r\n".
// A serial break, or CBUS0 driven low and released (SetBitMode 0x10, 0x11 in mode 0x20), resets
// the module. In asynchronous bit-bang (mode 0x01) a low pulse on DCD (bit 6) resets it too; if
// RI (bit 7) is driven low then, it starts in interactive mode (autorun skipped): lines are
// answered "\n00\r" (failure "\n01\t0000\r"), and AT+DEL/AT+FOW/AT+FWRH/AT+FCL "name" store
// the file in the device file as file.name=hex.
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Valvorix.UsbLibrary.FTD2XX_NET
{
    internal class AtDongle : DongleDevice
    {
        private enum Mode { Command, Data, Interactive }

        private readonly object sync = new object();
        private Mode mode = Mode.Command;
        private string line = string.Empty;
        private Remote link;
        private Timer monitor;
        private bool discovering;
        private int scans = 7;
        private int connections;
        /// <summary>
        /// Advanced by a reset or a stop, so delayed replies of what came before are dropped.
        /// </summary>
        private int generation;
        private string fileName;
        private StringBuilder fileHex;
        private byte bitMode;
        private byte outputs;
        private bool cbusLow;
        private bool dcdLow;

        public override uint Write(byte[] data, int count)
        {
            lock (sync)
            {
                if (bitMode == 0x01)
                {
                    for (int i = 0; i < count; i++)
                        Pins(data[i]);
                    return (uint)count;
                }
                string text = Encoding.ASCII.GetString(data, 0, count);
                if (mode == Mode.Data)
                {
                    if (text == "+++\r\n")
                    {
                        mode = Mode.Command;
                        Reply("OK");
                    }
                    else if (text == "ATDH\r\n")
                        Command("ATDH");
                    else
                        Send(data.Take(count).ToArray());
                    return (uint)count;
                }
                foreach (char c in text)
                {
                    if (c == '\r')
                    {
                        string l = line;
                        line = string.Empty;
                        if (mode == Mode.Interactive)
                            Interactive(l);
                        else if (l.Length > 0)
                            Command(l);
                    }
                    else if (c != '\n')
                        line += c;
                }
            }
            return (uint)count;
        }

        private void Reply(params string[] lines)
        {
            Send(Encoding.ASCII.GetBytes(string.Concat(lines.Select(l => l + "\r\n"))));
        }

        private void After(int ms, Action action)
        {
            int gen = generation;
            Task.Delay(ms).ContinueWith(_ =>
            {
                lock (sync)
                    if (gen == generation)
                        action();
            });
        }

        private void Command(string l)
        {
            string[] f = l.Split(',');
            if (l.StartsWith("ATSFC="))
            {
                SetValue("sfc", l.Substring(6));
                Reply("OK");
                return;
            }
            switch (f[0])
            {
                case "AT":
                    Reply("OK");
                    break;
                case "ATA?":
                    Reply("OK", Value("address", "000000000000"));
                    break;
                case "ATSDIF":
                case "ATSDITLE":
                case "ATSUART":
                    Reply(f.Length > 1 ? "OK" : "ERROR");
                    break;
                case "ATSDIT":
                    if (f.Length == 2 && int.TryParse(f[1], out int n) && n >= 1 && n <= 48)
                    {
                        scans = n;
                        Reply("OK");
                    }
                    else
                        Reply("ERROR");
                    break;
                case "ATSPL":
                    if (f.Length == 3 && int.TryParse(f[1], out int le) && int.TryParse(f[2], out int cb))
                    {
                        SetValue("txpower", le + "," + cb);
                        Reply("OK");
                    }
                    else
                        Reply("ERROR");
                    break;
                case "ATSPL?":
                    Reply("OK", Value("txpower", "0,0"));
                    break;
                case "ATSFC?":
                    Reply("OK", Value("sfc", "1"));
                    break;
                case "ATMI":
                    Reply("OK", "HW: " + Value("hw", Value("kind", string.Empty)), "FW: " + Value("fw", "1.0.0"), "LMP: 6");
                    break;
                case "ATDI":
                case "ATDILE":
                    if (link != null || discovering)
                    {
                        Reply("ERROR");
                        break;
                    }
                    discovering = true;
                    Reply("OK");
                    var remotes = Remote.All();
                    int found = 0;
                    for (int i = 0; i < remotes.Count; i++)
                    {
                        Remote r = remotes[i];
                        After(100 * (i + 1), () =>
                        {
                            if (r.Present)
                                Reply("DISCOVERY," + ++found + "," + r.Address + ",0," + r.Rssi + ",0," + r.Name);
                        });
                    }
                    After(scans * 1280, () =>
                    {
                        discovering = false;
                        Reply("DONE," + found);
                    });
                    break;
                case "ATDC":
                    if (discovering)
                    {
                        discovering = false;
                        generation++;
                    }
                    Reply("OK");
                    break;
                case "ATDM":
                case "ATDMLE":
                    if (link != null || discovering || f.Length < 2)
                    {
                        Reply("ERROR");
                        break;
                    }
                    Reply("OK");
                    Remote remote = Remote.Find(f[1]);
                    After(200, () =>
                    {
                        if (remote == null || !remote.Present)
                        {
                            Reply("NO CARRIER");
                            return;
                        }
                        link = remote;
                        mode = Mode.Data;
                        monitor = new Timer(_ => CheckLink(), null, 100, 100);
                        if (f[0] == "ATDM")
                            Reply("CONNECT," + remote.Address, "SPP," + remote.Address + ",1");
                        else
                            Reply("CONNECT," + ++connections + "," + remote.Address);
                    });
                    break;
                case "ATDH":
                    if (link == null)
                    {
                        Reply("ERROR");
                        break;
                    }
                    Drop();
                    Reply("OK");
                    break;
                case "ATMRC":
                    if (link == null)
                        Reply("ERROR");
                    else
                        Reply("OK", "SPP," + link.Address + ",1");
                    break;
                default:
                    Reply("ERROR");
                    break;
            }
        }

        private void Drop()
        {
            link = null;
            mode = Mode.Command;
            monitor?.Dispose();
            monitor = null;
        }

        private void CheckLink()
        {
            lock (sync)
            {
                if (link != null && !link.Present)
                {
                    Drop();
                    Send(Encoding.ASCII.GetBytes("\r\nDISCONNECT\r\n"));
                }
            }
        }

        private void Interactive(string l)
        {
            int a = l.IndexOf('"');
            int b = a >= 0 ? l.IndexOf('"', a + 1) : -1;
            string arg = b > a ? l.Substring(a + 1, b - a - 1) : null;
            bool ok = true;
            if (l.StartsWith("AT+DEL ") && arg != null)
                SetValue("file." + arg, null);
            else if (l.StartsWith("AT+FOW ") && arg != null && Value("file." + arg, null) == null)
            {
                fileName = arg;
                fileHex = new StringBuilder();
            }
            else if (l.StartsWith("AT+FWRH ") && fileName != null && arg != null && arg.Length % 2 == 0 && arg.All(Uri.IsHexDigit))
                fileHex.Append(arg);
            else if (l == "AT+FCL" && fileName != null)
            {
                SetValue("file." + fileName, fileHex.ToString());
                fileName = null;
            }
            else
                ok = l == string.Empty || l == "AT";
            Send(Encoding.ASCII.GetBytes(ok ? "\n00\r" : "\n01\t0000\r"));
        }

        private void Reset(bool interactive)
        {
            generation++;
            discovering = false;
            Drop();
            mode = interactive ? Mode.Interactive : Mode.Command;
            line = string.Empty;
            fileName = null;
        }

        private void Pins(byte value)
        {
            bool low = (outputs & 0x40) != 0 && (value & 0x40) == 0;
            if (dcdLow && !low)
                Reset((outputs & 0x80) != 0 && (value & 0x80) == 0);
            dcdLow = low;
        }

        public override void SetBitMode(byte mask, byte mode)
        {
            lock (sync)
            {
                if (mode == 0x20)
                {
                    bool low = (mask & 0x10) != 0 && (mask & 0x01) == 0;
                    if (cbusLow && !low)
                        Reset(false);
                    cbusLow = low;
                }
                else
                {
                    bitMode = mode;
                    outputs = mask;
                }
            }
        }

        public override void SetBreak(bool enable)
        {
            if (enable)
                lock (sync)
                    Reset(false);
        }

        public override void Close()
        {
            lock (sync)
                Reset(false);
        }
    }
}
