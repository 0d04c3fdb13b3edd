using System;
using Valvorix.UsbLibrary.FTD2XX_NET;

namespace Valvorix.UsbLibrary
{
  /// <summary>
  /// Laird dongle generic exception.
  /// </summary>
  public class LairdDongleException : Exception
  {
    /// <summary>
    /// General error for Laird dongle operations.
    /// </summary>
    public LairdDongleException(string msg) : base(msg) { }
  }
}
