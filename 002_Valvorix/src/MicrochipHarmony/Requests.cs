/*
 * Bootloader requests. Each class passes its command byte to the MCBLRequest base and, where the
 * command needs a payload, fills the inherited _data array. The requests for version info, flash
 * erase and jump carry no data. Program-flash sends one Intel HEX record converted to bytes, and
 * CRC sends an address and a length.
 */
using System;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.MicrochipHarmony
{
    public class RequestBootVersionInfo : MCBLRequest
    {
        //  No data needed
        public RequestBootVersionInfo()
            : base((byte)CommandEnum.GET_BOOT_VERSION_INFO)
        {
        }
    }

    public class RequestAppVersionInfo : MCBLRequest
    {
        //  No data needed
        public RequestAppVersionInfo()
            : base((byte)CommandEnum.GET_APP_VERSION_INFO)
        {
        }
    }

    public class RequestEraseFlash : MCBLRequest
    {
        public RequestEraseFlash()
            : base((byte)CommandEnum.ERASE_FLASH)
        {
        }
    }

    public class RequestProgramFlash : MCBLRequest
    {
        public RequestProgramFlash(byte[] data)
            : base((byte)CommandEnum.PROGRAM_FLASH)
        {
            // The converted record bytes are sent as they are, with the record checksum still
            // included.
            _data = data;
        }

        /// <summary>
        ///     Converts a line of intel hex to a message hex
        ///     IE:  :020000040000FA
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        public static byte[] ConvertFromIntelHexFormat(string line)
        {
            // A line without a leading colon throws, and so does an empty string, because
            // Substring(0, 1) needs at least one character.
            if (line.Substring(0, 1) != ":") throw new Exception("Line must begin with a colon");
            line = line.Substring(1);
            // Characters are taken in pairs, with the first of each pair weighted by 16.
            // ":020000040000FA" has 14 characters after the colon and gives 7 bytes, and a lone
            // trailing character is ignored.
            var bin = new byte[line.Length / 2];
            for (var i = 0; i < bin.Length; i++)
                bin[i] = (byte)((FromHex(line[i * 2]) * 16) + FromHex(line[i * 2 + 1]));
            return bin;
        }

        public static RequestProgramFlash FromIntelHexFormat(string line)
        {
            return new RequestProgramFlash(ConvertFromIntelHexFormat(line));
        }
    }

    public class RequestCRC : MCBLRequest
    {
        public RequestCRC(UInt32 flashAddress, UInt32 length)
            : base((byte)CommandEnum.READ_CRC)
        {
            // Eight bytes: the address and then the length, each least significant byte first. An
            // address of 0x9D000000 is sent as 00 00 00 9D.
            _data = new byte[8];
            _data[0] = (byte)((flashAddress) & 0xFF);
            _data[1] = (byte)((flashAddress >> 8) & 0xFF);
            _data[2] = (byte)((flashAddress >> 16) & 0xFF);
            _data[3] = (byte)((flashAddress >> 24) & 0xFF);
            _data[4] = (byte)((length) & 0xFF);
            _data[5] = (byte)((length >> 8) & 0xFF);
            _data[6] = (byte)((length >> 16) & 0xFF);
            _data[7] = (byte)((length >> 24) & 0xFF);
        }
    }

    public class RequestJumpToApplication : MCBLRequest
    {
        public RequestJumpToApplication()
            : base((byte)CommandEnum.JUMP_TO_APPLICATION)
        {
        }
    }
}
