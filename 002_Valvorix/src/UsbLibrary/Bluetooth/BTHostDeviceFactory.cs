/*
 * Finds a Bluetooth host, either the WinRT stack or a USB dongle, and returns it already opened.
 * Each lookup returns null instead of throwing when nothing opens, so Lookup can try the second
 * source after the first fails. The factory keeps no reference, so the caller owns and disposes
 * the result.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Valvorix.UsbLibrary.BluetoothWindows;

namespace Valvorix.UsbLibrary.Bluetooth
{
    public static class BTHostDeviceFactory
    {
        public enum LookupPriority
        {
            WINDOWS_BT_FIRST,
            DONGLE_FIRST,
        }

        /// <summary>
        /// Only tried when WinRTBluetooth.IsSupported is true. Any exception from construction or
        /// Open is swallowed, and the method returns null.
        /// </summary>
        static public async Task<IBTHostDevice> LookupWindowsBT()
        {
            IBTHostDevice hostDevice = null;

            if (await WinRTBluetooth.IsSupported())
            {
                try
                {
                    WinRTBluetooth btDevice = new WinRTBluetooth();
                    await btDevice.Open();
                    hostDevice = btDevice;
                }
                catch { }
            }

            return hostDevice;
        }

        static public async Task<IBTHostDevice> LookupDongle()
        {
            // Runs on the thread pool and tries each dongle from the two listed products in order.
            // It returns the first dongle whose Open completes, skipping ones that throw.
            return await Task.Run<IBTHostDevice>(async () => 
            {
                foreach (IBTHostDevice dongle in BTDongleCreator.Lookup(new ProductInfo[] { ValvorixProducts.LairdDongle, ValvorixProducts.BlueradioDongle }))
                {
                    try
                    {
                        await dongle.Open();
                        return dongle;
                    }
                    catch { }
                }

                return null;
            });
        }

        static public async Task<IBTHostDevice> Lookup(LookupPriority lookupPriority)
        {
            IBTHostDevice btDevice = null;

            // Any value other than WINDOWS_BT_FIRST, including out-of-range casts, takes the
            // dongle-first path.
            if (lookupPriority == LookupPriority.WINDOWS_BT_FIRST)
            {
                btDevice = await LookupWindowsBT();
                
                // If Windows BT device is not found...
                if (btDevice == null)
                    btDevice = await LookupDongle(); // Look for a dongle
            }
            else
            {
                btDevice = await LookupDongle();

                // If dongle is not found...
                if (btDevice == null)
                    btDevice = await LookupWindowsBT(); // Look for a Windows BT
            }

            return btDevice;
        }
    }
}
