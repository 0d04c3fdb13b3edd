/*
 * Parses Intel HEX text from an in-memory ASCII stream into a FlashImage, checking segment
 * addressing, the stop at end of file and the refusal of a bad checksum.
 */
using System.IO;
using System.Text;
using IntelHexFormatReader;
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
            // The bytes 04 00 10 00 01 02 03 04 sum to 0x1E, so only E2 would balance them; E3
            // must throw.
            Assert.Throws<InvalidDataException>(() => Parse(":0400100001020304E3\n", 0x40, 0));
        }
    }
}
