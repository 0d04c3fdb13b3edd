using Valvorix.HIDProtocol.Core;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Valvorix.UsbLibrary
{
        /// <summary>
        /// Link state lives in currMode: IsConnected and IsDiscoveryRunning read it, and Connect
        /// and Discovery both require CMD, so a connection and a discovery never run at the same
        /// time.
        /// </summary>
        public class LairdDongle : IBTHostDevice, IDisposable, IHasProductInfo
        {
                private ProductInfo productInfo;
                private ITransport transp;
                private ITransport dataModeTransp;
                private bool transportOwner;
                private bool isOpen;

                // Operational mode
                private enum Mode
                {
                        INTERACTIVE,
                        CMD,
                        DATA,
                        IN_DISCOVERY
                };
                private Mode currMode = Mode.CMD;

                public const int DFL_CONNECT_RETRIES = 3;
                /// <summary>
                /// Connect timeout in ms
                /// </summary>
                public const int DFL_CONNECT_TIMEOUT_MS = 5000;
                /// <summary>
                /// Same value as DFL_CONNECT_RETRIES. It counts retries after the first attempt, so
                /// 3 means up to 4 ATDM commands.
                /// </summary>
                public int ConnectRetries { get; set; } = DFL_CONNECT_RETRIES;
                public int ConnectTimeout { get; set; } = DFL_CONNECT_TIMEOUT_MS;

                private string connectedToAddr = string.Empty;
                private string dongleMacAddr = string.Empty;

                public ProductInfo ProductInfo => productInfo;
                public bool IsOpen { get { return isOpen; } }
                public bool IsDiscoveryRunning => currMode == Mode.IN_DISCOVERY;
                public bool IsConnected => currMode == Mode.DATA;
                public string MacAddress { get { return dongleMacAddr; } }
                public string RemoteMacAddress { get { return connectedToAddr; } }
                public ITransport Transport { get { return transp; } }
                public ITransport RemoteDeviceTransport { get { return dataModeTransp; } }
                private ATCmdHandler discoveryATCmdHandler;
                private int disconnectIdx;
                private CancellationTokenSource discoveryCts;

                #region Events
                /// <summary>
                /// Device detected
                /// </summary>
                public event EventHandler<BTDiscoveryEventArgs> DeviceDiscovered;

                /// <summary>
                /// Discovery finished
                /// </summary>
                public event EventHandler<EventArgs> DiscoveryFinished;

                /// <summary>
                /// Connected
                /// </summary>
                public event EventHandler<EventArgs> Connected;

                /// <summary>
                /// Disconnected
                /// </summary>
                public event EventHandler<EventArgs> Disconnected;
                #endregion Events

                #region Object lifetime
                /// <summary>
                /// Initiailize a new dongle object and (optionally) take ownership of a transport.
                /// If ownership is taken, the user should never call transport APIs (this removes ambiguity)
                /// </summary>
                /// <param name="transport">Transport object for dongle communication</param>
                /// <param name="takeTransportOwnership">Ownership of the transport</param> 
                /// <param name="prodInfo">Optional product information</param>
                public LairdDongle(ITransport transport, bool takeTransportOwnership = true, ProductInfo prodInfo = null)
                {
                        productInfo = prodInfo ?? ProductInfo.Empty;
                        transp = transport;
                        transportOwner = takeTransportOwnership;
                        // The data-mode transport is given this instance, so it shares the
                        // dongle's transport and state.
                        dataModeTransp = new BTDongleDataModeTransport(this);
                }

                ~LairdDongle()
                {
                        Dispose(false);
                }

                public void Dispose()
                {
                        Dispose(true);
                        GC.SuppressFinalize(this);
                }

                /// <summary>
                /// Dispose of class instance
                /// </summary>
                /// <param name="disposing">if true, expilicitly called by user, else automatically by GC</param>
                protected virtual void Dispose(bool disposing)
                {
                        try
                        {
                                // Close exceptions are swallowed so that an owned transport is
                                // still disposed below.
                                Close();
                        }
                        catch (Exception)
                        {
                        }

                        if (transportOwner)
                        {
                                transp.Dispose();
                        }
                }
                #endregion Object lifetime

                #region Public APIs
                /// <summary>
                /// Open the dongle for communication. 
                /// Transport ownership transfers to this instance, so the same transport object cannot be used elsewhere
                /// </summary>
                public Task Open()
                {
                        if (isOpen)
                        {
                                return Task.CompletedTask;
                        }
                        
                        // A transport that is not owned is never opened here, so the caller must
                        // open it before calling Open.
                        if (transportOwner && !transp.IsOpen)
                        {
                                transp.Open();
                        }
                        // Reset puts the mode back to CMD, so TestComm uses the plain "AT" check
                        // even if the dongle was left in interactive mode.
                        Reset();
                        if (!TestComm())
                        {
                                throw new Exception("No communication to dongle");
                        }
                        ReadMacAddress();
                        // isOpen is set only after the MAC address is read, so after any failure a
                        // later Open repeats the whole sequence.
                        isOpen = true;
                        return Task.CompletedTask;
                }

                /// <summary>
                /// Close the dongle. If owning the transport, closes the transport object
                /// </summary>
                public Task Close()
                {
                        if (!isOpen)
                        {
                                return Task.CompletedTask;
                        }

                        // Any link is dropped first so the dongle is back in CMD mode before an
                        // owned transport is closed.
                        Disconnect();

                        if (transportOwner && transp.IsOpen)
                        {
                                transp.Close();
                        }
                        isOpen = false;
                        return Task.CompletedTask;
                }

                /// <summary>
                /// Start a transparent UART remote connection
                /// </summary>
                /// <param name="macAddress">MAC address of the remote device</param>
                /// <returns>True if connected successfully</returns>
                public Task<bool> Connect(string macAddress)
                {
                        if (IsConnected)
                        {
                                throw new LairdDongleException("Already connected");
                        }

                        if (currMode != Mode.CMD)
                        {
                                throw new LairdDongleException("Cannot establish a connection in current mode");
                        }

                        bool ret = false;
                        int state = 0;
                        // An empty address sends ATDML. Any other value, as given, sends "ATDM,"
                        // followed by the address.
                        string connectCmd = macAddress != string.Empty ? "ATDM," + macAddress : "ATDML";
                        ATCmdHandler.ResponseLineReceived connRspHandler = (string line) =>
                        {
                                // DONE lines are ignored and do not advance the state.
                                if (line.StartsWith("DONE"))
                                {
                                        return false;
                                }
                                // The expected sequence is OK, then a CONNECT line, then an SPP
                                // line whose third comma field is "1". Other lines do not move the
                                // state. Returning true ends the wait as a success.
                                switch (state)
                                {
                                        case 0:
                                                if (line == "OK")
                                                {
                                                        state++;
                                                }
                                                break;
                                        case 1:
                                                if (line.StartsWith("CONNECT"))
                                                {
                                                        state++;
                                                }
                                                break;
                                        case 2:
                                                if (line.StartsWith("SPP"))
                                                {
                                                        // A limit of 3 keeps any commas after the second one
                                                        // inside the third field.
                                                        string[] elements = line.Split(new char[] { ',' }, 3);
                                                        if (elements[2] == "1")
                                                        {
                                                                currMode = Mode.DATA;
                                                                connectedToAddr = macAddress;
                                                                return true;
                                                        }
                                                }
                                                break;
                                }
                                return false;
                        };

                        // Try for connectRetries times to connect
                        int retries = ConnectRetries;
                        // The post-decrement makes this loop run ConnectRetries + 1 times. With 3
                        // it tries at retries = 3, 2, 1 and 0. The state captured by the handler
                        // is not reset between attempts.
                        while (!ret && retries-- >= 0)
                        {
                                ret = new ATCmdHandler(transp)
                                .SetResponseHandler(connRspHandler, "\r\n")
                                .ExecCmd(connectCmd)
                                .WaitFor(ConnectTimeout)
                                .Result();
                        }

                        if (ret)
                        {
                                // Subscribed only after a link is up, and removed in
                                // HandleDisconnect, so the disconnect detection runs only while in
                                // DATA mode.
                                transp.DataReceived += Transp_DataReceived;
                                Connected?.Invoke(this, EventArgs.Empty);
                        }
                        return Task.FromResult(ret);
                }

                /// <summary>
                /// Close a transparent UART remote connection
                /// </summary>
                public Task Disconnect()
                {
                        if (IsConnected)
                        {
                                // Unsubscribed first, so a remote disconnect notice during the
                                // break is not handled a second time. The serial break brings the
                                // dongle out of data mode, and Reset sets CMD before the event
                                // fires.
                                transp.DataReceived -= Transp_DataReceived;
                                Reset();
                                HandleDisconnect();
                        }
                        return Task.CompletedTask;
                }

                /// <summary>
                /// Disconnect handling procedures
                /// </summary>
                private void HandleDisconnect()
                {
                        transp.DataReceived -= Transp_DataReceived;
                        connectedToAddr = string.Empty;
                        currMode = Mode.CMD;
                        Disconnected?.Invoke(this, EventArgs.Empty);
                }

                /// <summary>
                /// Parse data coming from the dongle.
                /// This method is used to detect dongle disconnection from remote
                /// </summary>
                private void Transp_DataReceived(object sender, TransportDataReceivedEventArgs e)
                {
                        if (IsConnected)
                        {
                                // disconnectIdx is passed by ref so the match progress can carry
                                // over from one received chunk to the next.
                                if (ValvorixDongleShared.CheckDisconnectString(ref disconnectIdx, e.Data))
                                {
                                        HandleDisconnect();
                                }
                        }
                }

                public string GetHwAndFirmwareInfo()
                {
                        return string.Empty;
                }
                #endregion Public APIs
                /// <summary>
                /// Runs a device discovery
                /// </summary>
                /// <param name="timeout">Device discovery timeout</param>
                /// <param name="filter">Optional filter function</param>
                public async Task Discovery(TimeSpan timeout, IBTDiscoveryFilter filter = null)
                {
                        if (IsDiscoveryRunning)
                        {
                                throw new LairdDongleException("Discovery already running");
                        }

                        if (currMode != Mode.CMD)
                        {
                                throw new LairdDongleException("Cannot run discovery in current mode");
                        }

                        // The mode is set before any command is sent, so a second call made while
                        // this one waits is rejected.
                        currMode = Mode.IN_DISCOVERY;

                        // The timeout is sent in steps of 1.28 s, truncated. For example, 10 s
                        // gives 7, and a result of 0 becomes 1. Anything above 48 is capped at 48,
                        // which is about 61 s.
                        int scans = (int)(timeout.TotalSeconds / 1.28);
                        if (scans == 0)
                        {
                                scans = 1;
                        }
                        else if (scans > 48)
                        {
                                scans = 48;
                        }
                        new ATCmdHandler(transp)
                                .SetResponseHandler(ResponseIsOK, "\r\n")
                                .ExecCmd("ATSDIT," + scans.ToString())
                                .WaitFor(1000);
                        // With a maximum count of 1 the semaphore can be released only once. The
                        // completion callback releases it, and then Discovery returns.
                        SemaphoreSlim discoveryDoneSem = new SemaphoreSlim(0, 1);
                        // Cancellation token is an additional guard against threading issues around the semaphore
                        discoveryCts = new CancellationTokenSource();

                        // On the dongle's end of discovery this callback puts the mode back to CMD
                        // before raising DiscoveryFinished, so handlers can start a new discovery
                        // or a connect.
                        ATCmdHandler.ResponseLineReceived discoveryResponseHandler = ValvorixDongleShared.GetDiscoveryResponseHandler(
                                filter,
                                DeviceDiscovered, (object s, EventArgs e) =>
                                {
                                        currMode = Mode.CMD;
                                        DiscoveryFinished?.Invoke(s, e);
                                        discoveryDoneSem.Release();
                                });
                        discoveryATCmdHandler = new ATCmdHandler(transp).SetResponseHandler(discoveryResponseHandler, "\r\n")
                                .ExecCmd("ATDI");
                        try
                        {
                                // This await also ends when StopDiscovery cancels the token, so
                                // Discovery always returns after a stop.
                                await discoveryDoneSem.WaitAsync(discoveryCts.Token);
                        }
                        catch (OperationCanceledException)
                        {
                                //Task cancelled, ignore as ATCmdHandler already down below called Abort()
                        }
                }

                /// <summary>
                /// Stop a running discovery
                /// </summary>
                public void StopDiscovery()
                {
                        if (IsDiscoveryRunning)
                        {
                                // The handler is aborted before ATDC is sent, so ATDC's reply is
                                // not also fed to the discovery handler.
                                discoveryATCmdHandler.Abort();
                                discoveryATCmdHandler = null;
                                new ATCmdHandler(transp)
                                        .SetResponseHandler(ResponseIsOK, "\r\n")
                                        .ExecCmd("ATDC")
                                        .WaitFor(1000);

                                // Here the event is raised by StopDiscovery itself and not by the
                                // discovery callback.
                                currMode = Mode.CMD;
                                DiscoveryFinished?.Invoke(this, EventArgs.Empty);
                                discoveryCts.Cancel();   // Second guard against any potential race around the discovery semaphore
                        }
                }

                /// <summary>
                /// Check ability to communicate with the dongle
                /// </summary>
                public bool TestComm()
                {
                        // DATA and IN_DISCOVERY throw because the link or the scan owns the
                        // transport's response stream.
                        switch (currMode)
                        {
                                case Mode.INTERACTIVE:
                                        // Interactive mode requires different terminator characters
                                        return TestCommInteractive();
                                case Mode.CMD:
                                        return TestCommSmartbasic();
                                default:
                                        throw new LairdDongleException("Cannot test communication in current mode");
                        }
                }

                /// <summary>
                /// Send a serial break, which is used to wake up the dongle
                /// </summary>
                public void Reset()
                {
                        // The break is skipped in interactive mode and on non-serial transports,
                        // but the mode is set to CMD in every case.
                        if (currMode != Mode.INTERACTIVE && transp is ISerialTransport)
                        {
                                ISerialTransport sertp = transp as ISerialTransport;
                                sertp.SerialBreak(true);
                                // Each phase blocks the calling thread for 250 ms, so a Reset with
                                // a serial transport takes about 0.5 s.
                                Thread.Sleep(250);
                                sertp.SerialBreak(false);
                                Thread.Sleep(250);
                        }

                        currMode = Mode.CMD;
                }

                /// <summary>
                /// Exit smartbasic autorun and reset to interactive mode
                /// </summary>
                public void ResetToInteractiveMode()
                {
                        if (transp is LairdDongleTransport)
                        {
                                (transp as LairdDongleTransport).ExitAutorun();
                                currMode = Mode.INTERACTIVE;
                        } else {
                                throw new LairdDongleException("Transport object must be of type LairdDongleTransport to exit autorun");
                        }
                }

                /// <summary>
                /// Download a file to the dongle. Dongle must be in interactive mode.
                /// </summary>
                /// <param name="filePath">Path of the file to download</param>
                public void DownloadFile(string filePath)
                {
                        // Response for a non-empty line is "\n00"
                        ATCmdHandler.ResponseLineReceived filerw_rsp_handler = (string line) =>
                        {
                                return line == "\n00";
                        };
                        ATCmdHandler ch = new ATCmdHandler(transp).SetResponseHandler(filerw_rsp_handler, "\r");

                        // The name is cut at the first dot, so "app.v2.sb" is stored as "app".
                        string fileName = Path.GetFileNameWithoutExtension(filePath).Split(new char[] { '.' }, 2)[0];
                        using (FileStream sourceStream = File.OpenRead(filePath))
                        {
                                // Step order: delete, open for write, write, close. Each failed
                                // step throws, and the steps after it are not sent.
                                ch.ExecCmd("AT+DEL \"" + fileName + "\"").WaitFor(1000).ThrowIfFailed();
                                ch.ExecCmd("AT+FOW \"" + fileName + "\"").WaitFor(1000).ThrowIfFailed();

                                using (BinaryReader br = new BinaryReader(sourceStream))
                                {
                                        while (br.BaseStream.Position < br.BaseStream.Length)
                                        {
                                                // The data is sent in 20-byte chunks as 40 hex
                                                // characters. A 45-byte file is sent as 20, 20 and 5
                                                // bytes, and an empty file sends no AT+FWRH.
                                                string hexval = BitConverter.ToString(br.ReadBytes(20)).Replace("-", "");
                                                ch.ExecCmd("AT+FWRH \"" + hexval + "\"").WaitFor(1000).ThrowIfFailed();
                                        }
                                }

                                ch.ExecCmd("AT+FCL").WaitFor(1000).ThrowIfFailed();
                        }
                }

                /// <summary>
                /// Checks whether a response line is an OK
                /// </summary>
                /// <param name="line">Received response from the dongle (deciframed, terminated to starting \r and terminated/prefixed by \n)</param>
                /// <returns>End of response</returns>
                protected bool ResponseIsOK(string line)
                {
                        return (line == "OK");
                }

                /// <summary>
                /// Test comm with command to device with interactive mode set
                /// </summary>
                /// <returns>True on test passed</returns>
                private bool TestCommInteractive()
                {
                        // Response for a non-empty line is "\n00"
                        ATCmdHandler.ResponseLineReceived filerw_rsp_handler = (string line) =>
                        {
                                return line == "\n00";
                        };
                        ATCmdHandler ch = new ATCmdHandler(transp).SetResponseHandler(filerw_rsp_handler, "\r");
                        // Sends a bare line ending and expects "\n00", using "\r" as the line
                        // terminator.
                        return ch.ExecCmd("\r\n").WaitFor(1000).Result();
                }

                /// <summary>
                /// Test comm with an "AT" command to the dongle with smartbasic set
                /// </summary>
                /// <returns>True on test passed</returns>
                private bool TestCommSmartbasic()
                {
                        return new ATCmdHandler(transp).SetResponseHandler(ResponseIsOK, "\r\n")
                                .ExecCmd("AT").WaitFor(1000).Result();
                }

                /// <summary>
                /// Read dongle MAC address
                /// </summary>
                private void ReadMacAddress()
                {
                        // Called during Open, so MacAddress stays empty until Open has succeeded.
                        dongleMacAddr = ValvorixDongleShared.GetMacAddress(transp);
                }
        }
}
