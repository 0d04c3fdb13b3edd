using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
            private readonly Queue<byte> rx = new Queue<byte>();
            private string line = string.Empty;
            public Func<string, string> Answer = l => "\n00\r";
            public List<int> Pieces { get; } = new List<int>();
            public List<string> Lines { get; } = new List<string>();
            public bool Enabled;

            public override void EnableBridge() { Enabled = true; }
            public override void DisableBridge() { Enabled = false; }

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
                Pieces.Add(data.Length);
                foreach (char c in Encoding.ASCII.GetString(data))
                {
                    if (c == '\r')
                    {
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
        public void WriteIsSplitIntoPiecesThatFitARequest()
        {
            var bridge = new ModuleBridge();
            using (var transport = new BtmBridgeTransport(bridge))
            {
                transport.Open();
                Assert.True(bridge.Enabled);
                Assert.Equal(130u, transport.Write(new byte[130]));
            }
            Assert.Equal(new[] { 56, 56, 18 }, bridge.Pieces);
            Assert.False(bridge.Enabled);
        }

        [Fact]
        public void DownloadSendsTheFileInHexChunksAfterEachAnswer()
        {
            var bridge = new ModuleBridge();
            string file = Path.Combine(Path.GetTempPath(), "$autorun$.test.uwc");
            File.WriteAllBytes(file, Enumerable.Range(0, 45).Select(i => (byte)i).ToArray());
            var progress = new List<int>();
            using (var transport = new BtmBridgeTransport(bridge))
            {
                transport.Open();
                var update = new SmartBasicUpdate(transport);
                update.DownloadFileProgress += (s, e) => progress.Add(e.Percent);
                update.TestComm(1, false);
                update.DownloadFile(file);
            }
            Assert.Equal(new[] { "AT", "AT+DEL \"$autorun$\"", "AT+FOW \"$autorun$\"" }, bridge.Lines.Take(3));
            Assert.Equal("AT+FWRH \"" + BitConverter.ToString(Enumerable.Range(40, 5).Select(i => (byte)i).ToArray()).Replace("-", "") + "\"", bridge.Lines[5]);
            Assert.Equal("AT+FCL", bridge.Lines.Last());
            Assert.Equal(100, progress.Last());
        }

        [Fact]
        public void FailedStepStopsTheDownload()
        {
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
            var bridge = new ModuleBridge { Answer = l => string.Empty };
            using (var transport = new BtmBridgeTransport(bridge))
            {
                transport.Open();
                Assert.Throws<ATCmdException>(() => new SmartBasicUpdate(transport).TestComm(2, true));
            }
            Assert.Equal(new[] { "AT", "AT" }, bridge.Lines);
        }
    }
}
