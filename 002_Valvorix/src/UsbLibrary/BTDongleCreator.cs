using System;
using System.Collections.Generic;
using System.Linq;

namespace Valvorix.UsbLibrary
{
  /// <summary>
  /// Exception thrown when a BT dongle cannot be created.
  /// </summary>
  public class BTDongleCreatorException : Exception
  {
    public BTDongleCreatorException(string msg) : base(msg) { }
  }

  /// <summary>
  /// BT dongle factory and discovery class.
  /// </summary>
  public static class BTDongleCreator
  {
    /// <summary>
    /// Tries to create a new BT device from the provided information.
    /// Returns null if device info are not recognized by the factory.
    /// Uses the FTDI serial number to decode device type and serial number.
    /// </summary>
    /// <param name="devInfo">FTDI device info.</param>
    /// <returns>Instance of a BT dongle device. Null if device info are unknown.</returns>
    public static IBTHostDevice TryCreate(Valvorix.UsbLibrary.FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE devInfo)
    {
      // High 16 bits are the vendor ID, low 16 the product ID.
      UInt16 vendorID  = (UInt16)((devInfo.ID >> 16) & 0xffff);
      UInt16 productID = (UInt16) (devInfo.ID        & 0xffff);

      string prefix = "";  // 4 chars code
      uint id = 0;     // 5 chars id

      // Serial layout: 4-char prefix, 3 hex digits of product code, 5 hex digits of instance id;
      // e.g. prefix "MG01" followed by "0010000A" gives id 0xA.
      if (devInfo.SerialNumber.Length >= (4 + 3 + 5)) { // try to decode device info only if serial is long enough

        try {
          prefix = devInfo.SerialNumber.Substring(0, 4);
          // this is for the future just in case we need to provide more products and we want more then FFFFF instances.
          UInt32 prodCode = Convert.ToUInt32(devInfo.SerialNumber.Substring(4, 3), 16);
          id = Convert.ToUInt32(devInfo.SerialNumber.Substring(7, 5), 16);
        } catch (Exception) { // not possible to parse matching info from FTDI serial number
          // Unparsable serials fall through with an empty prefix and return null.
          prefix = "";
          id = 0;
        }

      }

      // A device matches only when vendor ID, product ID and prefix all agree.
      if (vendorID == LairdDongleTransport.USBVid && productID == LairdDongleTransport.USBPid && prefix == "MG01") {
        return new LairdDongle(new LairdDongleTransport(devInfo.SerialNumber), true, new ProductInfo(ValvorixProducts.LairdDongle, id));
      } else if (vendorID == 0x16D0 && productID == 0x8A6 && prefix == "MG00") {
        return new BlueradioDongle(new BlueradioDongleTransport(devInfo.SerialNumber), true, new ProductInfo(ValvorixProducts.BlueradioDongle, id));
      } else if (vendorID == PolarH7DongleTransport.USBVid && productID == PolarH7DongleTransport.USBPid && prefix == "MGH7") {
        // Uses the Blueradio dongle class with a different transport.
        return new BlueradioDongle(new PolarH7DongleTransport(devInfo.SerialNumber), true, new ProductInfo(ValvorixProducts.PolarH7Dongle, id));
      }
      return null;
    }

    /// <summary>
    /// Creates a new BT device from the provided information.
    /// Throws if device info is not recognized by the factory.
    /// Uses the FTDI serial number to decode device type and serial number.
    /// </summary>
    /// <param name="devInfo">FTDI device info.</param>
    /// <returns>Instance of a BT dongle device.</returns>
    public static IBTHostDevice Create(Valvorix.UsbLibrary.FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE devInfo)
    {
      var ret = TryCreate(devInfo);
      if (ret == null)
        throw new BTDongleCreatorException("FTDI device '" + devInfo.SerialNumber + "' not recognized as Valvorix BT dongle");
      return ret;
    }


    /// <summary>
    /// Enumerates all FTDI device that match  BT dongle serial numbers.
    /// </summary>
    /// <returns>Enumerable of BT dongle compatible dongles with their info.</returns>
    public static IEnumerable<IBTHostDevice> Lookup()
    {
      return LookupFTDI(null);
    }

    /// <summary>
    /// Enumerates all FTDI device that match BT dongle serial numbers and are of the types provided as filter.
    /// </summary>
    /// <param name="filter">Types of dongles to be found.</param>
    /// <returns>Enumerable of BT dongle compatible dongles with their info.</returns>
    public static IEnumerable<IBTHostDevice> Lookup(IEnumerable<ProductInfo> filter)
    {
      return LookupFTDI(filter);
    }

    /// <summary>
    /// Enumerates all FTDI device that match BT dongle serial numbers and are of the types provided as filter.
    /// </summary>
    /// <param name="filter">Types of dongles to be found. Passing null to enumerate all known dongles.</param>
    /// <returns>Enumerable of BT dongle compatible dongles with their info.</returns>
    private static IEnumerable<IBTHostDevice> LookupFTDI(IEnumerable<ProductInfo> filter)
    {
      // Lazy iterator: devices are enumerated only when the result is iterated, and again on each
      // new iteration.
      Valvorix.UsbLibrary.FTD2XX_NET.FTDI ftdi = new Valvorix.UsbLibrary.FTD2XX_NET.FTDI();

      uint ftdCount = 0;

      // Enumeration errors yield an empty sequence rather than throwing.
      if (ftdi.GetNumberOfDevices(ref ftdCount) != Valvorix.UsbLibrary.FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
        yield break;

      if (ftdCount == 0)
        yield break;


      Valvorix.UsbLibrary.FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[] ftdDevInfo = new Valvorix.UsbLibrary.FTD2XX_NET.FTDI.FT_DEVICE_INFO_NODE[ftdCount];

      if (ftdi.GetDeviceList(ftdDevInfo) != Valvorix.UsbLibrary.FTD2XX_NET.FTDI.FT_STATUS.FT_OK)
        yield break;

      foreach (var ftdDev in ftdDevInfo) {

        var candidate = TryCreate(ftdDev);

        if (filter != null) {
          // Under a filter, dongles without product info are always excluded.
          if (candidate is IHasProductInfo) {
            var prodType = (candidate as IHasProductInfo).ProductInfo;
            // Relies on ProductInfo equality to match the filter entries.
            if (!filter.Contains(prodType))
              candidate = null;
          } else {
            candidate = null;
          }
        }

        if (candidate != null)
          yield return candidate;
      }
    }
  }
}
