/*
 * Builds ASCII-hex frames. Each Add call appends the value's uppercase hex digits to a running
 * payload string, most significant digit first. ToDataPacket then wraps that string in marker,
 * length, command and checksum, and reparses the result with DataPacketHex.Parse. Reset is the
 * only call that empties the payload, so it must run between packets.
 */
using Valvorix.HIDProtocol.Core;
using System.Text;

namespace Valvorix.HIDProtocol.Base
{
    public class DataPacketBuilderHex : DataPacketBuilder
    {
        private string _payload = string.Empty;

        public override void Reset()
        {
            base.Reset();
            _payload = string.Empty;
        }

        public override void AddByte(byte value)
        {
            // Two digits per byte, so 10 appends "0A".
            _payload += value.ToString("X2");
        }

        public override void AddInt16(short value)
        {
            // The unsigned cast gives negative values their two's-complement digits, so -1 appends
            // "FFFF".
            _payload += ((ushort)value).ToString("X4");
        }

        public override void AddInt32(int value)
        {
            _payload += ((uint)value).ToString("X8");
        }

        public override void AddBytes(byte[] values)
        {
            foreach (byte b in values)
                AddByte(b);
        }

        public override IDataPacket ToDataPacket(DataPacketType type, ushort command)
        {
            // The payload may hold at most 268 - 12 = 256 hex characters, which is 128 bytes.
            if (_payload.Length + DataPacketHex.MIN_PACKET_SIZE_IN_HEX > DataPacketHex.MAX_PACKET_SIZE_IN_HEX)
                throw new DataPacketException("Can't fit all payload data into frame");

            string s = string.Empty;
            // The frame begins with '$' for a request and '!' otherwise, followed by a four-digit
            // length that counts every character, marker, checksum and carriage return included.
            s += (type == DataPacketType.REQUEST ? '$' : '!').ToString();

            // Append ASCII-HEX data
            s += (DataPacketHex.MIN_PACKET_SIZE_IN_HEX + _payload.Length).ToString("X4");
            s += command.ToString("X4");
            s += _payload;
            byte[] sBytes = Encoding.ASCII.GetBytes(s);
            // The checksum is the byte-wrapped sum of the ASCII codes before it; for command 1
            // with no payload, "$000C0001" sums to 440, which wraps to B8 and gives
            // "$000C0001B8\r".
            s += DataPacketHex.GetChecksum(sBytes, 0, sBytes.Length).ToString("X2");
            s += "\r";


            // Reparsing checks the frame just built and returns a packet whose fields come from
            // that text; Parse yields null if the check fails.
            return DataPacketHex.Parse(s);
        }
    }
}
