/*
 * Drives a serial Bluetooth dongle with AT commands sent over an ITransport. Each exchange builds
 * a fresh ATCmdHandler with a line-matching predicate and a timeout. A private Mode field tracks
 * the dongle state: CMD after reset, IN_DISCOVERY while scanning, DATA or DATA_BLE once connected
 * and REMOTE_CMD after remote command mode, and the public state properties read it. Open must run
 * first: it resets the module, turns off flash configuration, reads the MAC and only then
 * subscribes to incoming data to detect disconnects. Discovery leaves a handler listening and
 * reports results and completion through events, while connected traffic goes through the
 * data-mode transport wrapper.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Valvorix.HIDProtocol.Core;


namespace Valvorix.UsbLibrary
{
    /// <summary>
    /// Payload for a send event; the constructor keeps the array reference it is given, so later
    /// changes to the caller's array show through.
    /// </summary>
    public class DataSendEventArgs : EventArgs
    {
        public readonly byte[] data;
        public DataSendEventArgs(byte[] data)
        {
            this.data = data;
        }
    }

    /// <summary>
    /// Payload for a receive event; like the send variant, it holds the caller's array by
    /// reference.
    /// </summary>
    public class DataReceivedEventArgs : EventArgs
    {
        public readonly byte[] data;
        public DataReceivedEventArgs(byte[] data)
        {
            this.data = data;
        }
    }

    public class BlueradioDongle : IBTHostDevice, IDisposable, IHasProductInfo
    {
        //================================================
        // begin BlueradioDongle public API

        public ProductInfo ProductInfo
        {
            get { return productInfo; }
        }

        /// <summary>
        /// No I/O happens here. A null prodInfo falls back to ProductInfo.Empty, so ProductInfo
        /// never returns null. The ownership flag decides whether Open and Close also open and
        /// close the transport.
        /// </summary>
        public BlueradioDongle(ITransport transport, bool takeTransportOwnership = true, ProductInfo prodInfo = null)
        {
            productInfo = prodInfo != null ? prodInfo : ProductInfo.Empty;
            transp = transport;
            transportOwner = takeTransportOwnership;
            // The data-mode wrapper is created once and bound to this dongle for its whole life.
            dataModeTransp = new BTDongleDataModeTransport(this);
        }

        /// <summary>
        /// Passes false so the finalizer skips Close and sends no commands.
        /// </summary>
        ~BlueradioDongle()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only Dispose runs Close; the finalizer must not talk to the dongle through managed
        /// objects.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (disposing)
                Close();
        }

        protected virtual void CallDeviceDiscovered(BTDiscoveryEventArgs args)
        {
        }


        /// <summary>
        /// Open does its work synchronously and hands back an already-completed task; a second call
        /// on an open dongle does nothing.
        /// </summary>
        public Task Open()
        {
            if (isOpen)
                return Task.CompletedTask; // already open!

            // A transport the caller kept ownership of must already be open; only an owned one is
            // opened here.
            if (transportOwner && !transp.IsOpen)
                transp.Open();

            // If Reset throws, isOpen stays false, the handler is not yet subscribed and an owned
            // transport is closed again. The order sets CMD mode before the queries that depend on it.
            try
            {
                Reset();
                SetFlashConfiguration(false);
                dongleMacAddr = GetMacAddress();
            }
            catch
            {
                if (transportOwner && transp.IsOpen)
                    transp.Close();
                throw;
            }

            // Disconnect detection is hooked up only after setup succeeded, so reset traffic is
            // never scanned for disconnect strings.
            transp.DataReceived += Transp_DataReceived;
            isOpen = true;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Closing from command mode goes through BTDisconnect, which hard-resets the dongle and
        /// can wait up to 5 seconds for it to answer again.
        /// </summary>
        public virtual Task Close()
        {
            if (!isOpen)
                return Task.CompletedTask; // already closed!

            Disconnect(); // autoDisconnect

            transp.DataReceived -= Transp_DataReceived;
            if (transportOwner && transp.IsOpen)
                transp.Close();

            isOpen = false;
            return Task.CompletedTask;
        }

        public Boolean IsOpen
        {
            get { return isOpen; }
        }


        public Boolean IsDiscoveryRunning
        {
            // Discovery state is nothing more than the current mode, so it ends as soon as the
            // mode leaves IN_DISCOVERY.
            get { return currMode == Mode.IN_DISCOVERY; }
        }

        // end discovery API
        //================================================


        //================================================
        // begin connection API

        public Boolean IsConnected
        {
            // Both a classic SPP link and a BLE link count as connected; REMOTE_CMD does not.
            get { return currMode == Mode.DATA || currMode == Mode.DATA_BLE; }
        }

        public String MacAddress
        {
            get { return dongleMacAddr; }
        }

        public String RemoteMacAddress
        {
            get { return connectedToAddr; }
        }

        public ITransport Transport { get { return transp; } }

        /// <summary>
        /// Traffic for the connected remote device goes through this wrapper rather than the raw
        /// command transport.
        /// </summary>
        public ITransport RemoteDeviceTransport { get { return dataModeTransp; } }

        /// <summary>
        /// Each event starts with an empty handler, so it always has at least one subscriber.
        /// </summary>
        public event EventHandler<BTDiscoveryEventArgs> DeviceDiscovered = (a, b) => { };
        public event EventHandler<EventArgs> DiscoveryFinished = (a, b) => { };
        public event EventHandler<EventArgs> Connected = (a, b) => { };
        public event EventHandler<EventArgs> Disconnected = (a, b) => { };


        /// <summary>
        /// Set on a successful connect and not cleared by HandleDisconnect, so it still holds the
        /// last remote address after a disconnect.
        /// </summary>
        private String connectedToAddr = String.Empty;
        private String dongleMacAddr = String.Empty;


        /// <summary>
        /// Used connection will be LE GATT
        /// </summary>
        public Boolean UseBLE { get; set; }

        /// <summary>
        /// Last BLE connection ID as returned in the most recent connect CONNECT (command data) response
        /// </summary>
        public Int32 LastBLEConnID
        { get { return lastBLEConnID; } }

        /// <summary>
        /// -1 means no CONNECT line has been parsed; BTConnectBLE resets it before each attempt.
        /// </summary>
        private Int32 lastBLEConnID = -1;

        // end BlueradioDongle public API
        //================================================

        //================================================
        // Begin local implementation

        /// <summary>
        /// Connect to a remote device
        /// </summary>
        /// <param name="macAddress"></param>
        private Boolean BTConnectSPP(String macAddress)
        {
            // An empty MAC sends ATDML instead of "ATDM,<mac>". On success within 10 seconds the
            // mode becomes DATA and Connected is raised. On failure the mode and the stored
            // address are left unchanged.
            ATCmdHandler handler = new ATCmdHandler(transp);

            String command = macAddress != String.Empty ? "ATDM," + macAddress : "ATDML";

            bool success = handler.SetResponseHandler(ValvorixDongleShared.GetConnectResponseHandler(), "\r\n").ExecCmd(command).WaitFor(10000).Result();
            if (success)
            {
                currMode = Mode.DATA;
                connectedToAddr = macAddress;
                Connected?.Invoke(this, EventArgs.Empty);
            }
            return success;
        }

        /// <summary>
        /// Connect to a remote device over BLE
        /// </summary>
        /// <param name="macAddress"></param>
        private Boolean BTConnectBLE(String macAddress)
        {
            ATCmdHandler handler = new ATCmdHandler(transp);

            lastBLEConnID = -1;
            // Replies look like "CONNECT,<id>,..." and are split into at most three parts. For
            // "CONNECT,2,x,y", for example, the id is 2. The WaitFor result is ignored; success is
            // judged only by whether an id was parsed within 30 seconds.
            handler.SetResponseHandler((line) =>
            {
                if (line.StartsWith("CONNECT"))
                {
                    String[] items = line.Split(new char[] { ',' }, 3);
                    lastBLEConnID = Int32.Parse(items[1]);
                    return true;
                }
                return false;
            }, "\r\n").ExecCmd("ATDMLE," + macAddress + ",0").WaitFor(30000);
            if (lastBLEConnID == -1) // no CONNECT notifications arrived
                return false;

            currMode = Mode.DATA_BLE;
            connectedToAddr = macAddress;
            Connected?.Invoke(this, EventArgs.Empty);
            return true;
        }



        /// <summary>
        /// In CMD mode there is no link to hang up, so the module is hard-reset instead. Otherwise
        /// ATDH is sent and its reply goes unchecked. HandleDisconnect then changes the mode only
        /// if it was DATA or DATA_BLE.
        /// </summary>
        private void BTDisconnect()
        {
            if (currMode == Mode.CMD)
                ResetBTModule();
            else
                new ATCmdHandler(transp).SetResponseHandler(ValvorixDongleShared.ResponseIsOK, "\r\n").ExecCmd("ATDH").WaitFor(1000);
            HandleDisconnect();
        }

        /// <summary>
        /// Safe in all states of transmitter
        /// </summary>
        public void BTCancelOperations()
        {
            // Any mode other than CMD, including discovery and open connections, is handled by a
            // hard reset rather than by individual commands.
            if (currMode != Mode.CMD)
            {
                ResetBTModule();
                return;
            }

            StopDiscovery();
            // In command mode this sends ATDC and waits up to one second for OK; the outcome is
            // not returned.
            new ATCmdHandler(transp).SetResponseHandler(ValvorixDongleShared.ResponseIsOK, "\r\n").ExecCmd("ATDC").WaitFor(1000).Result();
        }


        /// <summary>
        /// Exit data mode, enter local command mode
        /// </summary>
        private Boolean BTSendEscapeSequence()
        {
            // The escape is tried only from classic DATA mode. On a DATA_BLE link, or without OK
            // within one second, it returns false and the mode stays as it was.
            if (currMode == Mode.DATA
                && new ATCmdHandler(transp).SetResponseHandler(ValvorixDongleShared.ResponseIsOK, "\r\n").ExecCmd("+++").WaitFor(1000).Result())
            {
                currMode = Mode.CMD;
                return true;
            }
            return false;
        }


        /// <summary>
        /// Exit data mode, enter remote command mode
        /// </summary>
        public Boolean BTRemoteCommandMode()
        {
            // If the escape fails, the mode is still DATA, so the CMD check below fails and the
            // method returns false.
            if (currMode == Mode.DATA)
                BTSendEscapeSequence();

            if (currMode == Mode.CMD)
            {
                Boolean success = new ATCmdHandler(transp).SetResponseHandler(
                    (line) =>
                    {
                        // Remote command mode counts as entered only when a reply line starting
                        // with "SPP," arrives within one second.
                        return line.StartsWith("SPP,");
                    }
                    , "\r\n").ExecCmd("ATMRC").WaitFor(1000).Result();

                if (success)
                {
                    currMode = Mode.REMOTE_CMD;
                }
                return success;
            }
            return false;
            
        }

        // end connection API
        //================================================


        //================================================
        // begin discovery API

        /// <summary>
        /// True while discovery is running
        /// </summary>
        public Boolean DiscoveryInProgress
        {
            get { return IsDiscoveryRunning; }
        }

        /// <summary>
        /// Throws if a scan is already running. The timeout is cut to whole seconds, so 2.9 s
        /// becomes 2. The method returns at once while the handler keeps listening.
        /// </summary>
        public Task Discovery(TimeSpan timeout, IBTDiscoveryFilter filter = null)
        {
            if (IsDiscoveryRunning)
                throw new BlueradioDongleException("Discovery already running");


            // The mode is set before the settings commands run, so IsDiscoveryRunning is already
            // true while they execute.
            currMode = Mode.IN_DISCOVERY;
            SetDiscoverySettings((Int32)timeout.TotalSeconds);

            // The handler is kept in a field without waiting on it. It forwards filtered results
            // to DeviceDiscovered and calls DiscoveryFinishedFromHandler at the end, which returns
            // the mode to CMD.
            discoveryATCmdHandler = (new ATCmdHandler(transp)
                .SetResponseHandler(ValvorixDongleShared.GetDiscoveryResponseHandler(filter, DeviceDiscovered, DiscoveryFinishedFromHandler), "\r\n")
                .ExecCmd(UseBLE ? "ATDILE" : "ATDI"));

            return Task.CompletedTask;
        }

        private void DiscoveryFinishedFromHandler(Object sender, EventArgs e)
        {
            DiscoveryHasFinished();
        }

        /// <summary>
        /// Shared end path for a scan that finishes by itself and for one stopped through
        /// StopDiscovery.
        /// </summary>
        private void DiscoveryHasFinished()
        {
            currMode = Mode.CMD;
            DiscoveryFinished?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Does nothing outside discovery. Otherwise it stops the listening handler and sends
        /// ATDC,0,1 without waiting for a reply. It then finishes like a normal scan, so
        /// DiscoveryFinished fires.
        /// </summary>
        public void StopDiscovery()
        {
            if (DiscoveryInProgress)
            {
                discoveryATCmdHandler.Abort();
                discoveryATCmdHandler = null;
                new ATCmdHandler(transp).ExecCmd("ATDC,0,1");
                DiscoveryHasFinished();
            }
        }

        private void SetDiscoverySettings(int timeout_secs)
        {
            // enable all BT modes
            // enable all BLE modes
            // enable BLE and BT (be exhaustive)
            if (UseBLE)
            {
                new ATCmdHandler(transp).SetResponseHandler(ValvorixDongleShared.ResponseIsOK, "\r\n").ExecCmd("ATSDIF,65535,1,1").WaitFor(1000);

                // enable scanning with some parameters; scan interval in ms
                const UInt16 defaultScanInterval = 10240;
                // Only timeouts from 2 to 60 seconds are used as the scan interval, so the value
                // fits in UInt16. For example, 5 s gives 5000 ms, while 0, 1 or 90 gives the
                // default 10240.
                UInt16 scanInterval = timeout_secs > 1 && timeout_secs < 61 ? (UInt16)(timeout_secs * 1000) : defaultScanInterval;
                // Only the BLE path gets the extra second, so a 5-second request sends a timeout
                // of 6 to the dongle; classic discovery keeps 5.
                timeout_secs++; // increase a service's timeout slightly so that BT and BLE discovery start at (more) the same time
                new ATCmdHandler(transp).SetResponseHandler(ValvorixDongleShared.ResponseIsOK, "\r\n").ExecCmd("ATSDITLE," + scanInterval.ToString() + ",16,16").WaitFor(1000);
            }
            else
            {
                new ATCmdHandler(transp).SetResponseHandler(ValvorixDongleShared.ResponseIsOK, "\r\n").ExecCmd("ATSDIF,65535,1,1").WaitFor(1000);
            }
            // The OK replies of the settings commands above are not checked; this timeout is sent
            // in both modes.
            ValvorixDongleShared.SetDiscoveryTimeout(transp, timeout_secs);
        }


        public String GetMacAddress()
        { return ValvorixDongleShared.GetMacAddress(transp); }

        public String GetHwAndFirmwareInfo()
        {
            // Gathers every reply line that is neither empty nor OK, each followed by a newline.
            // It stops at the first line containing "LMP: ", which is included. If nothing arrives
            // within one second, the result is an empty string.
            String returnValue = "";
            new ATCmdHandler(transp).SetResponseHandler((line) =>
            {
                if (line != "" && line != "OK")
                {
                    returnValue += line + Environment.NewLine;
                }
                return line.Contains("LMP: "); // not very nice
            }, "\r\n").ExecCmd("ATMI").WaitFor(1000);
            return returnValue;
        }

        // end discovery API
        //================================================

        //================================================
        // begin - EXPERIMENTAL - BT module power settings

        public Boolean SetTXPower(int le, int cb)
        {
            // Only the LE value is range-checked here, and an out-of-range value throws before any
            // command is sent; cb goes to the dongle as given.
            if (le < -23 || le > 10)
            { throw new Exception("Invalid TX LE power (-23..10)"); }

            if (le < -23 || le > 10)
            { throw new Exception("Invalid TX LE power (-23..10)"); }

            // For example, le 4 and cb -2 send "ATSPL,4,-2", and the result is whether OK arrived
            // within 500 ms.
            return new ATCmdHandler(transp).SetResponseHandler(ValvorixDongleShared.ResponseIsOK, "\r\n").ExecCmd("ATSPL," + le.ToString() + "," + cb.ToString()).WaitFor(500).Result();
        }

        public Boolean GetTXPower(out int le, out int cb)
        {
            int readLe = 0;
            int readCb = 0;
            // The wait ends at the first reply line of the form "a,b" where both parts parse as
            // integers; "4,-2", for example, gives le 4 and cb -2.
            Boolean success = new ATCmdHandler(transp).SetResponseHandler(
                (line) =>
                {
                    String[] items = line.Split(new char[] { ',' }, 2);
                    if (items.Length == 2)
                    {
                        return Int32.TryParse(items[0], out readLe) && Int32.TryParse(items[1], out readCb);
                    }
                    return false;
                }
                , "\r\n").ExecCmd("ATSPL?").WaitFor(500).Result();
            // A line that only partly parses still updates readLe or readCb, so the outputs are
            // meaningful only when the method returns true.
            le = readLe;
            cb = readCb;
            return success;
        }

        // end experimental - TX power
        //================================================

        //================================================
        // begin advanced options not to be used while in a connection

        public Boolean SetBaudrate(int baudrate)
        {
            int baudrateIdx;
            // Maps each supported rate to a dongle index from 3 to 10. An unsupported rate returns
            // false without sending anything; 115200, for example, sends "ATSUART,7,0,0,1".
            switch (baudrate)
            {
                case 9600:		baudrateIdx = 3; break;
                case 19200:		baudrateIdx = 4; break;
                case 38400:		baudrateIdx = 5; break;
                case 57600:		baudrateIdx = 6; break;
                case 115200:	baudrateIdx = 7; break;
                case 230400:	baudrateIdx = 8; break;
                case 460800:	baudrateIdx = 9; break;
                case 921600:	baudrateIdx = 10; break;
                default:        return false;
            }
            return new ATCmdHandler(transp).SetResponseHandler(ValvorixDongleShared.ResponseIsOK, "\r\n").ExecCmd("ATSUART," + baudrateIdx + ",0,0,1").WaitFor(500).Result();
        }



        // end advanced options
        //================================================



        /// <summary>
        /// Connect to a previously discovered device using its MAC address
        /// </summary>
        /// <param name="macAddress"></param>
        /// <returns>True on success</returns>
        public Task<Boolean> Connect(String macAddress)
        {
            // UseBLE is read at call time. The call blocks for up to 10 seconds (SPP) or 30
            // seconds (BLE) before returning an already-completed task.
            Boolean success = false;
            if (UseBLE)
            {
                success = BTConnectBLE(macAddress);
            }
            else
            {
                success = BTConnectSPP(macAddress);
            }
            return Task.FromResult<Boolean>(success);
        }

        /// <summary>
        /// Disconnect and return to local command mode
        /// </summary>
        public Task Disconnect()
        {
            BTDisconnect();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Hard-resets the dongle to a known state
        /// </summary>
        public void Reset()
        {
            (transp as BlueradioDongleTransport).ModuleReset();

            // The mode must be CMD before polling, because TestComm throws in any other mode.
            currMode = Mode.CMD;

            // Wait for response
            if (transp.IsOpen)
            {
                // Polls for up to 5 seconds and throws if the dongle never answers. With a closed
                // transport it skips the wait and does not throw.
                Stopwatch sw = Stopwatch.StartNew();
                Boolean gotResponse = false;
                while (sw.ElapsedMilliseconds < 5000 && !gotResponse)
                {
                    gotResponse = TestComm();
                }
                if (!gotResponse)
                    throw new BlueradioDongleException("No response from dongle after reset");
            }
        }

        public Boolean TestComm()
        {
            // Testing while scanning or connected throws instead of sending a command the dongle
            // would treat differently.
            if (currMode != Mode.CMD)
                throw new BlueradioDongleException("Not in command mode");
            return ValvorixDongleShared.TestComm(transp);
        }

        /// <summary>
        /// Returns true whenever Reset returns; a failed reset shows up as an exception instead.
        /// </summary>
        public Boolean ResetBTModule()
        { Reset(); return true; }


        public Boolean SetFlashConfiguration(Boolean enabled)
        {
            Boolean update = true;
            Boolean gotOK = false;
            String value = enabled ? "1" : "0";

            // The value is taken from the first non-empty line after a line containing OK. A value
            // that already matches enabled means no write is needed.
            new ATCmdHandler(transp).SetResponseHandler(
                (line) =>
                {
                    if (line != "")
                    {
                        if (gotOK == false)
                        {
                            if (line.Contains("OK"))
                                gotOK = true;
                        }
                        else
                        {
                            // For example, with enabled false the value is "0", and the replies
                            // "OK" then "0" clear update, so no ATSFC write is sent.
                            if (line == value)
                                update = false;
                            return true;
                        }
                    }
                    return false;
                }
                , "\r\n").ExecCmd("ATSFC?").WaitFor(500).Result();


            // The write is sent only when the value differs. So this returns false both when the
            // setting already matches and when the write is not acknowledged.
            return update && new ATCmdHandler(transp).SetResponseHandler(ValvorixDongleShared.ResponseIsOK, "\r\n").ExecCmd("ATSFC=" + value).WaitFor(500).Result();
        }

        public void PurgeRX()
        { transp.Flush(); }

        /// <summary>
        /// Scans incoming data only while connected. disconnectIdx is passed by reference so the
        /// checker can update it from one chunk to the next.
        /// </summary>
        private void Transp_DataReceived(Object sender, TransportDataReceivedEventArgs e)
        {
            if (IsConnected && ValvorixDongleShared.CheckDisconnectString(ref this.disconnectIdx, e.Data))
                HandleDisconnect();
        }

        private void HandleDisconnect()
        {
            // The mode guard means Disconnected is raised at most once per connection, even if
            // both BTDisconnect and a received disconnect string reach here.
            if (currMode == Mode.DATA || currMode == Mode.DATA_BLE)
            {
                currMode = Mode.CMD;
                Disconnected?.Invoke(this, EventArgs.Empty);
            }
        }



        // end local implementation
        //================================================




        //========================================
        // Begin local fields & methods

        ITransport transp;
        /// <summary>
        /// Wrapper handed out as RemoteDeviceTransport; transp remains the command channel.
        /// </summary>
        ITransport dataModeTransp;
        Boolean transportOwner;

        Boolean isOpen = false;

        /// <summary>
        /// CMD is the only mode in which TestComm and the CMD-mode branches run; the DATA modes
        /// count as connected.
        /// </summary>
        enum Mode
        {
            CMD,
            REMOTE_CMD,
            DATA,
            DATA_BLE,
            IN_DISCOVERY
        }
        /// <summary>
        /// Starts in CMD and is forced back to CMD by every hard reset.
        /// </summary>
        Mode currMode = Mode.CMD;

        /// <summary>
        /// Holds the listening discovery handler so StopDiscovery can abort it; StopDiscovery sets
        /// it back to null.
        /// </summary>
        ATCmdHandler discoveryATCmdHandler;

        int disconnectIdx = 0;
        /// <summary>
        /// Set only in the constructor and never null afterwards.
        /// </summary>
        private ProductInfo productInfo;
    }
    //========================================
}
