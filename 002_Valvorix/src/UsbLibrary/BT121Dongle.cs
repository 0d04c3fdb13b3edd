/*
 * Drives a BT121 Bluetooth module behind an FTDI USB serial bridge: it finds the device by USB IDs
 * or serial number, opens and configures the UART, and runs a receive thread that carries all
 * BGAPI traffic. Callers queue command frames under a lock on the command queue. On each pass the
 * thread writes at most one queued command, moves it to a wait list, then feeds every received
 * byte to a BGAPIParser. Parsed frames are split into events, raised through EventMsg, and
 * responses, which wake the matching waiting caller. Open must succeed first, because queued
 * commands are only written by the running thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Valvorix.UsbLibrary.FTD2XX_NET;

namespace Valvorix.UsbLibrary
{
    public class BT121Dongle : IDisposable
    {
        public const int USB_VID = 0x16D0;
        public const int USB_PID = 0x08A6;
        public const int USB_FTDI_VID = 0x0403;
        public const int USB_FTDI_PID = 0x6015;
        protected const int DEFAULT_READ_TIMEOUT = 0x1F4;

        protected FTDI _ftdi;
        protected string _ftdiSerialNo = string.Empty;
        protected string _macAddress = string.Empty;
        /// <summary>
        /// Connection endpoint taken from the BTConnectSPP response; -1 means no SPP connection,
        /// and connecting throws while it is above -1.
        /// </summary>
        private int endpoint = -1;

        private Thread rxThread;
        /// <summary>
        /// Starts true so no loop runs before Open; Close sets it, and the receive loop checks it
        /// at the top of each pass.
        /// </summary>
        private bool exitRxThread = true;
        /// <summary>
        /// Commands waiting to be written; shared between caller threads and the receive thread, so
        /// every access locks on the queue itself.
        /// </summary>
        private Queue<BGAPICmd> cmdQueue = new Queue<BGAPICmd>();
        /// <summary>
        /// Commands already written and awaiting a response; used only on the receive thread, in
        /// RxThreadMethod and OnResponse, so it has no lock.
        /// </summary>
        private List<BGAPICmd> responseWaitList = new List<BGAPICmd>();
        /// <summary>
        /// Invoked on the receive thread for each event frame; a handler that blocks also stalls
        /// reading and command writes.
        /// </summary>
        public EventHandler<EventMsgArgs> EventMsg;
        /// <summary>
        /// Created signaled, so StopDiscovery returns at once when no discovery has been started.
        /// </summary>
        private ManualResetEvent discoveryDone = new ManualResetEvent(true);
        private bool discoveryInProgress = false;
        private bool stopDiscovery = false;
        public delegate void DiscoveryCallbackDel(string macAddress, int rssi, string deviceIdent);

        public string SerialNumber
        {
            get
            {
                return _ftdiSerialNo;
            }
        }

        public bool IsOpen
        {
            get
            {
                return _ftdi != null && _ftdi.IsOpen;
            }
        }

        public BT121Dongle(FTDI.FT_DEVICE_INFO_NODE devInfo)
        {
            _ftdiSerialNo = devInfo.SerialNumber;
        }

        public BT121Dongle(string ftdiSerialNumber)
        {
            _ftdiSerialNo = ftdiSerialNumber;
        }

        /// <summary>
        /// The finalizer goes through Close, which joins the receive thread if one is still
        /// running.
        /// </summary>
        ~BT121Dongle()
        {
            Dispose();
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Returns a dongle for the first enumerated device whose ID matches USB_VID and USB_PID,
        /// or null when none matches, enumeration fails or no devices are attached. Only the
        /// constructor runs, so the caller must still call Open.
        /// </summary>
        public static BT121Dongle LookupDongle()
        {
            FTDI ftdi = new FTDI();
            uint deviceCount = 0u;
            if (ftdi.GetNumberOfDevices(ref deviceCount) == FTDI.FT_STATUS.FT_OK && deviceCount != 0)
            {
                FTDI.FT_DEVICE_INFO_NODE[] deviceList = new FTDI.FT_DEVICE_INFO_NODE[deviceCount];
                if (ftdi.GetDeviceList(deviceList) == FTDI.FT_STATUS.FT_OK)
                {
                    foreach (FTDI.FT_DEVICE_INFO_NODE deviceInfo in deviceList)
                    {
                        // The high 16 bits of ID hold the vendor ID and the low 16 bits the
                        // product ID: ID 0x16D008A6 gives vid 0x16D0 and pid 0x08A6, which
                        // matches.
                        ushort vid = (ushort)((deviceInfo.ID >> 16) & 0xFFFFu);
                        uint pid = deviceInfo.ID & 0xFFFFu;
                        if (vid == USB_VID && pid == USB_PID)
                        {
                            return new BT121Dongle(deviceInfo.SerialNumber);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns false and leaves _ftdi null when opening or setup fails, so Open can be called
        /// again; calling it while already open throws.
        /// </summary>
        public virtual bool Open()
        {
            if (_ftdi != null)
            {
                throw new Exception("Already open");
            }
            _ftdi = new FTDI();
            FTDI.FT_STATUS status = _ftdi.OpenBySerialNumber(_ftdiSerialNo);
            if (status != FTDI.FT_STATUS.FT_OK)
            {
                _ftdi = null;
                return false;
            }
            if (!InitFTDI())
            {
                _ftdi.Close();
                _ftdi = null;
                return false;
            }
            // The thread is started last, after configuration, because it writes to and reads from
            // _ftdi without checking it.
            rxThread = new Thread(RxThreadMethod);
            // Cleared before Start so the loop condition holds on the thread's first check.
            exitRxThread = false;
            rxThread.Start();
            return true;
        }

        public virtual void Close()
        {
            // The thread is stopped and joined before the handle is closed, so it never uses a
            // closed device; a second Close finds both fields null and does nothing.
            if (rxThread != null)
            {
                exitRxThread = true;
                rxThread.Join();
                rxThread = null;
            }
            if (_ftdi != null)
            {
                if (_ftdi.IsOpen)
                {
                    _ftdi.Close();
                }
                _ftdi = null;
            }
        }

        /// <summary>
        /// Runs the setup steps in order and returns false at the first that fails, after which
        /// Open closes the handle: reset, 115200 baud with 8 data bits, 1 stop bit and no parity,
        /// flow control, receive purge, 2 ms latency timer, 16384-byte USB transfer size, then the
        /// module reset.
        /// </summary>
        protected virtual bool InitFTDI()
        {
            if (_ftdi.ResetDevice() != FTDI.FT_STATUS.FT_OK)
            {
                return false;
            }
            if (_ftdi.SetBaudRate(115200u) != FTDI.FT_STATUS.FT_OK)
            {
                return false;
            }
            if (_ftdi.SetDataCharacteristics(FTDI.FT_DATA_BITS.FT_BITS_8, FTDI.FT_STOP_BITS.FT_STOP_BITS_1, FTDI.FT_PARITY.FT_PARITY_NONE) != FTDI.FT_STATUS.FT_OK)
            {
                return false;
            }
            // RTS/CTS hardware flow control.
            if (_ftdi.SetFlowControl(FTDI.FT_FLOW_CONTROL.FT_FLOW_RTS_CTS, 0, 0) != FTDI.FT_STATUS.FT_OK)
            {
                return false;
            }
            // Purges the receive buffer, dropping bytes from before configuration so the parser
            // starts clean.
            if (_ftdi.Purge(FTDI.FT_PURGE.FT_PURGE_RX) != FTDI.FT_STATUS.FT_OK)
            {
                return false;
            }
            if (_ftdi.SetLatency(2) != FTDI.FT_STATUS.FT_OK)
            {
                return false;
            }
            if (_ftdi.InTransferSize(16384u) != FTDI.FT_STATUS.FT_OK)
            {
                return false;
            }
            if (!ResetBTModule())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Issues two SetBitMode calls in this order; their statuses are not inspected, so the
        /// method returns true whenever the calls do not throw.
        /// </summary>
        public bool ResetBTModule()
        {
            _ftdi.SetBitMode(16, 32);
            _ftdi.SetBitMode(17, 32);
            return true;
        }

        /// <summary>
        /// Yields 0 both when nothing is buffered and when the device is closed or the query fails,
        /// so callers cannot tell these apart.
        /// </summary>
        public uint DataAvailable()
        {
            if (_ftdi != null)
            {
                uint available = 0u;
                if (_ftdi.GetRxBytesAvailable(ref available) == FTDI.FT_STATUS.FT_OK)
                {
                    return available;
                }
            }
            return 0u;
        }

        public void PurgeRX()
        {
            if (_ftdi != null)
            {
                _ftdi.Purge(FTDI.FT_PURGE.FT_PURGE_RX);
            }
        }

        public bool Read(byte[] buffer, uint bytesToRead, ref uint bytesRead)
        {
            if (endpoint == -1)
            {
                return false;
            }
            return true;
        }

        public bool Write(byte[] buffer, int bytesToWrite, ref uint bytesWritten)
        {
            return false;
        }

        /// <summary>
        /// Re-enumerates devices and reports whether one with this instance's serial number is
        /// still attached. Unlike LookupDongle it ignores the USB IDs; with zero devices the list
        /// is empty and the result is false.
        /// </summary>
        public bool CheckHardware()
        {
            FTDI ftdi = new FTDI();
            uint deviceCount = 0u;
            if (ftdi.GetNumberOfDevices(ref deviceCount) == FTDI.FT_STATUS.FT_OK)
            {
                FTDI.FT_DEVICE_INFO_NODE[] deviceList = new FTDI.FT_DEVICE_INFO_NODE[deviceCount];
                if (ftdi.GetDeviceList(deviceList) == FTDI.FT_STATUS.FT_OK)
                {
                    foreach (FTDI.FT_DEVICE_INFO_NODE deviceInfo in deviceList)
                    {
                        if (deviceInfo.SerialNumber == _ftdiSerialNo)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The command is written later by the receive thread; no caller waits on its response.
        /// </summary>
        public void BGAPISend(BGAPIFrame frame)
        {
            lock (cmdQueue)
            {
                cmdQueue.Enqueue(new BGAPICmd(frame));
            }
        }

        /// <summary>
        /// Blocks the caller until the receive thread matches a response to this command or the
        /// timeout passes; a timeout of zero or less becomes 1000 ms. On timeout the command is
        /// flagged Expired and null is returned, and the receive thread later drops it from the
        /// wait list.
        /// </summary>
        public BGAPIFrame BGAPISendAndWait(BGAPIFrame frame, int timeout_ms)
        {
            BGAPICmd cmd = new BGAPICmd(frame);
            lock (cmdQueue)
            {
                cmdQueue.Enqueue(cmd);
            }
            if (cmd.ResponseEvent.WaitOne(timeout_ms > 0 ? timeout_ms : 1000))
            {
                return cmd.Response;
            }
            cmd.Expired = true;
            return null;
        }

        private void OnEvent(BGAPIFrame frame)
        {
            if (EventMsg != null)
            {
                EventMsg(this, new EventMsgArgs(frame));
            }
        }

        private void OnResponse(BGAPIFrame frame)
        {
            // Takes the first waiting command whose frame Equals the response, so when several
            // compare equal they are answered in the order they were written.
            BGAPICmd cmd = responseWaitList.Where((BGAPICmd f) => f.Command.Equals(frame)).FirstOrDefault();
            if (cmd != null)
            {
                // Response is stored before the event is set, so the caller woken in
                // BGAPISendAndWait finds it filled in.
                lock (cmd)
                {
                    cmd.Response = frame;
                    if (cmd.ResponseEvent != null)
                    {
                        cmd.ResponseEvent.Set();
                    }
                    responseWaitList.Remove(cmd);
                }
            }
            // Expired entries are removed after every response; ToList takes a snapshot so the
            // list is not changed while it is enumerated.
            foreach (BGAPICmd item in responseWaitList.Where((BGAPICmd f) => f.Expired).ToList())
            {
                responseWaitList.Remove(item);
            }
        }

        private void RxThreadMethod()
        {
            BGAPIParser parser = new BGAPIParser();
            // Commands queued before the thread starts are discarded, and a caller waiting on one
            // of them times out.
            lock (cmdQueue)
            {
                cmdQueue.Clear();
            }
            while (!exitRxThread)
            {
                // Each pass writes at most one queued command, so a burst of sends goes out one
                // per iteration, interleaved with reads.
                BGAPICmd cmd = null;
                lock (cmdQueue)
                {
                    if (cmdQueue.Count > 0)
                    {
                        cmd = cmdQueue.Dequeue();
                    }
                }
                if (cmd != null)
                {
                    uint written = 0u;
                    _ftdi.Write(cmd.Command.Data, cmd.Command.Data.Length, ref written);
                    responseWaitList.Add(cmd);
                }

                uint available = 0u;
                if (_ftdi.GetRxBytesAvailable(ref available) == FTDI.FT_STATUS.FT_OK && available > 0)
                {
                    // Reads exactly the reported count and feeds it byte by byte; the parser lives
                    // as long as the thread, so a frame split across reads is still assembled.
                    byte[] buffer = new byte[available];
                    uint bytesRead = 0u;
                    _ftdi.Read(buffer, available, ref bytesRead);
                    for (int j = 0; j < bytesRead; j++)
                    {
                        BGAPIFrame frame = parser.Add(buffer[j]);
                        if (frame != null)
                        {
                            // Frames with HiLen 160 are treated as events; every other parsed
                            // frame is treated as a response to a pending command.
                            if (frame.HiLen == 160)
                            {
                                OnEvent(frame);
                            }
                            else
                            {
                                OnResponse(frame);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends the connect command and waits up to 5 s; returns false on timeout or a nonzero
        /// result, otherwise stores the endpoint from the response.
        /// </summary>
        public bool BTConnectSPP(byte[] macAddress)
        {

            if (endpoint > -1)
            {
                throw new Exception("Connection already open");
            }
            // Payload layout: bytes 0–5 hold a six-byte address in reversed order, byte 6 is zero
            // and bytes 7–9 the fixed three-byte tail; Array.Copy requires the address to be at
            // most ten bytes.
            byte[] payload = new byte[10];
            Array.Copy(macAddress.Reverse().ToArray(), payload, macAddress.Length);
            payload[6] = 0;
            Array.Copy(new byte[3] { 2, 1, 17 }, 0, payload, 7, 3);

            var bgCommand = new BGAPIFrame(32, 4, 0, payload);

            BGAPIFrame response = BGAPISendAndWait(bgCommand, 5000);
            if (response == null)
            {
                return false;
            }
            // The first two payload bytes are read as a 16-bit result; any nonzero value counts as
            // failure.
            if (BitConverter.ToInt16(response.Payload, 0) != 0)
            {
                return false;
            }
            // Payload byte 3 becomes the endpoint used by BTDisconnect.
            endpoint = response.Payload[3];
            return true;
        }

        /// <summary>
        /// Waits up to 2 s for the response but clears endpoint whether or not one arrives.
        /// </summary>
        public void BTDisconnect()
        {
            if (endpoint > -1)
            {
                BGAPISendAndWait(new BGAPIFrame(32, 11, 2, new byte[1] { (byte)endpoint }), 2000);
                endpoint = -1;
            }
        }

        public bool DiscoveryInProgress
        {
            get
            {
                return discoveryInProgress;
            }
        }

        /// <summary>
        /// Marks discovery as running and resets discoveryDone before queuing the work item, which
        /// clears the flag and sets the event when it runs on the thread pool.
        /// </summary>
        public virtual void StartDiscovery(int timeout_secs, DiscoveryCallbackDel callback)
        {
            SetDiscoverySettings(timeout_secs);
            stopDiscovery = false;
            discoveryInProgress = true;
            discoveryDone.Reset();
            ThreadPool.QueueUserWorkItem((object obj) =>
            {
                discoveryInProgress = false;
                discoveryDone.Set();
            });

        }

        /// <summary>
        /// Requests a stop, then blocks until the work item from StartDiscovery has set
        /// discoveryDone.
        /// </summary>
        public void StopDiscovery()
        {
            stopDiscovery = true;
            discoveryDone.WaitOne();
        }

        public void SetDiscoverySettings(int timeout_secs)
        {
        }

        public string GetMacAddress()
        {
            return string.Empty;
        }

        public string GetHwAndFirmwareInfo()
        {
            return "";
        }

        public bool GetTXPower(out int le, out int cb) {
            le = 0;
            cb = 0;
            return false;
        }

        public bool SetTXPower(int le, int cb) {
            return false;
        }
    }
}
