/*
 * Reads successive values from packet data as bytes, byte arrays, Int16 or Int32.
 */
using System;

namespace Valvorix.HIDProtocol.Core
{
    public interface IDataPacketReader
    {
        void Reset();

        byte ReadByte();
        byte[] ReadBytes(int count);
        Int16 ReadInt16();
        int ReadInt32();
    }
}
