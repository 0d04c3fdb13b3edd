/*
 * Bluetooth host contract covering open and close, timed discovery with an optional filter, and
 * connecting to one remote device by MAC address. Results arrive through the DeviceDiscovered,
 * DiscoveryFinished, Connected and Disconnected events. It exposes a local Transport and a
 * RemoteDeviceTransport. BTHostDeviceFactory hands out instances after Open has completed.
 */
using System;
using System.Threading.Tasks;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.UsbLibrary
{
    public interface IBTHostDevice : IDisposable
    {
        event EventHandler<BTDiscoveryEventArgs> DeviceDiscovered;

        event EventHandler<EventArgs> DiscoveryFinished;

        event EventHandler<EventArgs> Connected;

        event EventHandler<EventArgs> Disconnected;

        bool IsOpen { get; }

        bool IsDiscoveryRunning { get; }
        
        bool IsConnected { get; }

        string MacAddress { get; }

        string RemoteMacAddress { get; }

        ITransport Transport { get; }

        ITransport RemoteDeviceTransport { get; }

        Task Open();

        Task Close();

        Task Discovery(TimeSpan timeout, IBTDiscoveryFilter filter = null);

        void StopDiscovery();

        Task<bool> Connect(string macAddress);

        Task Disconnect();

        string GetHwAndFirmwareInfo();
        
        void Reset();
    }
}
