using System.IO;
using System.Linq;
using System.Text;
using IntelHexFormatReader;
using Valvorix.MicrochipHarmony;
using Xunit;

namespace Tests.Valvorix
{
    public class HexFileReaderTests
    {
        private static FlashImage Parse(string hex, uint size, uint baseAddress)
        {
            var reader = new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes(hex)));
            return new HexFileReader(reader, size, baseAddress).Parse();
        }

        [Fact]
        public void ExtendedLinearAddressPlacesDataRelativeToFlashBase()
        {
            // Data outside the flash (0x1FC00000) is left out; unwritten bytes stay 0xFF.
            FlashImage image = Parse(":020000041D00DD\n:0400100001020304E2\n:020000041FC01B\n:0100000011EE\n:00000001FF\n", 0x40, 0x1D000000);
            Assert.Equal(new byte[] { 0xFF, 1, 2, 3, 4, 0xFF }, image.Data.Skip(0x0F).Take(6).ToArray());
            Assert.Equal(0x40, image.Data.Length);
        }

        [Fact]
        public void ExtendedSegmentAddressAndEndOfFile()
        {
            // Segment 0x0001 is address 0x10; the record after end of file is not read.
            FlashImage image = Parse(":020000020001FB\n:01000200AA53\n:00000001FF\n:01000000BB44\n", 0x20, 0);
            Assert.Equal(0xAA, image.Data[0x12]);
            Assert.Equal(0xFF, image.Data[0x00]);
        }

        [Fact]
        public void RecordWithWrongChecksumIsRejected()
        {
            Assert.Throws<InvalidDataException>(() => Parse(":0400100001020304E3\n", 0x40, 0));
        }

        [Fact]
        public void CrcCoversOnlyTheRequestedRange()
        {
            FlashImage image = Parse(":0400000001020304F2\n:00000001FF\n", 0x10, 0);
            byte[] expected = new byte[] { 3, 4 }.Concat(Enumerable.Repeat((byte)0xFF, 6)).ToArray();
            Assert.Equal(MCBLDataPacket.CalcCRC16(expected), image.CalculateCRC(2, 8));
            Assert.NotEqual(image.CalculateCRC(0, 8), image.CalculateCRC(2, 8));
        }
    }
}
