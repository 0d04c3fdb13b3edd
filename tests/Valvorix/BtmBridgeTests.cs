/*
 * Runs SmartBasicUpdate over a BtmBridgeTransport whose bridge is a scripted module. Written bytes
 * are split into CR-terminated command lines. Each line is recorded in Lines and answered through
 * a receive queue that the transport drains. The tests check that a failed step or a silent module
 * raises ATCmdException, and which commands were sent before that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Valvorix.UsbLibrary;
using Valvorix.UsbLibrary.HiFamily;
using Xunit;

namespace Tests.Valvorix
{
    public class BtmBridgeTests
    {
        /// <summary>
        /// Bridge to a module that answers every line ending in CR with Answer(line).
        /// </summary>
        private class ModuleBridge : BtmBridgeImpl
        {
            /// <summary>
            /// Filled by SetTxData and emptied by GetRxData, both under the queue's lock.
            /// </summary>
            private readonly Queue<byte> rx = new Queue<byte>();
            /// <summary>
            /// The partial command is kept across SetTxData calls, so a command split over several
            /// writes is joined before it is answered.
            /// </summary>
            private string line = string.Empty;
            public Func<string, string> Answer = l => "\n00\r";
            public List<string> Lines { get; } = new List<string>();

            public override void EnableBridge() { }
            public override void DisableBridge() { }

            public override byte[] GetRxData()
            {
                lock (rx)
                {
                    byte[] data = rx.ToArray();
                    rx.Clear();
                    return data;
                }
            }

            public override bool SetTxData(byte[] data)
            {
                foreach (char c in Encoding.ASCII.GetString(data))
                {
                    if (c == '\r')
                    {
                        // An empty line, such as a lone CR after LF, is neither recorded nor
                        // answered.
                        if (line.Length > 0)
                        {
                            Lines.Add(line);
                            lock (rx)
                                foreach (byte b in Encoding.ASCII.GetBytes(Answer(line)))
                                    rx.Enqueue(b);
                        }
                        line = string.Empty;
                    }
                    else if (c != '\n')
                    {
                        line += c;
                    }
                }
                return true;
            }
        }

        [Fact]
        public void FailedStepStopsTheDownload()
        {
            // Only lines starting with AT+FOW get a reply other than the default 00. The download
            // must throw there and never send an AT+FWRH line.
            var bridge = new ModuleBridge { Answer = l => l.StartsWith("AT+FOW") ? "\n01\t1234\r" : "\n00\r" };
            string file = Path.Combine(Path.GetTempPath(), "$autorun$.test.uwc");
            File.WriteAllBytes(file, new byte[10]);
            using (var transport = new BtmBridgeTransport(bridge))
            {
                transport.Open();
                Assert.Throws<ATCmdException>(() => new SmartBasicUpdate(transport).DownloadFile(file));
            }
            Assert.DoesNotContain(bridge.Lines, l => l.StartsWith("AT+FWRH"));
        }

        [Fact]
        public void ModuleThatNeverAnswersFailsTheTest()
        {
            // Nothing is ever queued, so every read from the bridge comes back empty.
            var bridge = new ModuleBridge { Answer = l => string.Empty };
            using (var transport = new BtmBridgeTransport(bridge))
            {
                transport.Open();
                Assert.Throws<ATCmdException>(() => new SmartBasicUpdate(transport).TestComm(2, true));
            }
            // TestComm(2, true) is expected to send AT exactly twice before throwing.
            Assert.Equal(new[] { "AT", "AT" }, bridge.Lines);
        }
    }
}
