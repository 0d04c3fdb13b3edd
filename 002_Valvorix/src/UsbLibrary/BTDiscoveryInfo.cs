/*
 * Carries a discovered Bluetooth device's address, RSSI and identification string.
 */
namespace Valvorix.UsbLibrary {
  public class BTDiscoveryInfo {
    public BTAddress BTAddress { get; set; }
    public int RSSI { get; set; }
    public string DeviceIdent { get; set; }
  }
}
