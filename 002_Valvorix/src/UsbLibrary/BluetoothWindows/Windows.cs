/*
 * Makes a one-off query of a single BLE device by address: it fetches GATT services and disposes
 * each. The method is async void, so callers cannot await it or see its exceptions.
 */
using System;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Valvorix.UsbLibrary.BluetoothWindows
{
    public class Windows
    {
        public async void Test()
        {
            try
            {
                // The address string is parsed as hexadecimal into a 64-bit value. The using
                // declaration disposes the device when the try block ends.
                using var btDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(Convert.ToUInt64("F1C887C5831B", 16));

                if (btDevice != null)
                {
                    // Uncached mode queries the device itself instead of the system's stored
                    // service list.
                    GattDeviceServicesResult result = await btDevice.GetGattServicesAsync(BluetoothCacheMode.Uncached);

                    if (result.Status == GattCommunicationStatus.Success)
                    {
                        var services = result.Services;

                        foreach (var service in services)
                        {
                            service.Dispose();
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
        }

        private void Watcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
        }
    }
}
