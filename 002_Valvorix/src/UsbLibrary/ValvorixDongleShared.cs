/*
 * Helpers for talking to the dongles through ATCmdHandler. TestComm, SetDiscoveryTimeout and
 * GetMacAddress each run a whole exchange on a new handler with a 1000 ms wait. The
 * Get...ResponseHandler methods return delegates that keep their parse state in a captured local,
 * so each call gives a fresh parser for one command. CheckDisconnectString instead scans raw bytes
 * across chunks.
 */
using Valvorix.HIDProtocol.Core;
using Valvorix.HIDProtocol.Transport;
using Valvorix.UsbLibrary.FTD2XX_NET;
using System;

namespace Valvorix.UsbLibrary
{
    public static class ValvorixDongleShared
    {
        /// <summary>
        /// The delegate expects "OK", then a line starting "CONNECT", then an "SPP" line whose
        /// third comma field is "1". Lines that arrive out of order are skipped, and "DONE" lines
        /// never advance the state.
        /// </summary>
        public static ATCmdHandler.ResponseLineReceived GetConnectResponseHandler()
        {
            int recvState = 0;

            return delegate(string line) {
                if (line.StartsWith("DONE"))
                {
                    return false;
                }
                switch (recvState)
                {
                    case 0:
                        if (line == "OK")
                        {
                            recvState++;
                        }
                        break;
                    case 1:
                        if (line.StartsWith("CONNECT"))
                        {
                            recvState++;
                        }
                        break;
                    case 2:
                        if (line.StartsWith("SPP"))
                        {
                            // The split limit of 3 leaves later commas in fields[2], so "SPP,x,1"
                            // matches but "SPP,x,1,y" does not.
                            string[] fields = line.Split(new char[] { ',' }, 3);
                            if (fields[2] == "1")
                            { // SPP channel opened
                                return true;
                            }
                        }
                        break;
                }
                return false;
            };
        }

        public static bool ResponseIsOK(string line)
        {
            return (line == "OK");
        }

        /// <summary>
        /// Divides the seconds by 1.28, truncates, and clamps the result to 1..48. So 10 s gives 7,
        /// 1 s gives 0 raised to 1, and 100 s gives 78 capped at 48. The reply is waited on for
        /// 1000 ms, but its result is not read.
        /// </summary>
        public static void SetDiscoveryTimeout(ITransport transport, int timeoutSecs)
        {
            int scans = (int)(timeoutSecs / 1.28);
            if (scans == 0)
            {
                scans = 1;
            }
            else if (scans > 48)
            {
                scans = 48;
            }
            new ATCmdHandler(transport)
                .SetResponseHandler(ResponseIsOK, "\r\n")
                .ExecCmd("ATSDIT," + scans.ToString())
                .WaitFor(1000);
        }

        /// <summary>
        /// The delegate waits for "OK". It then reports each "DISCOVERY" line that passes the
        /// filter, and every line passes when the filter is null. On "DONE" it raises
        /// discoveryFinished and ends the command. Both events are raised with a null sender.
        /// </summary>
        public static ATCmdHandler.ResponseLineReceived GetDiscoveryResponseHandler(IBTDiscoveryFilter filter,
                EventHandler<BTDiscoveryEventArgs> deviceDiscovered, EventHandler<EventArgs> discoveryFinished)
        {
            int recvState = 0;

            return delegate(string line)
            {
                switch (recvState)
                {
                    case 0:
                        if (line == "OK")
                        {
                            recvState++;
                        }
                        break;
                    case 1:
                        if (line.StartsWith("DISCOVERY"))
                        {
                            // Limiting the split to 7 keeps commas inside the device ident in
                            // fields[6]; lines with fewer than 7 fields are dropped.
                            string[] fields = line.Split(new char[] { ',' }, 7);
                            if (fields.Length > 6)
                            {
                                int rssi = 0;
                                // An unparseable RSSI field leaves rssi at 0.
                                int.TryParse(fields[4], out rssi);
                                BTDiscoveryInfo info = new BTDiscoveryInfo()
                                {
                                    DeviceIdent = fields[6],
                                    BTAddress = BTAddress.FromAddress(fields[2]),
                                    RSSI = rssi
                                };
                                bool ok = true;
                                if (filter != null)
                                {
                                    ok = filter.Filter(info);
                                }
                                if (ok)
                                {
                                    if (deviceDiscovered != null)
                                    {
                                        deviceDiscovered(null, new BTDiscoveryEventArgs() { DeviceInfo = info, Filter = filter });
                                    }
                                }
                            }
                        }
                        else if (line.StartsWith("DONE"))
                        {
                            if (discoveryFinished != null)
                            {
                                discoveryFinished(null, EventArgs.Empty);
                            }
                            return true;
                        }
                        break;
                }
                return false;
            };

        }

        public static bool TestComm(ITransport transport)
        {
            // Returns true only if an exact "OK" line arrives within 1000 ms.
            return new ATCmdHandler(transport)
                    .SetResponseHandler(ResponseIsOK, "\r\n")
                    .ExecCmd("AT")
                    .WaitFor(1000)
                    .Result();
        }

        /// <summary>
        /// Matches "DISCONNECT" across chunk boundaries. The caller keeps disconnectStrIdx between
        /// calls so a string split over two reads is still found. A mismatch restarts the match,
        /// at index 1 when the mismatching byte itself starts the string.
        /// </summary>
        public static bool CheckDisconnectString(ref int disconnectStrIdx, byte[] data)
        {
            string disconnectStr = "DISCONNECT";

            // An index at or past the string's length starts over at 0; the loop itself always
            // resets to 0 after a full match.
            if(disconnectStrIdx >= disconnectStr.Length)
            {
                disconnectStrIdx = 0;
            }
            foreach(byte ch in data)
            {
                // Bytes are compared with characters by numeric value. For example, a chunk ending
                // "...DISC" leaves the index at 4, and a next chunk "ONNECT..." returns true on
                // its final T without scanning the rest of that chunk.
                if (ch != disconnectStr[disconnectStrIdx++])
                {
                    disconnectStrIdx = ch == disconnectStr[0] ? 1 : 0;
                }
                else if(disconnectStrIdx == disconnectStr.Length)
                {
                    disconnectStrIdx = 0;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sends "ATA?" and waits for "OK", skipping empty lines. It takes the next non-empty line
        /// as the address, and returns the empty string if that doesn't happen within 1000 ms.
        /// </summary>
        public static string GetMacAddress(ITransport transp)
        {
            int lineIdx = 0;
            string macAddr = string.Empty;

            new ATCmdHandler(transp)
                .SetResponseHandler(delegate (string line)
                {
                    if (line == string.Empty)
                    {
                        return false;
                    }

                    switch (lineIdx)
                    {
                        case 0:
                            if (line == "OK")
                            {
                                lineIdx++;
                            }
                            break;
                        case 1:
                            macAddr = line;
                            return true;
                    }
                    return false;
                }, "\r\n")
                .ExecCmd("ATA?")
                .WaitFor(1000);
            
            return macAddr;
        }
    }
}
