/*
 * Supplies the HiLink flash geometry to the shared firmware updater and turns on the verify path
 * that leaves out one page.
 */
using Valvorix.HIDProtocol.Core;
using Valvorix.MicrochipHarmony;
using Valvorix.UsbLibrary.MicrochipHarmony;

namespace Valvorix.UsbLibrary.HiLink
{
    public class FwUpdate : Valvorix.UsbLibrary.MicrochipHarmony.FwUpdate
    {
        public const uint FLASH_PHY_BASE_ADDRESS = 0x1D000000;
        public const uint FLASH_VIRT_BASE_ADDRESS = 0x9D000000;
        /// <summary>
        /// 0x1FC000 bytes in 0x800-byte pages is 1016 pages. With the first page skipped,
        /// verification covers 0x1FB800 bytes starting at offset 0x800.
        /// </summary>
        public const uint FLASH_SIZE = 0x1FC000;
        public const uint FLASH_PAGE_SIZE = 0x800;

        public override uint FlashPhyBaseAddress { get { return FLASH_PHY_BASE_ADDRESS; } }
        public override uint FlashVirtBaseAddress { get { return FLASH_VIRT_BASE_ADDRESS; } }
        public override uint FlashSize { get { return FLASH_SIZE; } }
        public override uint FlashPageSize { get { return FLASH_PAGE_SIZE; } }

        public FwUpdate(RequestResponseHandler handler, string hexFilePath) : 
            base(handler, hexFilePath) 
        {
            // For HiLink, skip the first flash page in the verification process.
            VerifySkipFirstFlashPage = true;
        }
    }
}
