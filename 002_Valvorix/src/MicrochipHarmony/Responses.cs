/*
 * Bootloader responses decoded from the payload of an MCBLDataPacket. The default constructors set
 * an MCBLDataPacketParser as Parser, while the constructors that take a packet decode it at once
 * through SetDataPacket. Each override runs the base checks first and returns early for an error
 * response. ResponseVersionInfo picks its layout from the payload length, and ResponseCRC needs
 * exactly two bytes.
 */
using System;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.MicrochipHarmony
{
    public class ResponseNoData : MCBLResponse
    {
        public ResponseNoData()
        {
            Parser = new MCBLDataPacketParser();
        }

        public ResponseNoData(MCBLDataPacket packet)
        {
            SetDataPacket(packet);
        }
    }

    public class ResponseVersionInfo : MCBLResponse
    {
        public byte BootMajorVersion { get; private set; }

        public byte BootMinorVersion { get; private set; }

        public byte BootBuildVersion { get; private set; }

        public byte AppMajorVersion { get; private set; }

        public byte AppMinorVersion { get; private set; }

        public byte AppBuildVersion { get; private set; }

        public UInt32 PCB { get; private set; } 

        public UInt32 SerialNo { get; private set; }

        /// <summary>
        /// A new Version is built from the three bytes on each read.
        /// </summary>
        public Version BootVersion
        {
            get { return new Version(BootMajorVersion, BootMinorVersion, BootBuildVersion); }
        }

        public Version AppVersion
        {
            get { return new Version(AppMajorVersion, AppMinorVersion, AppBuildVersion); }
        }

        public ResponseVersionInfo()
        {
            Parser = new MCBLDataPacketParser();
        }

        public ResponseVersionInfo(MCBLDataPacket packet)
        {
            SetDataPacket(packet);
        }

        public override void SetDataPacket(IDataPacket packet)
        {
            base.SetDataPacket(packet);
            var p = packet as MCBLDataPacket;
            if (IsErrorResponse) return;
            // The payload length alone selects the layout: 2, 3 or 12 bytes. Any other length is
            // flagged invalid.
            if (p.Payload.Length == 2)
            {
                //  Bootloader v1.x
                BootMajorVersion = p.Payload[0];
                BootMinorVersion = p.Payload[1];
                // The 2-byte layout has no build number, so it is set to 0; the app version stays
                // 0 in both short layouts.
                BootBuildVersion = 0;
            }
            else if (p.Payload.Length == 3)
            {
                //  Bootloader v2.x
                BootMajorVersion = p.Payload[0];
                BootMinorVersion = p.Payload[1];
                BootBuildVersion = p.Payload[2];
            }
            else if (p.Payload.Length == 12)
            {
                //  v3.x / Interface-Manager
                PCB = BitConverter.ToUInt16(p.Payload, 2);
                SerialNo = BitConverter.ToUInt16(p.Payload, 4);
                BootMajorVersion = p.Payload[6];
                BootMinorVersion = p.Payload[7];
                BootBuildVersion = p.Payload[8];
                AppMajorVersion = p.Payload[9];
                AppMinorVersion = p.Payload[10];
                AppBuildVersion = p.Payload[11];
            }
            else
            {
                FlagInvalid("Invalid length");
            }
        }
    }
    
    public class ResponseCRC : MCBLResponse
    {
        public UInt16 CRC { get; private set; }

        public ResponseCRC()
        {
            Parser = new MCBLDataPacketParser();
        }

        public ResponseCRC(MCBLDataPacket packet)
        {
            SetDataPacket(packet);
        }

        public override void SetDataPacket(IDataPacket packet)
        {
            base.SetDataPacket(packet);
            var p = packet as MCBLDataPacket;
            if (IsErrorResponse) return;
            // Any length other than 2, longer payloads included, is flagged and CRC is left
            // unchanged.
            if (p.Payload.Length != 2)
            {
                FlagInvalid("Response too short");
                return;
            }
            // Low byte first: the bytes 0x34, 0x12 give 0x1234.
            CRC = (UInt16)((p.Payload[1] << 8) | (p.Payload[0]));
        }
    }
}
