// Stand-in for the Windows Runtime Bluetooth LE API (Windows.Devices.Bluetooth and its
// Advertisement and GenericAttributeProfile namespaces), with only the members Valvorix calls.
// The adapter and the LE peripherals are device files in STANDIN_DEVICES:
//   kind=ble_adapter   [le=0 for an adapter without Bluetooth LE], [address=12 hex digits]
//   kind=ble_peripheral, address=12 hex digits, address_type=public|random, name=..., rssi=-60
// A peripheral offers Laird's virtual serial port GATT service (569a1101-b87f-490c-92cb-
// 11ba5ea5167c; the host writes to characteristic 569a2001-…, is notified on 569a2000-…) and
// notifies back what is written to it; removing its file drops the connection.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus
    {
        Disconnected = 0,
        Connected = 1,
    }

    public enum BluetoothAddressType
    {
        Public = 0,
        Random = 1,
    }

    public enum BluetoothCacheMode
    {
        Uncached = 1,
    }

    internal static class DeviceFolder
    {
        public static List<Dictionary<string, string>> Devices(string kind)
        {
            var devices = new List<Dictionary<string, string>>();
            string folder = Environment.GetEnvironmentVariable("STANDIN_DEVICES");
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return devices;
            foreach (string file in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal))
            {
                if (Path.GetFileName(file).StartsWith("."))
                    continue;
                var values = new Dictionary<string, string> { { "file", file } };
                foreach (string line in File.ReadAllLines(file))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0)
                        values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
                if (values.TryGetValue("kind", out string k) && k == kind)
                    devices.Add(values);
            }
            return devices;
        }

        public static string Get(Dictionary<string, string> values, string key, string defaultValue)
        {
            return values.TryGetValue(key, out string value) ? value : defaultValue;
        }
    }

    public class BluetoothAdapter
    {
        public bool IsLowEnergySupported { get; private set; }

        public ulong BluetoothAddress { get; private set; }

        public static IAsyncOperation<BluetoothAdapter> GetDefaultAsync()
        {
            return new AsyncOperation<BluetoothAdapter>(() =>
            {
                var adapter = DeviceFolder.Devices("ble_adapter").FirstOrDefault();
                if (adapter == null)
                    return null;
                return new BluetoothAdapter
                {
                    IsLowEnergySupported = DeviceFolder.Get(adapter, "le", "1") != "0",
                    BluetoothAddress = BluetoothLEDevice.ParseAddress(DeviceFolder.Get(adapter, "address", "0"))
                };
            });
        }
    }

    public class BluetoothLEDevice : IDisposable
    {
        private readonly string file;
        private readonly Timer monitor;
        private readonly GattDeviceService vspService;

        public ulong BluetoothAddress { get; private set; }

        public BluetoothConnectionStatus ConnectionStatus { get; private set; }

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        private BluetoothLEDevice(string file, ulong address)
        {
            this.file = file;
            BluetoothAddress = address;
            // The status starts as Connected, whereas the Windows object usually reports
            // Disconnected until a GATT request connects it.
            ConnectionStatus = BluetoothConnectionStatus.Connected;
            vspService = new GattDeviceService(this);
            monitor = new Timer(_ => CheckConnection(), null, 200, 200);
        }

        internal static ulong ParseAddress(string address)
        {
            return ulong.Parse(address, NumberStyles.HexNumber);
        }

        public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            return new AsyncOperation<BluetoothLEDevice>(() =>
            {
                var peripheral = DeviceFolder.Devices("ble_peripheral")
                    .FirstOrDefault(p => ParseAddress(DeviceFolder.Get(p, "address", "0")) == bluetoothAddress);
                return peripheral == null ? null : new BluetoothLEDevice(peripheral["file"], bluetoothAddress);
            });
        }

        /// <summary>
        /// cacheMode is ignored, and nothing is read from a device: the list is always this one
        /// serial port service.
        /// </summary>
        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode)
        {
            return new AsyncOperation<GattDeviceServicesResult>(() => new GattDeviceServicesResult(
                ConnectionStatus == BluetoothConnectionStatus.Connected ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable,
                new[] { vspService }));
        }

        internal bool IsConnected { get { return ConnectionStatus == BluetoothConnectionStatus.Connected; } }

        private void CheckConnection()
        {
            // Once the file is gone, the status stays Disconnected and polling stops, even if the
            // file comes back; Windows can reconnect on a later GATT request and raise
            // ConnectionStatusChanged again.
            if (IsConnected && !File.Exists(file))
            {
                ConnectionStatus = BluetoothConnectionStatus.Disconnected;
                monitor.Change(Timeout.Infinite, Timeout.Infinite);
                ConnectionStatusChanged?.Invoke(this, null);
            }
        }

        /// <summary>
        /// This only stops the polling and leaves ConnectionStatus unchanged, whereas disposing the
        /// Windows object releases its connection.
        /// </summary>
        public void Dispose()
        {
            monitor.Dispose();
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEAdvertisementWatcherStatus
    {
        Created = 0,
        Started = 1,
        Stopped = 3,
    }

    public class BluetoothLEAdvertisement
    {
        public string LocalName { get; internal set; }
    }

    public class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress { get; internal set; }
        public BluetoothAddressType BluetoothAddressType { get; internal set; }
        public short RawSignalStrengthInDBm { get; internal set; }
        public BluetoothLEAdvertisement Advertisement { get; internal set; }
    }

    /// <summary>
    /// While started, reports an advertisement of every peripheral present each 500 ms.
    /// </summary>
    public class BluetoothLEAdvertisementWatcher
    {
        private Timer timer;

        public BluetoothLEAdvertisementWatcherStatus Status { get; private set; } = BluetoothLEAdvertisementWatcherStatus.Created;

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public void Start()
        {
            Status = BluetoothLEAdvertisementWatcherStatus.Started;
            timer = new Timer(_ => Advertise(), null, 0, 500);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
            Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
        }

        private void Advertise()
        {
            foreach (var p in DeviceFolder.Devices("ble_peripheral"))
            {
                if (Status != BluetoothLEAdvertisementWatcherStatus.Started)
                    return;
                Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs
                {
                    BluetoothAddress = BluetoothLEDevice.ParseAddress(DeviceFolder.Get(p, "address", "0")),
                    BluetoothAddressType = DeviceFolder.Get(p, "address_type", "public") == "random" ? BluetoothAddressType.Random : BluetoothAddressType.Public,
                    RawSignalStrengthInDBm = short.Parse(DeviceFolder.Get(p, "rssi", "-60")),
                    Advertisement = new BluetoothLEAdvertisement { LocalName = DeviceFolder.Get(p, "name", string.Empty) },
                });
            }
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success = 0,
        Unreachable = 1,
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        Notify = 1,
    }

    public class GattDeviceServicesResult
    {
        public GattCommunicationStatus Status { get; private set; }
        public IReadOnlyList<GattDeviceService> Services { get; private set; }

        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }
    }

    public class GattCharacteristicsResult
    {
        public IReadOnlyList<GattCharacteristic> Characteristics { get; internal set; }
    }

    public class GattValueChangedEventArgs
    {
        public IBuffer CharacteristicValue { get; internal set; }
    }

    /// <summary>
    /// Laird's virtual serial port service: the host writes to the RX characteristic and is
    /// notified on the TX characteristic.
    /// </summary>
    public class GattDeviceService : IDisposable
    {
        internal static readonly Guid VspService = new Guid("569a1101-b87f-490c-92cb-11ba5ea5167c");
        internal static readonly Guid VspTx = new Guid("569a2000-b87f-490c-92cb-11ba5ea5167c");
        internal static readonly Guid VspRx = new Guid("569a2001-b87f-490c-92cb-11ba5ea5167c");

        private readonly GattCharacteristic[] characteristics;

        public Guid Uuid { get { return VspService; } }

        internal GattDeviceService(BluetoothLEDevice device)
        {
            var tx = new GattCharacteristic(device, VspTx, null);
            characteristics = new[] { tx, new GattCharacteristic(device, VspRx, tx) };
        }

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsAsync()
        {
            return new AsyncOperation<GattCharacteristicsResult>(() => new GattCharacteristicsResult
            {
                Characteristics = characteristics,
            });
        }

        /// <summary>
        /// The body is empty here, while the Windows service object closes its session on Dispose.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class GattCharacteristic
    {
        private readonly BluetoothLEDevice device;
        private readonly GattCharacteristic echoTo;
        private bool notify;

        public Guid Uuid { get; private set; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        internal GattCharacteristic(BluetoothLEDevice device, Guid uuid, GattCharacteristic echoTo)
        {
            this.device = device;
            this.echoTo = echoTo;
            Uuid = uuid;
        }

        private GattCommunicationStatus Reachable { get { return device.IsConnected ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable; } }

        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            return new AsyncOperation<GattCommunicationStatus>(() =>
            {
                // The flag is kept only in this object and is set even when Unreachable is
                // returned; no descriptor is written to a peripheral.
                notify = clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Notify;
                return Reachable;
            });
        }

        /// <summary>
        /// The peripheral notifies the written value back on its TX characteristic.
        /// </summary>
        public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value)
        {
            return new AsyncOperation<GattCommunicationStatus>(() =>
            {
                var status = Reachable;
                if (status == GattCommunicationStatus.Success && echoTo != null && echoTo.notify)
                {
                    var data = new byte[value.Length];
                    DataReader.FromBuffer(value).ReadBytes(data);
                    var copy = new DataWriter();
                    copy.WriteBytes(data);
                    // The echo is raised inside the write operation, before its status is
                    // returned, whereas Windows delivers notifications separately from the write.
                    echoTo.ValueChanged?.Invoke(echoTo, new GattValueChangedEventArgs { CharacteristicValue = copy.DetachBuffer() });
                }
                return status;
            });
        }
    }
}
