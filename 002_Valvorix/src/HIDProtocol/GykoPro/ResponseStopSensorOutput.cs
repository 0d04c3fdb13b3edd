/*
 * Reads the timestamp the device reports when sensor output stops. The timestamp is a 32-bit
 * millisecond count, turned into a TimeSpan.
 */
using System;
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.GykoPro
{
    public class ResponseStopSensorOutput : GykoProResponse
    {
        /// <summary>
        /// Sensor timestamp data of the last sensor output data transmitted over USB
        /// </summary>
        public TimeSpan LastTxTimestamp { get; private set; }

        public override void SetDataPacket(IDataPacket packet)
        {
            base.SetDataPacket(packet);

            if (!IsValid)
            {
                return;
            }

            IDataPacketReader reader = (packet as DataPacket).Reader;
            try
            {
                // Reinterpreting the value as unsigned keeps large counts positive, so 0xFFFFFFFF
                // becomes about 49.7 days, not -1 ms.
                UInt32 value = (UInt32)reader.ReadInt32();
                LastTxTimestamp = TimeSpan.FromMilliseconds(value);
            }
            catch
            {
                FlagInvalid("Invalid payload data");
                return;
            }
        }
    }
}
