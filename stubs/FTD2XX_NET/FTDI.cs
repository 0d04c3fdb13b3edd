// Stand-in for FTDI's managed D2XX wrapper (class FTDI), with only the members that Valvorix
// calls. Its devices are the FTDI dongles among the stand-in device files (STANDIN_DEVICES);
// with none attached it lists none.
using System;

namespace Valvorix.UsbLibrary.FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_DEVICE_NOT_FOUND = 2,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INVALID_PARAMETER = 6,
        }

        public class FT_DATA_BITS
        {
            public const byte FT_BITS_8 = 8;
        }

        public class FT_STOP_BITS
        {
            public const byte FT_STOP_BITS_1 = 0;
        }

        public class FT_PARITY
        {
            public const byte FT_PARITY_NONE = 0;
        }

        public class FT_FLOW_CONTROL
        {
            public const ushort FT_FLOW_RTS_CTS = 0x0100;
        }

        public class FT_PURGE
        {
            public const byte FT_PURGE_RX = 1;
        }

        /// <summary>
        /// The D2XX node also carries Flags, Type, LocId, Description and ftHandle; this stub fills
        /// in only ID and SerialNumber.
        /// </summary>
        public class FT_DEVICE_INFO_NODE
        {
            /// <summary>
            /// Vendor ID in the high 16 bits, product ID in the low 16 bits.
            /// </summary>
            public uint ID;
            public string SerialNumber;
        }

        private DongleDevice device;

        public bool IsOpen { get { return device != null; } }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)DongleDevice.List().Count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            var devices = DongleDevice.List();
            if (devicelist.Length < devices.Count)
                return FT_STATUS.FT_INVALID_PARAMETER;
            for (int i = 0; i < devices.Count; i++)
                devicelist[i] = new FT_DEVICE_INFO_NODE { ID = devices[i].ID, SerialNumber = devices[i].SerialNumber };
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            device = DongleDevice.List().Find(d => d.SerialNumber == serialnumber);
            return device == null ? FT_STATUS.FT_DEVICE_NOT_FOUND : FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            if (device == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            device.Close();
            device = null;
            return FT_STATUS.FT_OK;
        }

        private FT_STATUS Opened(Action action)
        {
            if (device == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            if (!device.Attached)
                return FT_STATUS.FT_IO_ERROR;
            action();
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// These calls only check that a device is open and its file is present, then do nothing:
        /// the settings are ignored here, whereas the D2XX driver applies them to the chip.
        /// </summary>
        public FT_STATUS ResetDevice() { return Opened(() => { }); }
        public FT_STATUS SetBaudRate(uint BaudRate) { return Opened(() => { }); }
        public FT_STATUS SetDataCharacteristics(byte DataBits, byte StopBits, byte Parity) { return Opened(() => { }); }
        public FT_STATUS SetFlowControl(ushort FlowControl, byte Xon, byte Xoff) { return Opened(() => { }); }
        public FT_STATUS SetLatency(byte Latency) { return Opened(() => { }); }
        public FT_STATUS InTransferSize(uint InTransferSize) { return Opened(() => { }); }
        public FT_STATUS Purge(uint purgemask) { return Opened(() => device.Purge(purgemask)); }
        public FT_STATUS SetBitMode(byte Mask, byte BitMode) { return Opened(() => device.SetBitMode(Mask, BitMode)); }
        public FT_STATUS SetBreak(bool Enable) { return Opened(() => device.SetBreak(Enable)); }

        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            uint written = 0;
            FT_STATUS status = Opened(() => written = device.Write(dataBuffer, numBytesToWrite));
            numBytesWritten = written;
            return status;
        }

        public FT_STATUS GetRxBytesAvailable(ref uint RxQueue)
        {
            uint available = 0;
            FT_STATUS status = Opened(() => available = device.Available);
            RxQueue = available;
            return status;
        }

        /// <summary>
        /// Returns at once with whatever is queued, up to numBytesToRead, unlike the D2XX call,
        /// which waits for the full count until its read timeout.
        /// </summary>
        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            uint read = 0;
            FT_STATUS status = Opened(() => read = device.Read(dataBuffer, numBytesToRead));
            numBytesRead = read;
            return status;
        }
    }
}
