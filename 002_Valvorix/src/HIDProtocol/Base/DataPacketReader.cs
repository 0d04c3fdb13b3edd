/*
 * Reads a payload in order through an enumerator, with multi-byte values taken little-endian.
 * Running past the end throws IndexOutOfRangeException, which the response classes catch to mark a
 * payload that is too short.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.Base
{
    public class DataPacketReader : IDataPacketReader
    {
        private IEnumerator<byte> _enumerator;

        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="payload">Payload containing the data to read</param>
        public DataPacketReader(byte[] payload)
        {
            _enumerator = payload.Cast<byte>().GetEnumerator();
        }

        public void Reset()
        {
            // Rewinds to the first byte, so the payload can be decoded again from its start.
            _enumerator.Reset();
        }

        /// <summary>
        ///     Read byte
        /// </summary>
        /// <returns>Read byte</returns>
        /// <exception cref="IndexOutOfRangeException" />
        public virtual byte ReadByte()
        {
            if (!_enumerator.MoveNext())
                throw new IndexOutOfRangeException("No more data to read");
            return _enumerator.Current;
        }

        public virtual short ReadInt16()
        {
            // C# evaluates operands left to right, so the first byte read is the low byte: 0x34
            // then 0x12 gives 0x1234.
            return (short)(ReadByte() | ((ReadByte() << 8) & 0xFF00));
        }

        public virtual int ReadInt32()
        {
            // Four bytes, least significant first; the bytes 00 00 00 C0 give 0xC0000000.
            return ReadByte() | (ReadByte() << 8) | (ReadByte() << 16) | (ReadByte() << 24);
        }

        public byte[] ReadBytes(int count)
        {
            var data = new byte[count];
            // If the payload runs out partway, the bytes already read are lost and the exception
            // passes to the caller.
            for (var i = 0; i < count; i++) data[i] = ReadByte();
            return data;
        }
    }
}
