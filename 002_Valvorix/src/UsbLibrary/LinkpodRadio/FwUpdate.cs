/*
 * Supplies this radio's flash layout to the shared MicrochipHarmony updater, which is given the
 * request handler and hex file path and reads the layout through the four overridden properties.
 */
using Valvorix.HIDProtocol.Core;

namespace Valvorix.UsbLibrary.LinkpodRadio {
    public class FwUpdate: MicrochipHarmony.FwUpdate {
        #region Constants

        public const uint FLASH_PHY_BASE_ADDRESS = 0x1D000000;
        /// <summary>
        /// Differs from the physical base by 0x80000000.
        /// </summary>
        public const uint FLASH_VIRT_BASE_ADDRESS = 0x9D000000;
        /// <summary>
        /// 1016 pages of 2048 bytes gives 2,080,768 bytes.
        /// </summary>
        public const uint FLASH_SIZE = FLASH_PAGE_SIZE * 1016;
        public const uint FLASH_PAGE_SIZE = 2048;

        #endregion


        #region Overrides

        public override uint FlashPhyBaseAddress => FLASH_PHY_BASE_ADDRESS;
        public override uint FlashVirtBaseAddress => FLASH_VIRT_BASE_ADDRESS;
        public override uint FlashSize => FLASH_SIZE;
        public override uint FlashPageSize => FLASH_PAGE_SIZE;

        #endregion


        #region Constructors

        public FwUpdate(RequestResponseHandler handler, string hexFilePath) : base(handler,hexFilePath) {
        }

        #endregion
    }
}
