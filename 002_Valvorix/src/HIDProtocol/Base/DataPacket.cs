/*
 * Decodes and holds one framed packet. A frame is a marker byte (36 for a request, 33 for a
 * response), a total-length byte, a 16-bit little-endian command, the payload and a trailing
 * checksum. ParsePacket fills the fields only after it has validated the whole frame, and Reader
 * then gives the response classes a sequential view of the payload. GetChecksum is shared with the
 * builder, so both sides compute the same sum.
 */
using System;
using System.Linq;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.Base
{
    public class DataPacket : IDataPacket
    {
        /// <summary>
        /// Four header bytes plus the checksum byte, so a frame with an empty payload is exactly 5
        /// bytes long.
        /// </summary>
        public const int MIN_PACKET_SIZE = 5;
        public const int MAX_PACKET_SIZE = 64;

        protected byte[] _frameData;
        /// <summary>
        /// Starts over an empty array, so Reader is never null and any read before a successful
        /// parse throws IndexOutOfRangeException.
        /// </summary>
        protected IDataPacketReader _reader = new DataPacketReader(new byte[0]);

        protected DataPacketType _type;
        protected byte[] _payload;
        protected ushort _command;

        public DataPacketType Type
        {
            get { return _type; }
        }

        public byte[] Payload
        {
            // ToArray hands out a fresh copy, so callers cannot change the stored payload.
            get { return _payload.ToArray(); }
        }

        public ushort Command
        {
            get { return _command; }
        }

        byte[] IDataPacket.Data
        {
            get { return _frameData; }
        }

        public bool IsResponse
        {
            get { return _type == DataPacketType.RESPONSE; }
        }

        public IDataPacketReader Reader
        {
            get { return _reader; }
        }

        internal DataPacket()
        {
        }

        /// <summary>
        ///     Creates a new instance by parsing data
        /// </summary>
        /// <param name="rawPacket">Input data</param>
        /// <returns>DataPacket instance or null if buffer can't be parsed</returns>
        public static DataPacket Parse(byte[] rawPacket)
        {
            var packet = new DataPacket();
            if (packet.ParsePacket(rawPacket))
                return packet;
            return null;
        }

        /// <summary>
        ///     Parse a packet into this instance
        /// </summary>
        /// <param name="data">Input data</param>
        /// <returns>true if parsing is successful</returns>
        public virtual bool ParsePacket(byte[] data)
        {
            if (data.Length < MIN_PACKET_SIZE) return false;

            DataPacketType type;

            if (data[0] == 36)
                type = DataPacketType.REQUEST;
            else if (data[0] == 33)
                type = DataPacketType.RESPONSE;
            else return false;

            // The length byte must equal the real array length; a 9-byte frame needs data[1] == 9.
            if (data[1] != data.Length) return false;

            var cmd = (ushort)((data[3] << 8) | (data[2] & 0x00FF));
            // The payload is the total minus 5: in a 9-byte frame it is bytes 4 to 7, and the
            // checksum sits at index 8.
            var payload = new byte[data[1] - MIN_PACKET_SIZE];
            Array.Copy(data, 4, payload, 0, payload.Length);

            // Example: the bytes 36, 5, 1, 0 sum to 42, and 42 & 0x7F is 42, so the fifth byte
            // must be 42.
            if (data[4 + payload.Length] != GetChecksum(data, 0, data.Length - 1)) return false;

            // Fields change only once every check has passed, so a rejected frame leaves the
            // instance as it was.
            _type = type;
            _command = cmd;
            _payload = payload;
            _frameData = data;
            _reader = new DataPacketReader(_payload);

            return true;
        }

        public static byte GetChecksum(byte[] data, int startOffset, int length)
        {
            byte sum = 0;
            for (var i = startOffset; i < startOffset + length; i++) sum += data[i];
            // The byte sum wraps modulo 256 and the top bit is then cleared, so the result is
            // always between 0 and 127.
            return (byte)(sum & 0x7F);
        }

        public override string ToString()
        {
            return BitConverter.ToString(_frameData);
        }
    }
}
