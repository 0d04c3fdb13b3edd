/*
 * Runs one AT command at a time over an ITransport and collects its ASCII reply. The caller chains
 * SetResponseHandler, ExecCmd and WaitFor, then reads GetResponse, Result or ThrowIfFailed.
 * ExecCmd subscribes to DataReceived, incoming text is split into lines for the response delegate,
 * and the first line the delegate accepts ends the command. CmdCompleted is the one exit for every
 * outcome: it clears the executing flag, stores the result, unsubscribes and releases WaitFor.
 */
using System;
using System.Threading;
using System.Text;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.UsbLibrary
{

    public class ATCmdException : Exception
    {
        public string ATCmd { get; private set; }

        /// <summary>
        /// An empty errMsg gives the default text; otherwise the command is appended, so errMsg "No
        /// reply" with cmd "AT" gives "No reply, cmd: AT".
        /// </summary>
        private static string BuildErrMsg(string cmd, string errMsg)
        {
            if (errMsg != "")
            {
                return errMsg + ", cmd: " + cmd;
            }
            else
            {
                return "AT command failed: " + cmd;
            }
        }

        public ATCmdException(string cmd, string errMsg = "", Exception innerException = null) : base(BuildErrMsg(cmd, errMsg), innerException)
        {
            ATCmd = cmd;
        }
    }

    public class ATCmdHandler
    {
        /// <summary>
        /// Starts signaled, so WaitFor returns at once if no command was started; ExecCmd resets it
        /// and CmdCompleted sets it.
        /// </summary>
        private readonly ManualResetEvent execCompletedEvt = new ManualResetEvent(true);

        private object syncObj = new object();
        private readonly ITransport transp;
        /// <summary>
        /// Guarded by syncObj. It stops ExecCmd from starting a second command, and it lets only
        /// the first CmdCompleted call take effect.
        /// </summary>
        private bool executing = false;
        private string fullResponse;
        private string lineBuffer;
        private string lastCmd;
        private string lineEndingChars = "\r\n";
        private ResponseLineReceived lineReceivedDel;
        private bool result = false;

        public delegate bool ResponseLineReceived(string line);

        public ATCmdHandler(ITransport transport)
        {
            this.transp = transport;
        }

        /// <summary>
        /// Text without lineEndingChars stays in lineBuffer until a later chunk completes it. With
        /// "\r\n", a buffer of "OK\r\nCON" hands "OK" to the delegate and, if that is rejected,
        /// keeps "CON".
        /// </summary>
        private void Transp_DataReceived(object sender, TransportDataReceivedEventArgs e)
        {
            lock (this.syncObj)
            {
                if (!this.executing)
                {
                    return;
                }
            }
            string str = Encoding.ASCII.GetString(e.Data);
            this.fullResponse += str;
            this.lineBuffer += str;
            int length;

            while ((length = this.lineBuffer.IndexOf(this.lineEndingChars)) >= 0)
            {
                if (this.lineReceivedDel != null && this.lineReceivedDel(this.lineBuffer.Substring(0, length)))
                {
                    // Text after the accepted line is not parsed, though fullResponse already
                    // holds the whole chunk.
                    this.CmdCompleted(true);
                    return;
                }
                else
                {
                    if (this.lineBuffer.Length > (length + this.lineEndingChars.Length))
                    {
                        this.lineBuffer = this.lineBuffer.Substring(length + this.lineEndingChars.Length);
                    }
                    else
                    {
                        this.lineBuffer = string.Empty;
                    }
                }
            }
        }

        private void CmdCompleted(bool result)
        {
            lock (this.syncObj)
            {
                // An accepted line, a timeout, Abort or a failed write can all get here; later
                // calls return without changing result.
                if (!this.executing)
                {
                    return;
                }
                this.executing = false;
            }
            this.result = result;
            this.transp.DataReceived -= new EventHandler<TransportDataReceivedEventArgs>(this.Transp_DataReceived);
            this.execCompletedEvt.Set();
        }

        public ATCmdHandler SetResponseHandler(ResponseLineReceived del, string lineEnding = "\r\n")
        {
            lineEndingChars = lineEnding;
            lineReceivedDel = del;
            return this;
        }

        public ATCmdHandler ExecCmd(string cmd)
        {
            lock (syncObj)
            {
                if (executing)
                {
                    throw new Exception("A command is already executed");
                }
                executing = true;
            }
            // Commands always end in CRLF, whatever line ending was given for parsing replies.
            if (cmd.EndsWith("\r\n") == false)
            {
                cmd += "\r\n";
            }
            this.fullResponse = lineBuffer = string.Empty;
            this.lastCmd = cmd;
            result = false;
            // Resetting before the write keeps an earlier command's Set from satisfying WaitFor.
            // Without a delegate nothing subscribes, so only a timeout, Abort or a failed write
            // ends the command.
            execCompletedEvt.Reset();
            transp.Flush();
            if (lineReceivedDel != null)
            {
                transp.DataReceived += new EventHandler<TransportDataReceivedEventArgs>(Transp_DataReceived);
            }
            try
            {
                transp.Write(Encoding.ASCII.GetBytes(cmd));
            }
            catch
            {
                // A failed write ends the command, so the handler can be used again.
                CmdCompleted(false);
                throw;
            }
            return this;
        }

        public ATCmdHandler WaitFor(int timeoutMs = -1)
        {
            // A timeout ends the command as failed, so Result is false and the handler can run
            // another command; -1 waits without limit.
            if (!execCompletedEvt.WaitOne(timeoutMs))
            {
                CmdCompleted(false);
            }
            return this;
        }

        public ATCmdHandler GetResponse(out string response)
        {
            response = this.fullResponse;
            return this;
        }

        public bool Result()
        {
            return result;
        }

        public void Abort()
        {
            CmdCompleted(false);
        }

        public void ThrowIfFailed(string customErrMsg = "")
        {
            if (!Result())
            {
                throw new ATCmdException(this.lastCmd, customErrMsg);
            }
        }
        
    }
}
