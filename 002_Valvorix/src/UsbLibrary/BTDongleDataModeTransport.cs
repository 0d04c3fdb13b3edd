using System;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.UsbLibrary
{
  /// <summary>
  /// BT dongle transport wrapper. Implements ITransport interface so that a protocol routine 
  /// will work transparently over BT dongle transport.
  /// </summary>
  public class BTDongleDataModeTransport : ITransport, IDisposable
  {
    private IBTHostDevice dongle;

    /// <summary>
    /// Empty delegate so raising never needs a null check.
    /// </summary>
    public event EventHandler<TransportDataReceivedEventArgs> DataReceived = delegate { };

    public bool IsOpen
    {
      get { return dongle.IsConnected; }
    }

    public BTDongleDataModeTransport(IBTHostDevice dongle)
    {
      this.dongle = dongle;
      // Dispose removes the subscription.
      this.dongle.Transport.DataReceived += new EventHandler<TransportDataReceivedEventArgs>(Transport_DataReceived);
    }

    void Transport_DataReceived(object sender, TransportDataReceivedEventArgs e)
    {
      // forward only when connected
      if(dongle.IsConnected) {
        DataReceived(this, e);
      }
    }

    /// <summary>
    /// Open and Close do nothing; the dongle owns the connection. Dispose stops the forwarding.
    /// </summary>
    public void Open() { }

    public void Close() { }

    public void Dispose()
    {
      this.dongle.Transport.DataReceived -= new EventHandler<TransportDataReceivedEventArgs>(Transport_DataReceived);
    }

    public void Flush()
    {
      if(dongle.IsConnected)
        dongle.Transport.Flush();
    }

    /// <summary>
    /// Returns 0 without writing when not connected.
    /// </summary>
    public uint Write(byte[] data)
    {
      if(dongle.IsConnected)
        return dongle.Transport.Write(data);
      return 0;
    }
  }
}
