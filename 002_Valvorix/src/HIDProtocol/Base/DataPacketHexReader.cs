/*
 * Reads values one after another from a payload's hex text, taking two, four or eight characters
 * for a byte, a 16-bit or a 32-bit value, most significant digit first. Reset rewinds to the first
 * character.
 */
using Valvorix.HIDProtocol.Core;
using System;

namespace Valvorix.HIDProtocol.Base
{
    public class DataPacketHexReader : IDataPacketReader
    {
        private CharEnumerator _enumerator;

        public DataPacketHexReader(string payloadHexStr)
        {
            _enumerator = payloadHexStr.GetEnumerator();
        }

        private string GetHexChars(int count)
        {
            string s = string.Empty;
            // Running short throws only after the remaining characters are consumed, so a failed
            // read leaves the reader at the end.
            while (count-- > 0)
            {
                if (!_enumerator.MoveNext())
                    throw new IndexOutOfRangeException("No more data to read");
                s += _enumerator.Current.ToString();
            }
            return s;
        }

        public byte ReadByte()
        {
            return Convert.ToByte(GetHexChars(2), 16);
        }

        public byte[] ReadBytes(int count)
        {
            byte[] bytes = new byte[count];
            for (int i = 0; i < count; i++)
                bytes[i] = ReadByte();
            return bytes;
        }

        public short ReadInt16()
        {
            // Convert with base 16 treats the digits as two's complement, so "FFFF" reads as -1.
            return Convert.ToInt16(GetHexChars(4), 16);
        }

        public int ReadInt32()
        {
            return Convert.ToInt32(GetHexChars(8), 16);
        }

        public void Reset()
        {
            _enumerator.Reset();
        }
    }
}
