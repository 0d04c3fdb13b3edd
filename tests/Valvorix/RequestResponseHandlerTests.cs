/*
 * Runs RequestResponseHandler over a FakeTransport whose Reply delegate turns each written request
 * into the bytes read back, or into no reply when it returns null or is unset. The tests check
 * that SendAndWait finds the awaited reply among foreign frames, counts retries, raises
 * ResponseTimeout and stops on an error reply. They also check that replies to a plain Send arrive
 * through DataPacketReceived.
 */
using System.Linq;
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;
using Valvorix.MicrochipHarmony;
using Xunit;
using CommandEnum = Valvorix.HIDProtocol.Base.CommandEnum;
using ResponseNoData = Valvorix.HIDProtocol.Base.ResponseNoData;

namespace Tests.Valvorix
{
    public class RequestResponseHandlerTests
    {
        /// <summary>
        /// Gives the raw bytes of a binary-protocol RESPONSE packet, so a fake reply can carry
        /// frames of that format or mix them with bootloader frames.
        /// </summary>
        private static byte[] BinaryFrame(ushort command, params byte[] payload)
        {
            var builder = new DataPacketBuilder();
            builder.AddBytes(payload);
            IDataPacket packet = builder.ToDataPacket(DataPacketType.RESPONSE, command);
            return packet.Data;
        }

        [Fact]
        public void ReplyIsFoundWithTheParserOfTheAwaitedResponse()
        {
            var transport = new FakeTransport();
            // Noise and a binary frame before the bootloader frame are not taken for the reply.
            byte[] mcbl = new MCBLDataPacket(MCBLDataPacketType.RESPONSE, 1, new byte[] { 2, 5, 1 }).Data;
            transport.Reply = data => new byte[] { 0x55 }.Concat(BinaryFrame(1, 1, 0, 1)).Concat(mcbl).ToArray();
            using (var handler = new RequestResponseHandler(transport))
            {
                var response = new ResponseVersionInfo();
                Assert.True(handler.SendAndWait(new RequestBootVersionInfo(), response));
                Assert.True(response.IsValid);
                // The version is 2.5.1 from the bootloader payload, not 1.0.1 from the binary
                // frame sent ahead of it.
                Assert.Equal(new System.Version(2, 5, 1), response.BootVersion);
            }
        }

        [Fact]
        public void NoReplyTimesOutAfterEveryRetry()
        {
            var transport = new FakeTransport();
            bool timedOut = false;
            using (var handler = new RequestResponseHandler(transport))
            {
                handler.ResponseTimeout += (s, e) => timedOut = true;
                Assert.False(handler.SendAndWait(new Request(CommandEnum.GET_HWSW_INFORMATION), new ResponseNoData(), 100, 2));
            }
            Assert.True(timedOut);
            // One first send plus the two allowed retries makes three writes, each timing out
            // after 100 ms.
            Assert.Equal(3, transport.Written.Count);
        }

        [Fact]
        public void RetryThatGetsAnAnswerSucceeds()
        {
            var transport = new FakeTransport();
            // Only the second write, the single retry allowed here, gets a reply, so success
            // proves the retry was sent.
            transport.Reply = data => transport.Written.Count == 2 ? BinaryFrame(9) : null;
            using (var handler = new RequestResponseHandler(transport))
            {
                var response = new ResponseNoData();
                Assert.True(handler.SendAndWait(new Request(CommandEnum.GET_HWSW_INFORMATION), response, 200, 1));
                Assert.True(response.IsValid);
            }
        }

        [Fact]
        public void ErrorResponseReturnsFalseWithTheFailedCommand()
        {
            var transport = new FakeTransport { Reply = data => BinaryFrame(1, 0x09, 0x00, 0x04) };
            using (var handler = new RequestResponseHandler(transport))
            {
                var response = new ResponseNoData();
                Assert.False(handler.SendAndWait(new Request(CommandEnum.GET_HWSW_INFORMATION), response, 1000, 3));
                Assert.True(response.IsErrorResponse);
                // FailedCommand 9 comes from the payload bytes 0x09 0x00 of the error frame.
                Assert.Equal(9, response.Error.FailedCommand);
                // The error reply ends the exchange at once; none of the three allowed retries is
                // sent.
                Assert.Single(transport.Written);
            }
        }

        [Fact]
        public void RepliesToPlainSendsRaiseDataPacketReceived()
        {
            var transport = new FakeTransport();
            // Echoes byte 1 of each written request as the command of an empty bootloader reply,
            // so every request is answered under its own command.
            transport.Reply = data => new MCBLDataPacket(MCBLDataPacketType.RESPONSE, data[1], new byte[0]).Data;
            using (var handler = new RequestResponseHandler(transport))
            {
                Assert.True(handler.SendAndWait(new RequestEraseFlash(), new global::Valvorix.MicrochipHarmony.ResponseNoData()));
                var received = new System.Collections.Concurrent.BlockingCollection<IDataPacket>();
                handler.DataPacketReceived += (s, e) => received.Add(e.Packet);
                // Send does not wait for the reply; the reply is handed to the DataPacketReceived
                // handler, which the test waits on for up to one second.
                handler.Send(RequestProgramFlash.FromIntelHexFormat(":00000001FF"));
                Assert.True(received.TryTake(out IDataPacket packet, 1000));
                Assert.Equal((ushort)global::Valvorix.MicrochipHarmony.CommandEnum.PROGRAM_FLASH, ((MCBLDataPacket)packet).Command);
            }
        }
    }
}
