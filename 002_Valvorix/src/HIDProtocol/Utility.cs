namespace Valvorix.HIDProtocol
{
    using System;

    public static class Utility
    {
        /// <summary>
        /// Byte order choice for the conversions below; the default-value member is LITTLE_ENDIAN.
        /// </summary>
        public enum Endianess
        {
            LITTLE_ENDIAN,
            BIG_ENDIAN,
        }

        /// <summary>
        /// Reads 2 bytes at offset. Bytes 0x01, 0x02 give 0x0102 = 258 as big-endian and 0x0201 =
        /// 513 as little-endian. The array must hold offset + 2 bytes.
        /// </summary>
        public static Int16 ConvertToInt16(byte[] array, int offset, Endianess endian)
        {
            if (endian == Endianess.BIG_ENDIAN)
            {
                // The high byte lands in bits 8 to 15, and the cast to Int16 makes values of 0x80
                // and above in that byte negative.
                return (Int16)((array[offset] << 8) | (0xFF & array[offset + 1]));
            }
            else
            {
                return (Int16)((array[offset + 1] << 8) | (0xFF & array[offset]));
            }
        }

        /// <summary>
        /// Reads 4 bytes at offset. The shift by 24 lands in the sign bit, so a top byte of 0x80 or
        /// more gives a negative result.
        /// </summary>
        public static Int32 ConvertToInt32(byte[] array, int offset, Endianess endian)
        {
            if (endian == Endianess.BIG_ENDIAN)
            {
                return ((array[offset + 3]) |
                        (array[offset + 2] << 8) |
                        (array[offset + 1] << 16) |
                        (array[offset] << 24));
            }
            else
            {
                return ((array[offset]) |
                        (array[offset + 1] << 8) |
                        (array[offset + 2] << 16) |
                        (array[offset + 3] << 24));
            }
        }

        /// <summary>
        /// Each byte is widened to long before shifting, because shifting an int by 32 or more
        /// would wrap the shift count.
        /// </summary>
        public static Int64 ConvertToInt64(byte[] array, int offset, Endianess endian)
        {
            if (endian == Endianess.BIG_ENDIAN)
            {
                return ((long)(array[offset + 7]) |
                        ((long)(array[offset + 6]) << 8) |
                        ((long)(array[offset + 5]) << 16) |
                        ((long)(array[offset + 4]) << 24) |
                        ((long)(array[offset + 3]) << 32) |
                        ((long)(array[offset + 2]) << 40) |
                        ((long)(array[offset + 1]) << 48) |
                        ((long)(array[offset + 0]) << 56));
            }
            else
            {
                return ((long)(array[offset + 0]) |
                        ((long)(array[offset + 1]) << 8) |
                        ((long)(array[offset + 2]) << 16) |
                        ((long)(array[offset + 3]) << 24) |
                        ((long)(array[offset + 4]) << 32) |
                        ((long)(array[offset + 5]) << 40) |
                        ((long)(array[offset + 6]) << 48) |
                        ((long)(array[offset + 7]) << 56));
            }
        }

        /// <summary>
        /// Writes 2 bytes at offset. The array must hold offset + 2 bytes. 258 gives 0x01, 0x02 as
        /// big-endian.
        /// </summary>
        public static void ConvertToBytes(Int16 value, byte[] array, int offset, Endianess endian)
        {
            if (endian == Endianess.BIG_ENDIAN)
            {
                array[offset + 0] = (byte)(value >> 8);
                array[offset + 1] = (byte)(value & 0x00FF);
            }
            else
            {
                array[offset + 0] = (byte)(value & 0x00FF);
                array[offset + 1] = (byte)(value >> 8);
            }
        }

        /// <summary>
        /// Writes 4 bytes. The casts to byte drop the higher bits, so only the lowest 8 bits of
        /// each shift are stored.
        /// </summary>
        public static void ConvertToBytes(Int32 value, byte[] array, int offset, Endianess endian)
        {
            if (endian == Endianess.BIG_ENDIAN)
            {
                array[offset + 3] = (byte)(value & 0x0000FF);
                array[offset + 2] = (byte)(value >> 8);
                array[offset + 1] = (byte)(value >> 16);
                array[offset + 0] = (byte)(value >> 24);
            }
            else
            {
                array[offset + 0] = (byte)(value & 0x0000FF);
                array[offset + 1] = (byte)(value >> 8);
                array[offset + 2] = (byte)(value >> 16);
                array[offset + 3] = (byte)(value >> 24);
            }
        }

        #region Wrapper methods - little endian ONLY
        /// <summary>
        /// Convert the 2 bytes at the given offset to an Int16 value. Endianess: Little.
        /// </summary>
        /// <param name="array">Byte array</param>
        /// <param name="offset">Byte offset</param>
        /// <returns>The conveted Int16 value</returns>
        public static Int16 ConvertToInt16(byte[] array, int offset)
        {
            return Utility.ConvertToInt16(array, offset, Endianess.LITTLE_ENDIAN);
        }

        /// <summary>
        /// Convert the 4 bytes at the given offset to an Int32 value. Endianess: Little.
        /// </summary>
        /// <param name="array">Byte array</param>
        /// <param name="offset">Byte offset</param>
        /// <returns>The conveted Int32 value</returns>
        public static Int32 ConvertToInt32(byte[] array, int offset)
        {
            return Utility.ConvertToInt32(array, offset, Endianess.LITTLE_ENDIAN);
        }

        /// <summary>
        /// Puts the bytes of an UInt32 value into a byte array. Endianess: Little.
        /// </summary>
        /// <param name="value">UInt32 value to convert into bytes</param>
        /// <param name="array">Array that should receive the bytes</param>
        /// <param name="offset">Index where to begin placing the value within the array</param>

        public static void ConvertToBytes(UInt32 value, byte[] array, int offset)
        {
            // The cast keeps the bit pattern, so values above Int32.MaxValue still produce the
            // same 4 bytes.
            Utility.ConvertToBytes((Int32)value, array, offset, Endianess.LITTLE_ENDIAN);
        }

        /// <summary>
        /// Puts the bytes of an UInt16 value into a byte array. Endianess: Little.
        /// </summary>
        /// <param name="value">UInt16 value to convert into bytes</param>
        /// <param name="array">Array that should receive the bytes</param>
        /// <param name="offset">Index where to begin placing the value within the array</param>
        public static void ConvertToBytes(UInt16 value, byte[] array, int offset)
        {

            Utility.ConvertToBytes((Int16)value, array, offset, Endianess.LITTLE_ENDIAN);
        }

        #endregion
    }
}
