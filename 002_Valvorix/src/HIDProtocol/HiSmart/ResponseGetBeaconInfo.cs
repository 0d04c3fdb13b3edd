/*
 * Decodes beacon settings from a 36-byte-minimum payload. After the flag word, each field is
 * copied from a fixed offset only when its flag bits are set. The address array is allocated every
 * time, so it is never null after a successful parse.
 */
using System;
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.HiSmart
{
    public class ResponseGetBeaconInfo : Response
    {
        [Flags]
        public enum FlagsEnum : uint
        {
            BLE_RADIO_POWER       = (1U << 31),
            BLE_GAP_ADDRESS_TYPE  = (1U << 30),
            /// <summary>
            /// The six-bit mask covers bits 29-24, one bit per address byte. The test needs only
            /// one of those bits to copy all six bytes.
            /// </summary>
            BLE_GAP_ADDRESS       = (63U << 24),
            DEVICE_GROUPID        = (1U << 23),
            BIB_NUMBER            = (3U << 21),
            ROUND_COUNTER         = (3U << 19),
        }

        public FlagsEnum Flags { get; private set; }
        public BLERadioPowerEnum BleRadioPower { get; private set; }
        public byte BleGapAddressType { get; private set; }
        public byte[] BleGapAddress { get; private set; }
        public byte DeviceGroupId { get; private set; }
        public UInt16 BibNumber { get; private set; }
        public UInt16 RoundCounter { get; private set; }

        public override void SetDataPacket(IDataPacket packet)
        {
            base.SetDataPacket(packet);
            DataPacket p = packet as DataPacket;

            if (IsErrorResponse)
            {
                return;
            }

            if (p.Payload.Length < 36)
            {
                this.FlagInvalid("Response too short");
            }
            else
            {
                this.Flags = (FlagsEnum)Utility.ConvertToInt32(p.Payload, 0);
                // A fresh six-byte array is created before the flag check, so a cleared address
                // flag yields all zeros, not a stale address.
                BleGapAddress = new byte[6];

                if ((this.Flags & FlagsEnum.BLE_RADIO_POWER) != 0)
                {
                    BleRadioPower = (BLERadioPowerEnum)p.Payload[4];
                }

                if ((this.Flags & FlagsEnum.BLE_GAP_ADDRESS_TYPE) != 0)
                {
                    BleGapAddressType = p.Payload[5];
                }

                if ((this.Flags & FlagsEnum.BLE_GAP_ADDRESS) != 0)
                {
                    // The address occupies bytes 6-11, directly after the address type at 5.
                    Array.Copy(p.Payload, 6, BleGapAddress, 0, 6);
                }

                if ((this.Flags & FlagsEnum.DEVICE_GROUPID) != 0)
                {
                    DeviceGroupId = p.Payload[12];
                }

                if ((this.Flags & FlagsEnum.BIB_NUMBER) != 0)
                {
                    // The bib number is read from bytes 13-14 and the round counter from bytes
                    // 15-16. Casting to UInt16 keeps the raw bits, so -1 becomes 65535.
                    BibNumber = (UInt16)Utility.ConvertToInt16(p.Payload, 13);
                }

                if ((this.Flags & FlagsEnum.ROUND_COUNTER) != 0)
                {
                    RoundCounter = (UInt16)Utility.ConvertToInt16(p.Payload, 15);
                }
            }
        }
    }
}
