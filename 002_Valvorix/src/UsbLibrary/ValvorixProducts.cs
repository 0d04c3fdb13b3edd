/*
 * Fixed ProductInfo entries for the three dongles; the Blueradio and Laird entries share a display
 * name and differ only in their first value.
 */
namespace Valvorix.UsbLibrary
{
    public static class ValvorixProducts
    {
        public static readonly ProductInfo BlueradioDongle = new ProductInfo("$ACC194", 0, "Valvorix BT Dongle", "");
        public static readonly ProductInfo LairdDongle = new ProductInfo("$ACC294", 0, "Valvorix BT Dongle", "");
        public static readonly ProductInfo PolarH7Dongle = new ProductInfo("$ACC233", 0, "Polar H7 Dongle", "");
    }
}
