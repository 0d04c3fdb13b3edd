/*
 * Decodes a fixed-layout hardware and software information payload of 14 bytes. It skips 4 flag
 * bytes, then reads a 16-bit circuit code, a 16-bit serial number and six version bytes, whatever
 * the flags say.
 */
using System;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.Base
{
    public class ResponseInfoHwAndSw : Response
    {
        public ushort CircuitCode { get; private set; }

        public ushort SerialNo { get; private set; }

        public byte VersionBootMajor { get; private set; }

        public byte VersionBootMinor { get; private set; }

        public byte VersionBootRev { get; private set; }

        public byte VersionAppMajor { get; private set; }

        public byte VersionAppMinor { get; private set; }

        public byte VersionAppRev { get; private set; }

        public ResponseInfoHwAndSw()
        {
        }

        public override void SetDataPacket(IDataPacket frame)
        {
            base.SetDataPacket(frame);
            var packet = frame as DataPacket;
            var reader = packet.Reader;

            // An error response carries the failed command and an error code instead of these
            // fields.
            if (IsErrorResponse) return;

            try
            {
                reader.ReadInt32(); //unused flags
                CircuitCode = (ushort)reader.ReadInt16();
                SerialNo = (ushort)reader.ReadInt16();
                VersionBootMajor = reader.ReadByte();
                VersionBootMinor = reader.ReadByte();
                VersionBootRev = reader.ReadByte();
                VersionAppMajor = reader.ReadByte();
                VersionAppMinor = reader.ReadByte();
                VersionAppRev = reader.ReadByte();
            }
            catch (IndexOutOfRangeException)
            {
                // Fields read before the payload ran out keep the values they were given.
                FlagInvalid("Response payload too short");
            }
        }
    }
}
