using System;

namespace Valvorix.UsbLibrary
{
  /// <summary>
  /// Handlers may replace Filter or set StopDiscovery to end the discovery.
  /// </summary>
  public class BTDiscoveryEventArgs : EventArgs
  {
    /// <summary>
    /// Information about the device.
    /// </summary>
    public BTDiscoveryInfo DeviceInfo { get; set; }

    /// <summary>
    /// Filter to check whether a device shall be discovered.
    /// </summary>
    public IBTDiscoveryFilter Filter { get; set; }

    /// <summary>
    /// Set to true to terminate BT Device discovery.
    /// </summary>
    public bool StopDiscovery { get; set; }
  }
}
