/*
 * Builds a SET_BEACON_INFO request over a 24-byte buffer. Each write-only property stores its
 * value at a fixed offset and adds its flag. BuildDataPacket writes the flag word into bytes 0-3
 * so the receiver knows which fields to apply.
 */
using System;
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.HiSmart
{
    public class RequestSetBeaconInfo : Request
    {

        /// <summary>
        /// Bib number and round counter use two-bit masks, matching their 16-bit fields. Radio
        /// power and group ID use single bits.
        /// </summary>
        [Flags]
        public enum FlagsEnum : uint
        {
            SET_BLE_RADIO_POWER       = (1U << 31),
            SET_DEVICE_GROUPID        = (1 << 30),
            SET_BIB_NUMBER            = (3 << 28),
            SET_ROUND_COUNTER         = (3 << 26),
        }
        private FlagsEnum  flags;

        public RequestSetBeaconInfo() : base((ushort)CommandEnum.SET_BEACON_INFO)
        {
            _data = new byte[24];
        }

        /// <summary>
        /// Offsets are fixed: radio power at 4, group at 5, bib at 6-7, round at 8-9. Bytes 10-23
        /// stay zero.
        /// </summary>
        public BLERadioPowerEnum BleRadioPower { set { flags |= FlagsEnum.SET_BLE_RADIO_POWER; _data[4] = (byte)value; } }
        public byte              DeviceGroupId { set { flags |= FlagsEnum.SET_DEVICE_GROUPID;  _data[5] = value; } }
        public UInt16            BibNumber     { set { flags |= FlagsEnum.SET_BIB_NUMBER;      Utility.ConvertToBytes(value, _data, 6); } }
        public UInt16            RoundCounter  { set { flags |= FlagsEnum.SET_ROUND_COUNTER;   Utility.ConvertToBytes(value, _data, 8); } }


        protected override IDataPacket BuildDataPacket()
        {
            Utility.ConvertToBytes((UInt32)flags, _data, 0);            

            return base.BuildDataPacket();
        }
    }
}
