using System;
using System.IO;
using System.Threading;
using IntelHexFormatReader.Model;
using Valvorix.MicrochipHarmony;

namespace IntelHexFormatReader
{
    public class ReadProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Percentage of the file read, 0 to 100.
        /// </summary>
        public double Progress { get; private set; }

        public ReadProgressEventArgs(double progress)
        {
            Progress = progress;
        }
    }

    /// <summary>
    /// Flash content built from a hex file; bytes that no record writes are 0xFF (erased flash).
    /// </summary>
    public class FlashImage
    {
        public byte[] Data { get; private set; }

        public FlashImage(uint size)
        {
            Data = new byte[size];
            for (int i = 0; i < Data.Length; i++)
                Data[i] = 0xFF;
        }

        /// <summary>
        /// CRC16 of the Harmony bootloader (MCBLDataPacket.CalcCRC16) over length bytes from offset.
        /// </summary>
        public ushort CalculateCRC(uint offset, uint length)
        {
            ushort crc = 0;
            for (uint i = offset; i < offset + length; i++)
                crc = MCBLDataPacket.CalcCRC16(crc, Data[i]);
            return crc;
        }
    }

    /// <summary>
    /// Reads Intel HEX records into a flash image of the given size; absolute addresses are taken
    /// relative to the flash base address, and data outside the flash is left out.
    /// </summary>
    public class HexFileReader
    {
        private readonly StreamReader reader;
        private readonly uint memorySize;
        private readonly uint baseAddress;
        private CancellationToken ctk = CancellationToken.None;

        public event EventHandler<ReadProgressEventArgs> ReadProgress;

        public HexFileReader(StreamReader reader, uint memorySize, uint baseAddress)
        {
            this.reader = reader;
            this.memorySize = memorySize;
            this.baseAddress = baseAddress;
        }

        public void SetCancellationToken(CancellationToken token)
        {
            ctk = token;
        }

        public FlashImage Parse()
        {
            FlashImage image = new FlashImage(memorySize);
            long streamLength = reader.BaseStream.Length;
            uint upperAddress = 0;
            int lastPercent = -1;
            string line;

            while ((line = reader.ReadLine()) != null)
            {
                ctk.ThrowIfCancellationRequested();
                line = line.Trim();
                if (line == string.Empty)
                    continue;

                byte[] record = RequestProgramFlash.ConvertFromIntelHexFormat(line);
                if (record.Length < 5 || record.Length != record[0] + 5)
                    throw new InvalidDataException("Invalid record length: " + line);
                byte sum = 0;
                foreach (byte b in record)
                    sum += b;
                if (sum != 0)
                    throw new InvalidDataException("Invalid record checksum: " + line);

                uint address = (uint)((record[1] << 8) | record[2]);
                switch ((RecordType)record[3])
                {
                    case RecordType.Data:
                        for (int i = 0; i < record[0]; i++)
                        {
                            uint offset = upperAddress + address + (uint)i - baseAddress;
                            if (offset < memorySize)
                                image.Data[offset] = record[4 + i];
                        }
                        break;
                    case RecordType.EndOfFile:
                        return image;
                    case RecordType.ExtendedSegmentAddress:
                        upperAddress = (uint)((record[4] << 8) | record[5]) << 4;
                        break;
                    case RecordType.ExtendedLinearAddress:
                        upperAddress = (uint)((record[4] << 8) | record[5]) << 16;
                        break;
                }

                int percent = streamLength > 0 ? (int)(reader.BaseStream.Position * 100 / streamLength) : 100;
                if (percent != lastPercent)
                {
                    lastPercent = percent;
                    ReadProgress?.Invoke(this, new ReadProgressEventArgs(percent));
                }
            }
            return image;
        }
    }
}
