namespace Valvorix.HIDProtocol
{
    using System;

    /// <summary>
    /// Table-driven CRC-16 using the reflected polynomial 0xA001 with an initial value of 0 and no
    /// final XOR.
    /// </summary>
    public class Crc16
    {

        private UInt16[] table;
        private const UInt16 polynomial = 0xA001;


        /// <summary>
        /// Instantiate the code to compute CRC16
        /// </summary>
        public Crc16()
        {
            UInt16 value;
            UInt16 temp;

            this.table = new UInt16[256];

            // Builds the 256-entry lookup table by running 8 shift steps per possible byte value,
            // processing the low bit first.
            for (UInt16 i = 0; i < this.table.Length; ++i)
            {
                value = 0;
                temp = i;
                for (Byte j = 0; j < 8; ++j)
                {
                    if (((value ^ temp) & 0x0001) != 0)
                    {
                        value = (UInt16)((value >> 1) ^ polynomial);
                    }
                    else
                    {
                        value >>= 1;
                    }
                    temp >>= 1;
                }

                table[i] = value;
            }
        }

        /// <summary>
        /// Compute the checksum of the given byte array
        /// </summary>
        /// <param name="bytes">Array of bytes to be computed</param>
        /// <returns>Computed checksum in Int16 format</returns>
        public UInt16 ComputeChecksum(Byte[] bytes)
        {
            UInt16 crc = 0;
            for (int i = 0; i < bytes.Length; ++i)
            {
                // The low byte of the running crc XORed with the data byte selects the table
                // entry.
                byte index = (byte)(crc ^ bytes[i]);
                crc = (ushort)((crc >> 8) ^ table[index]);
            }
            return crc;
        }


        /// <summary>
        /// Covers only the first length bytes. If length exceeds the array size, an
        /// IndexOutOfRangeException is thrown.
        /// </summary>
        public UInt16 ComputeChecksum(Byte[] bytes, UInt16 length)
        {
            UInt16 crc = 0;
            for (int i = 0; i < length; ++i)
            {
                byte index = (byte)(crc ^ bytes[i]);
                crc = (ushort)((crc >> 8) ^ table[index]);
            }
            return crc;
        }

        /// <summary>
        /// Covers bytes from begin up to end, with end excluded. If begin &gt;= end, the result is
        /// 0.
        /// </summary>
        public UInt16 ComputeChecksum(Byte[] bytes, UInt16 begin, UInt16 end)
        {
            UInt16 crc = 0;
            for (UInt16 i = begin; i < end; ++i)
            {
                byte index = (byte)((crc ^ bytes[i]) & 0xff);
                crc = (UInt16)(((crc >> 8) & 0xff) ^ table[index]);
            }
            return crc;
        }

        /// <summary>
        /// Compute the checksum of the given byte array
        /// </summary>
        /// <param name="bytes">Array of bytes to be computed</param>
        /// <returns>Computed checksum in byte[] format (2 bytes)</returns>
        public Byte[] ComputeChecksumBytes(Byte[] bytes)
        {
            // BitConverter uses the host byte order, which gives the low byte first on
            // little-endian machines.
            return BitConverter.GetBytes(this.ComputeChecksum(bytes));
        }
    }
}
