using System.IO;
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
            FlashImage image = Parse(":020000041D00DD\n:0400100001020304E2\n:00000001FF\n", 0x40, 0x1D000000);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, new[] { image.Data[0x10], image.Data[0x11], image.Data[0x12], image.Data[0x13] });
            Assert.Equal(0xFF, image.Data[0x0F]);
        }
    }
}
