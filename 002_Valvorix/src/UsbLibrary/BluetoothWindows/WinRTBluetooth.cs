/*
 * Wraps the Windows Runtime Bluetooth LE APIs behind IBTHostDevice. One advertisement watcher
 * drives discovery, and one BluetoothLEDevice plus a transport built on it stand for the current
 * connection. Open only checks adapter support. Connect resolves a device from a hex address,
 * hooks its status changes and opens the transport, and Disconnect tears both down. Discovery runs
 * the watcher for a timeout and raises DeviceDiscovered for advertisements that pass an optional
 * filter; a handler or StopDiscovery can end it early through a shared cancellation source.
 */
using Valvorix.HIDProtocol.Core;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Foundation;
using Windows.Storage.Streams;

using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Valvorix.UsbLibrary.BluetoothWindows
{
    public class WinRTBluetooth : IBTHostDevice, IDisposable
    {
        /// <summary>
        /// Created once and reused by every Discovery call; its Status is what IsDiscoveryRunning
        /// and StopDiscovery read.
        /// </summary>
        private readonly BluetoothLEAdvertisementWatcher watcher = new BluetoothLEAdvertisementWatcher();
        /// <summary>
        /// Replaced on each Discovery call, so StopDiscovery cancels only the most recent run.
        /// </summary>
        private CancellationTokenSource? discoveryCts;
        private global::Windows.Devices.Bluetooth.BluetoothLEDevice? device;
        private ITransport? deviceTransport;
        /// <summary>
        /// Keeps the caller's string exactly as passed to Connect, including any two-character
        /// prefix that was stripped for parsing.
        /// </summary>
        private string? _remoteBtAddress;

        public bool IsOpen
            => true;

        public bool IsDiscoveryRunning
            => watcher.Status == BluetoothLEAdvertisementWatcherStatus.Started;

        public bool IsConnected
            => device is not null;

        /// <summary>
        /// The local adapter's address, formatted as hex without leading zeros.
        /// </summary>
        public string MacAddress
            => $"{BluetoothAdapter.GetDefaultAsync().GetAwaiter().GetResult().BluetoothAddress:X}";

        public string RemoteMacAddress
            => IsConnected ? _remoteBtAddress : string.Empty;

        /// <summary>
        /// Callers reach the link through RemoteDeviceTransport instead, which is null while not
        /// connected.
        /// </summary>
        public ITransport Transport
            => throw new NotSupportedException("Not available for Windows Bluetooth");

        public ITransport? RemoteDeviceTransport
            => deviceTransport;

        public event EventHandler<BTDiscoveryEventArgs>? DeviceDiscovered;

        public event EventHandler<EventArgs>? DiscoveryFinished;

        public event EventHandler<EventArgs>? Connected;

        public event EventHandler<EventArgs>? Disconnected;

        public WinRTBluetooth()
        {
        }

        /// <summary>
        /// False when there is no default adapter or it lacks LE support; Open relies on this.
        /// </summary>
        public static async Task<bool> IsSupported()
        {
            var adapter = await BluetoothAdapter.GetDefaultAsync();
            return adapter != null && adapter.IsLowEnergySupported;
        }

        public async Task Open()
        {
            if (!await IsSupported())
            {
                throw new NotSupportedException("No hardware support for Bluetooth LE connections");
            }
        }

        public async Task Close()
        {
            await Disconnect();
        }

        public async Task<bool> Connect(string macAddress)
        {
            if (device is not null)
            {
                throw new InvalidOperationException("Already connected");
            }

            // A 14-character address is taken to carry a two-character prefix, so "0x001A7DDA7113"
            // becomes "001A7DDA7113"; other lengths are parsed unchanged.
            var macAddr = macAddress.Length == 14 ? macAddress.Substring(2) : macAddress;

            try
            {
                // Convert.ToUInt64 with base 16 throws on non-hex text, which ends in the catch
                // below.
                device = await BluetoothLEDevice.FromBluetoothAddressAsync(Convert.ToUInt64(macAddr, 16));
                if (device is null)
                {
                    return false;
                }

                // Subscribed before the transport opens, so a drop during opening still reaches
                // the handler.
                device.ConnectionStatusChanged += Device_ConnectionStatusChanged;
                deviceTransport = new BluetoothLEDeviceVsp(device);
                deviceTransport.Open();

                _remoteBtAddress = macAddress;

                Connected?.Invoke(this, EventArgs.Empty);

                return true;
            }
            catch (Exception)
            {
                // Any failure in parsing, lookup or opening goes through Disconnect so partly
                // built state is released, then Connect returns false.
                await Disconnect();
            }

            return false;
        }

        private async void Device_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            // The event can arrive after Disconnect already cleared the device; this check skips
            // it.
            if (device is null)
                return;

            if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
            {
                await Disconnect();
                // Raised only for drops reported by the device, not for explicit Disconnect or
                // Close calls.
                Disconnected?.Invoke(this, EventArgs.Empty);
            }
        }

        public Task Disconnect()
        {
            if (device is not null)
            {
                // The transport, if one was built, is closed and disposed before the device it was
                // built on is disposed.
                deviceTransport?.Close();
                deviceTransport?.Dispose();
                device.Dispose();

                deviceTransport = null;
                device = null;
            }

            // All teardown is synchronous, so an already completed task is returned.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Unlike Disconnect, this disposes the transport without calling Close and raises no
        /// event.
        /// </summary>
        public void Dispose()
        {
            if (deviceTransport is not null)
            {
                deviceTransport.Dispose();
                deviceTransport = null;
            }

            if (device is not null)
            {
                device.Dispose();
                device = null;
            }
        }

        /// <summary>
        /// Random addresses are reported as resolvable private; any other type becomes UNSPECIFIED.
        /// </summary>
        private BTAddress.BTAddressType ConvertBtAddressType(BluetoothAddressType addrType) => addrType switch
        {
            BluetoothAddressType.Public => BTAddress.BTAddressType.PUBLIC,
            BluetoothAddressType.Random => BTAddress.BTAddressType.RANDOM_PRIVATE_RESOLVABLE,
            _ => BTAddress.BTAddressType.UNSPECIFIED,
        };

        /// <summary>
        /// Reports each advertisement that passes the filter until the timeout ends or
        /// StopDiscovery cancels it.
        /// </summary>
        public async Task Discovery(TimeSpan timeout, IBTDiscoveryFilter filter = null)
        {
            if (IsDiscoveryRunning)
            {
                throw new InvalidOperationException("Discovery already running");
            }

            discoveryCts = new CancellationTokenSource();
            TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> received = (sender, args) =>
            {
                // X12 pads to twelve hex digits, so 0x1A7DDA7113 becomes "001A7DDA7113", unlike
                // MacAddress, which has no padding.
                var address = new BTAddress
                {
                    AddressType = ConvertBtAddressType(args.BluetoothAddressType),
                    DeviceAddress = $"{args.BluetoothAddress:X12}"
                };
                address.RawAddress = address.Address;
                var info = new BTDiscoveryInfo
                {
                    BTAddress = address,
                    RSSI = args.RawSignalStrengthInDBm,
                    DeviceIdent = args.Advertisement.LocalName
                };
                if (filter is null || filter.Filter(info))
                {
                    var discoveryArgs = new BTDiscoveryEventArgs { DeviceInfo = info, Filter = filter };
                    DeviceDiscovered?.Invoke(this, discoveryArgs);
                    // A subscriber sets StopDiscovery to cut the remaining delay short.
                    if (discoveryArgs.StopDiscovery)
                    {
                        discoveryCts.Cancel();
                    }
                }
            };

            watcher.Received += received;
            watcher.Start();
            try
            {
                // Ends on timeout or cancellation; cancellation throws TaskCanceledException,
                // which is swallowed, so both paths reach the finally block and DiscoveryFinished.
                await Task.Delay(timeout, discoveryCts.Token);
            }
            catch (TaskCanceledException)
            {
            }
            finally
            {
                // Unhooked before stopping so a later Discovery call does not stack a second
                // handler.
                watcher.Received -= received;
                watcher.Stop();
            }
            DiscoveryFinished?.Invoke(this, EventArgs.Empty);
        }

        public void StopDiscovery()
        {
            // Before any Discovery the watcher is not started, so the null-forgiving access to
            // discoveryCts is not reached.
            if (watcher.Status == BluetoothLEAdvertisementWatcherStatus.Started)
            {
                discoveryCts!.Cancel();
            }
        }

        public string GetHwAndFirmwareInfo()
        {
            return string.Empty;
        }

        public void Reset()
        {
        }
    }
}
