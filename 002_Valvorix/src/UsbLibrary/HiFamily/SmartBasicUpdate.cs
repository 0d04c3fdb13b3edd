using System;
using System.IO;
using System.Threading;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.UsbLibrary.HiFamily
{
    /// <summary>
    /// Updates the smartBASIC application of a Bluetooth module in interactive mode. Every command
    /// is answered by "\n00\r" when it succeeds; a step that gets no such answer throws.
    /// </summary>
    public class SmartBasicUpdate
    {
        private const int CMD_TIMEOUT_MS = 1000;
        private const int ERASE_TIMEOUT_MS = 5000;
        private const int FILE_CHUNK_SIZE = 20;

        private readonly ITransport transport;

        public event EventHandler<ReportProgressEventArgs> DownloadFileProgress;

        public SmartBasicUpdate(ITransport transport)
        {
            this.transport = transport;
        }

        private ATCmdHandler CreateCmdHandler()
        {
            return new ATCmdHandler(transport).SetResponseHandler((string line) => line == "\n00", "\r");
        }

        /// <summary>
        /// Sends "AT" up to repeat times until the module answers. With enterSBmode a bare line
        /// break goes first, ending any partial input so that the module is at its interactive
        /// prompt.
        /// </summary>
        public void TestComm(int repeat, bool enterSBmode)
        {
            for (int i = 0; i < repeat; i++)
            {
                if (enterSBmode)
                {
                    transport.Write(new byte[] { (byte)'\r' });
                    Thread.Sleep(100);
                }
                if (CreateCmdHandler().ExecCmd("AT").WaitFor(CMD_TIMEOUT_MS).Result())
                {
                    return;
                }
            }
            throw new ATCmdException("AT", "No response from bluetooth module");
        }

        public void Restart()
        {
            CreateCmdHandler().ExecCmd("ATZ").WaitFor(CMD_TIMEOUT_MS).ThrowIfFailed();
        }

        public void EraseFilesystem()
        {
            CreateCmdHandler().ExecCmd("AT&F 1").WaitFor(ERASE_TIMEOUT_MS).ThrowIfFailed();
        }

        /// <summary>
        /// Writes the file to the module under its name up to the first dot, e.g.
        /// "$autorun$.hilink.uwc" as "$autorun$".
        /// </summary>
        public void DownloadFile(string filePath)
        {
            byte[] content = File.ReadAllBytes(filePath);
            string fileName = Path.GetFileNameWithoutExtension(filePath).Split(new char[] { '.' }, 2)[0];
            ATCmdHandler ch = CreateCmdHandler();

            ch.ExecCmd("AT+DEL \"" + fileName + "\"").WaitFor(CMD_TIMEOUT_MS).ThrowIfFailed();
            ch.ExecCmd("AT+FOW \"" + fileName + "\"").WaitFor(CMD_TIMEOUT_MS).ThrowIfFailed();
            for (int pos = 0; pos < content.Length; pos += FILE_CHUNK_SIZE)
            {
                string hexval = BitConverter.ToString(content, pos, Math.Min(FILE_CHUNK_SIZE, content.Length - pos)).Replace("-", "");
                ch.ExecCmd("AT+FWRH \"" + hexval + "\"").WaitFor(CMD_TIMEOUT_MS).ThrowIfFailed();
                DownloadFileProgress?.Invoke(this, new ReportProgressEventArgs(Math.Min(pos + FILE_CHUNK_SIZE, content.Length) * 100 / content.Length));
            }
            ch.ExecCmd("AT+FCL").WaitFor(CMD_TIMEOUT_MS).ThrowIfFailed();
        }
    }
}
