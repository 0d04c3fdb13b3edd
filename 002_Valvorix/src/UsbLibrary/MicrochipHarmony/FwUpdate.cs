/*
 * Flashes a bootloader device from an Intel HEX file through a RequestResponseHandler, with
 * subclasses supplying the flash addresses and sizes. Update checks the cancellation token between
 * stages and reports progress as a value from 0 to 100 through ReportProgress. Programming sends
 * one request per hex line from a background task, while the calling thread waits on replies that
 * arrive through the handler's DataPacketReceived event. Verification compares a CRC computed from
 * the parsed file with a CRC the device computes over the same range. SetCancellationToken and
 * VerifySkipFirstFlashPage take effect only if set before Update.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Valvorix.MicrochipHarmony;
using Valvorix.HIDProtocol.Core;
using IntelHexFormatReader;

namespace Valvorix.UsbLibrary.MicrochipHarmony
{
    /// <summary>
    /// Runs erase, program and verify in that order; the hex file stays open until Update ends
    /// and is read twice, once to program and once to compute the CRC.
    /// </summary>
    public abstract class FwUpdate
    {
        public abstract uint FlashPhyBaseAddress { get; }

        public abstract uint FlashVirtBaseAddress { get; }

        public abstract uint FlashSize { get; }

        public abstract uint FlashPageSize { get; }


        /// <summary>
        /// Stages are numbered 0 to 3 for SetProgress, and each stage spans 33 points of the 0–100
        /// scale.
        /// </summary>
        private const int progressSteps = 3;
        private RequestResponseHandler handler;
        private StreamReader reader;

        public event EventHandler<ReportProgressEventArgs> ReportProgress;

        public bool VerifySkipFirstFlashPage { get; set; }

        /// <summary>
        /// The default is None, so nothing cancels unless SetCancellationToken is called. The token
        /// also reaches the reader task and the hex parser.
        /// </summary>
        private CancellationToken ctk = CancellationToken.None;

        public FwUpdate(RequestResponseHandler handler, string hexFilePath)
        {
            this.handler = handler;
            this.reader = new StreamReader(new FileStream(hexFilePath, FileMode.Open, FileAccess.Read));
        }

        public void SetCancellationToken(CancellationToken token)
        {
            this.ctk = token;
        }

        private void SetProgress(int step, double progress)
        {
            int rawProgress;

            if (step > progressSteps)
            {
                rawProgress = 100;
            }
            else
            {
                // Example: step 1 at 50% gives 33 + 16.5, which truncates to 49. Step 3 at 100%
                // gives 132, which the next line clamps to 100.
                rawProgress = (int)((33.0 * step) + ((progress / 100.0) * 33.0));
            }
            if (rawProgress > 100) rawProgress = 100;
            ReportProgress?.Invoke(this, new ReportProgressEventArgs(rawProgress));
        }

        private void DoErase()
        {
            ResponseNoData resp = new ResponseNoData();
            // Erase gets a larger timeout argument than the CRC query. Any failure stops the
            // update before programming starts.
            if (!handler.SendAndWait(new RequestEraseFlash(), resp, 30000) || !resp.IsValid)
            {
                throw new Exception("Erase flash command failed");
            }
            Thread.Sleep(2000);
        }

        private void DoProgram()
        {
            int txPackets = 0;
            int rxPackets = 0;
            long timeoutTime = 0;
            Exception deviceError = null;
            // Runs on the handler's receive path; an invalid reply ends the wait and stops the
            // sending, and the error is thrown by this method.
            EventHandler<DataPacketReceivedEventArgs> handlerDataPacketReceived = (object s, DataPacketReceivedEventArgs args) =>
            {
                if (args.Packet is MCBLDataPacket)
                {
                    ResponseNoData resp = new ResponseNoData(args.Packet as MCBLDataPacket);
                    if (!resp.IsValid)
                    {
                        deviceError = new Exception("Device returned error while writing data to flash");
                        // Zeroing the deadline ends the wait loop below at its next check. The
                        // non-null deviceError stops the reader loop before it sends another line.
                        timeoutTime = 0;
                        return;
                    }
                    rxPackets++;
                    // 10000 ticks per millisecond times 1000 is one second, so each valid reply
                    // pushes the deadline one second past its arrival.
                    timeoutTime = (DateTime.UtcNow.Ticks + 10000 * 1000);
                }
            };

            // This initial deadline makes the wait end even if the device never replies.
            timeoutTime = (DateTime.UtcNow.Ticks + 10000 * 1000);

            handler.DataPacketReceived += handlerDataPacketReceived;
            // It's a bit inefficient to use a thread here but ReadLine does not yet support cancellation.
            Task read = Task.Factory.StartNew(() =>
            {
                Stream stream = reader.BaseStream;
                long streamLength = stream.Length;
                string line;

                while (deviceError == null && (line = reader.ReadLine()) != null)
                {
                    ctk.ThrowIfCancellationRequested();

                    if (line == String.Empty)
                        continue;

                    // Each non-empty HEX record becomes one program request. The request is sent
                    // without waiting for its reply, which the handler above receives instead.
                    RequestProgramFlash request = RequestProgramFlash.FromIntelHexFormat(line);
                    handler.Send(request);
                    txPackets++;
                    // Progress uses the base stream position. StreamReader advances that position
                    // a whole buffer at a time, so progress can run ahead of the lines actually
                    // sent.
                    SetProgress(1, ((double)stream.Position / streamLength) * 100);
                }
            }, ctk);

            // The wait ends when a second passes with no reply or when an error reply arrives; it
            // does not watch the reader task itself.
            while (timeoutTime > DateTime.UtcNow.Ticks)
            {
                Thread.Sleep(250);
            }

            handler.DataPacketReceived -= handlerDataPacketReceived;

            if (read.Exception != null)
            {
                // This rethrows the first inner exception instead of the AggregateException
                // wrapper.
                throw read.Exception.InnerException;
            }

            if (!read.IsCompleted)
            {
                read.Wait();
            }
            if (deviceError != null)
            {
                throw deviceError;
            }
        }

        private ushort GetHexFileCRC(uint offset = 0, uint length = 0)
        {
            if (length == 0)
                length = this.FlashSize;

            // Programming has already read the stream to its end. Both discarding the buffer and
            // seeking are needed, because seeking alone would leave text buffered from the old
            // position.
            reader.DiscardBufferedData();
            reader.BaseStream.Seek(0, System.IO.SeekOrigin.Begin);
            HexFileReader hex = new HexFileReader(reader, FlashSize, FlashPhyBaseAddress);
            hex.SetCancellationToken(ctk);
            hex.ReadProgress += (object s, ReadProgressEventArgs args) =>
            {
                // The parser reports under stage 3, so progress starts at 99 here and is clamped
                // to 100 as parsing advances.
                SetProgress(3, args.Progress);
            };
            return hex.Parse().CalculateCRC(offset, length);
        }

        private ushort GetDeviceFlashCRC(uint offset = 0, uint length = 0)
        {
            if (length == 0)
                length = this.FlashSize;

            // The device is asked for the range starting at the virtual base plus offset, while
            // the file image is parsed against the physical base. Both CRCs use the same offset
            // and length.
            RequestCRC req = new RequestCRC(this.FlashVirtBaseAddress + offset, length);
            ResponseCRC resp = new ResponseCRC();
            if (!handler.SendAndWait(req, resp, 5000))
            {
                throw new Exception("RequestCRC command error, no response");
            }
            if (!resp.IsValid)
            {
                throw new Exception("RequestCRC failed, start address " + FlashVirtBaseAddress.ToString("X8") + ", length " + this.FlashSize.ToString("X8"));
            }
            return resp.CRC;
        }

        private void DoVerify()
        {
            // When the flag is true, both CRCs start one page in. For example, with 0x800-byte
            // pages the range is offset 0x800 and length FlashSize - 0x800.
            if (VerifySkipFirstFlashPage)
            {
                DoVerify_SkipFirstFlashPage();
            }
            else
            {
                DoVerify_FullFlash();
            }
        }

        private void DoVerify_FullFlash()
        {
            ushort crcFile = GetHexFileCRC(0, FlashSize);
            ushort crcDevice = GetDeviceFlashCRC(0, FlashSize);

            if (crcFile != crcDevice)
            {
                throw new Exception("Verify failed, CRC mismatch; crcFile=" + crcFile.ToString("X4") + ", crcDevice=" + crcDevice.ToString("X4"));
            }
        }

        private void DoVerify_SkipFirstFlashPage()
        {
            ushort crcFile = GetHexFileCRC(offset: FlashPageSize, length: FlashSize - FlashPageSize);
            ushort crcDevice = GetDeviceFlashCRC(offset: FlashPageSize, length: FlashSize - FlashPageSize);

            if (crcFile != crcDevice)
            {
                throw new Exception("Verify failed, CRC mismatch; crcFile=" + crcFile.ToString("X4") + ", crcDevice=" + crcDevice.ToString("X4"));
            }
        }

        public void Update()
        {
            try
            {
                // Between stages the token is checked here. Inside programming and parsing it is
                // also checked per line or by the parser.
                ctk.ThrowIfCancellationRequested();
                SetProgress(0, 50);
                DoErase();
                ctk.ThrowIfCancellationRequested();
                SetProgress(1, 0);
                DoProgram();
                ctk.ThrowIfCancellationRequested();
                SetProgress(2, 0);
                DoVerify();
                SetProgress(3, 100);
            }
            finally
            {
                // The hex file is closed even when a stage throws or is cancelled. After that the
                // reader is disposed, so an instance can run Update only once.
                reader.Dispose();
            }
        }
    }
}
