/*
 * Collects payload bytes in little-endian order and wraps them into a complete frame. The finished
 * frame is run back through DataPacket.Parse, so the header, length and checksum are checked once
 * more before the packet is returned.
 */
using System;
using System.Collections.Generic;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.Base
{
    public class DataPacketBuilder
    {
        private List<byte> _payload = new List<byte>();

        public DataPacketBuilder()
        {
        }

        /// <summary>
        ///     Clear buffers in DataPacketBuilder
        /// </summary>
        public virtual void Reset()
        {
            _payload.Clear();
        }

        public virtual void AddByte(byte value)
        {
            _payload.Add(value);
        }

        public virtual void AddInt16(short value)
        {
            // Low byte first: 0x1234 is added as 0x34, 0x12.
            _payload.Add((byte)value);
            _payload.Add((byte)(value >> 8));
        }

        public virtual void AddInt32(int value)
        {
            _payload.Add((byte)value);
            _payload.Add((byte)(value >> 8));
            _payload.Add((byte)(value >> 16));
            _payload.Add((byte)(value >> 24));
        }

        public virtual void AddBytes(byte[] values)
        {
            _payload.AddRange(values);
        }

        public virtual IDataPacket ToDataPacket(DataPacketType type, ushort command)
        {
            // At most 59 payload bytes fit, because 5 of the 64 frame bytes are header and
            // checksum.
            if (_payload.Count + DataPacket.MIN_PACKET_SIZE > DataPacket.MAX_PACKET_SIZE)
                throw new DataPacketException("Can't fit all payload data into frame");

            var data = new byte[_payload.Count + DataPacket.MIN_PACKET_SIZE];
            data[0] = (type == DataPacketType.REQUEST) ? (byte)36 : (byte)33;
            data[1] = (byte)(DataPacket.MIN_PACKET_SIZE + _payload.Count);
            data[2] = (byte)(command & 0xFF);
            data[3] = (byte)(command >> 8);
            Array.Copy(_payload.ToArray(), 0, data, 4, _payload.Count);

            // The checksum covers every byte in front of its own slot, which is the same range
            // ParsePacket checks.
            data[4 + _payload.Count] = DataPacket.GetChecksum(data, 0, 4 + _payload.Count);

            // The payload list is not cleared here, so building again without Reset repeats the
            // earlier bytes.
            return DataPacket.Parse(data);
        }
    }
}
