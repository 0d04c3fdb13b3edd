using Valvorix.HIDProtocol.Core;
using System;
using System.Text;

namespace Valvorix.HIDProtocol.Base
{
    /// <summary>
    /// Payload is 32 flag bits, two ushorts, 3 boot version bytes, 3 app version bytes, then an
    /// optional 8-byte ASCII product type.
    /// </summary>
    public class ResponseHwSwInformation : Response
    {
        [Flags]
        public enum FlagsEnum : uint
        {
            CIRCUIT_CODE       = 0b1100_0000_0000_0000_0000_0000_0000_0000,
            SERIALNO           = 0b0011_0000_0000_0000_0000_0000_0000_0000,
            VER_BOOT_MAJOR     = 0b0000_1000_0000_0000_0000_0000_0000_0000,
            VER_BOOT_MINOR     = 0b0000_0100_0000_0000_0000_0000_0000_0000,
            VER_BOOT_REVISION  = 0b0000_0010_0000_0000_0000_0000_0000_0000,
            VER_APP_MAJOR      = 0b0000_0001_0000_0000_0000_0000_0000_0000,
            VER_APP_MINOR      = 0b0000_0000_1000_0000_0000_0000_0000_0000,
            VER_APP_REVISION   = 0b0000_0000_0100_0000_0000_0000_0000_0000,
            PRODUCT_TYPE       = 0b0000_0000_0011_1111_1100_0000_0000_0000
        }

        /// <summary>
        /// Flags indicationg optional fields.
        /// </summary>
        public FlagsEnum Flags { get; private set; }


        /// <summary>
        /// Circuit Code. Always available
        /// OPTIONAL
        /// </summary>
        public ushort CircuitCode { get; private set; }


        /// <summary>
        /// Serial No. Always available
        /// OPTIONAL
        /// </summary>
        public ushort SerialNo { get; private set; }

        /// <summary>
        /// String descriptor containing board type.
        /// Fixed size 8 chars. termination char is '/0' if string size < 8 chars
        /// OPTIONAL
        /// </summary>
        public string ProductType { get; private set; }

        /// <summary>
        /// Major boot loader version numeber. Mandatory if at least one ot the flag is received
        /// OPTIONAL
        /// </summary>
        public byte VersionBootMajor { get; private set; }

        /// <summary>
        /// Minor boot loader version numeber. Mandatory if at least one ot the flag is received
        /// OPTIONAL
        /// </summary>
        public byte VersionBootMinor { get; private set; }

        /// <summary>
        /// Rev. boot loader version numeber. Mandatory if at least one ot the flag is received
        /// OPTIONAL
        /// </summary>
        public byte VersionBootRev { get; private set; }

        /// <summary>
        /// Major firmware version numeber. Mandatory if at least one ot the flag is received
        /// OPTIONAL
        /// </summary>
        public byte VersionAppMajor { get; private set; }

        /// <summary>
        /// Minor firmware version numeber. Mandatory if at least one ot the flag is received
        /// OPTIONAL
        /// </summary>
        public byte VersionAppMinor { get; private set; }

        /// <summary>
        /// Rev. firmware version numeber. Mandatory if at least one ot the flag is received
        /// OPTIONAL
        /// </summary>
        public byte VersionAppRev { get; private set; }


        public ResponseHwSwInformation()
        {
        }

        public override void SetDataPacket(IDataPacket frame)
        {
            base.SetDataPacket(frame);
            var packet = frame as DataPacket;
            var reader = packet.Reader;

            if (IsErrorResponse) return;

            try
            {
                 // The first payload byte is the least significant, so the high flag bits come
                 // from the fourth byte.
                 Flags = (FlagsEnum)reader.ReadInt32();

                Int16 rawValue;
            
                //  1st ushort
                rawValue = reader.ReadInt16();
                if ((Flags& FlagsEnum.CIRCUIT_CODE) != 0)      CircuitCode = (ushort)rawValue;
                //  2nd ushort
                rawValue = reader.ReadInt16();
                if ((Flags & FlagsEnum.SERIALNO) != 0)      SerialNo = (ushort)rawValue;
                //  Boot version
                if ((Flags& FlagsEnum.VER_BOOT_MAJOR) != 0 && 
                    (Flags& FlagsEnum.VER_BOOT_MINOR) != 0 && 
                    (Flags& FlagsEnum.VER_BOOT_REVISION) != 0)
                {
                    VersionBootMajor = reader.ReadByte();
                    VersionBootMinor = reader.ReadByte();
                    VersionBootRev = reader.ReadByte();
                }
                else
                {                 
                    reader.ReadByte();
                    reader.ReadByte();
                    reader.ReadByte();
                }
                //  Firmware application Version Bits
                if ((Flags & FlagsEnum.VER_APP_MAJOR) != 0 &&
                    (Flags & FlagsEnum.VER_APP_MINOR) != 0 &&
                    (Flags & FlagsEnum.VER_APP_REVISION) != 0)
                {
                    VersionAppMajor = reader.ReadByte();
                    VersionAppMinor = reader.ReadByte();
                    VersionAppRev = reader.ReadByte();
                }
                else
                {
                    reader.ReadByte();
                    reader.ReadByte();
                    reader.ReadByte();
                }
                // Product type
                if ((Flags & FlagsEnum.PRODUCT_TYPE) != 0)
                {
                    byte[] productType = reader.ReadBytes(8);
                    // Convert byte[] to a c# string
                    ProductType = System.Text.Encoding.ASCII.GetString(productType);
                    // Remove '/0' term. char so it behaves like a normal c# string
                    if (ProductType.IndexOf('\0') >= 0)
                        ProductType = ProductType.Substring(0, ProductType.IndexOf('\0'));
                }
            }
            catch (IndexOutOfRangeException)
            {
                FlagInvalid("Response too short");
            }
        }
    }
}
