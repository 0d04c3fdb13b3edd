/*
 * Request whose payload is always 7 bytes: a 32-bit flag mask, a 16-bit charge count and one
 * discharge byte. Each setter marks its field in the mask, and fields that were never set are sent
 * as zero with their flag clear.
 */
using Valvorix.HIDProtocol.Core;
using System;

namespace Valvorix.HIDProtocol.Base
{    
    public class RequestWittySetBatteryInfo : Request
    {

        [Flags]
        public enum Flags : uint
        {
            /// <summary>
            /// Takes the top two bits; written little-endian, the mask becomes the bytes 00 00 00
            /// C0.
            /// </summary>
            CHARGE_CYCLES      = 0b1100_0000_0000_0000_0000_0000_0000_0000,
            FULL_DISCHARGE      = 0b0010_0000_0000_0000_0000_0000_0000_0000,
        }

        public RequestWittySetBatteryInfo(ushort command) : base(command)
        {
        }

        private RequestWittySetBatteryInfo.Flags flags = 0;

        private ushort chargeCycles;
        /// <summary>
        /// Assigning any value, zero included, marks the field as present.
        /// </summary>
        public ushort ChargeCycles { set { flags |= RequestWittySetBatteryInfo.Flags.CHARGE_CYCLES; chargeCycles = value; } }

        private bool fullDischarge;
        public bool FullDischarge { set { flags |= RequestWittySetBatteryInfo.Flags.FULL_DISCHARGE; fullDischarge = value; } }    
        protected override IDataPacket BuildDataPacket()
        {
            DataPacketBuilder.Reset();
            DataPacketBuilder.AddInt32((int)this.flags);
            DataPacketBuilder.AddInt16((short)this.chargeCycles);
            // True is sent as 1 and false as 0.
            DataPacketBuilder.AddByte((byte)(this.fullDischarge==true?1:0));
            return base.BuildDataPacket();
        }
    }
}
