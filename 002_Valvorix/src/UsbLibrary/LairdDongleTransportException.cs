/*
 * Exception for failed FTDI calls; ThrowIfStatusNotOK throws it for any status other than FT_OK.
 */
using System;
using Valvorix.UsbLibrary.FTD2XX_NET;

namespace Valvorix.UsbLibrary
{

  public class LairdDongleTransportException : Exception
  {
    public LairdDongleTransportException(string msg) : base(msg) { }

    public static void ThrowIfStatusNotOK(FTDI.FT_STATUS status, string message = "")
    {
      if (status != FTDI.FT_STATUS.FT_OK) {
        // An empty message becomes "FTDI error", and the status name is appended after " : ".
        throw new LairdDongleTransportException(
          (message == String.Empty ? "FTDI error" : message) + " : " + status.ToString());
      }
    }
  }
}
