/*
 * Handler signature carrying DataReceivedEventArgs with the raising object as sender.
 */
namespace Valvorix.UsbLibrary
{
    public delegate void DataReceivedEventHandler(object sender, DataReceivedEventArgs args);
}
