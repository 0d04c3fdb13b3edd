using System;
using System.Linq;
using Valvorix.HIDProtocol.Core;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace Valvorix.UsbLibrary.BluetoothWindows
{
    /// <summary>
    /// ITransport over the virtual serial port GATT service of a connected BLE device (Laird VSP):
    /// writes go to the RX characteristic, received data comes as notifications of the TX
    /// characteristic.
    /// </summary>
    public class BluetoothLEDeviceVsp : ITransport
    {
        public static readonly Guid VSP_SERVICE_UUID = new Guid("569a1101-b87f-490c-92cb-11ba5ea5167c");
        public static readonly Guid VSP_TX_UUID = new Guid("569a2000-b87f-490c-92cb-11ba5ea5167c");
        public static readonly Guid VSP_RX_UUID = new Guid("569a2001-b87f-490c-92cb-11ba5ea5167c");

        private readonly BluetoothLEDevice device;
        private GattDeviceService service;
        private GattCharacteristic txCharacteristic;
        private GattCharacteristic rxCharacteristic;

        public event EventHandler<TransportDataReceivedEventArgs> DataReceived;

        public bool IsOpen { get { return service != null; } }

        public BluetoothLEDeviceVsp(BluetoothLEDevice device)
        {
            this.device = device;
        }

        public void Open()
        {
            if (IsOpen)
            {
                return;
            }
            GattDeviceServicesResult services = device.GetGattServicesAsync(BluetoothCacheMode.Uncached).GetAwaiter().GetResult();
            GattDeviceService vsp = services.Status == GattCommunicationStatus.Success ? services.Services.FirstOrDefault(s => s.Uuid == VSP_SERVICE_UUID) : null;
            if (vsp == null)
            {
                throw new InvalidOperationException("Device has no virtual serial port service");
            }
            GattCharacteristicsResult characteristics = vsp.GetCharacteristicsAsync().GetAwaiter().GetResult();
            txCharacteristic = characteristics.Characteristics.FirstOrDefault(c => c.Uuid == VSP_TX_UUID);
            rxCharacteristic = characteristics.Characteristics.FirstOrDefault(c => c.Uuid == VSP_RX_UUID);
            if (txCharacteristic == null || rxCharacteristic == null)
            {
                throw new InvalidOperationException("Virtual serial port characteristics not found");
            }
            txCharacteristic.ValueChanged += TxCharacteristic_ValueChanged;
            if (txCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify).GetAwaiter().GetResult() != GattCommunicationStatus.Success)
            {
                txCharacteristic.ValueChanged -= TxCharacteristic_ValueChanged;
                throw new InvalidOperationException("Cannot enable notifications");
            }
            service = vsp;
        }

        private void TxCharacteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            byte[] data = new byte[args.CharacteristicValue.Length];
            DataReader.FromBuffer(args.CharacteristicValue).ReadBytes(data);
            DataReceived?.Invoke(this, new TransportDataReceivedEventArgs(data));
        }

        public void Close()
        {
            if (!IsOpen)
            {
                return;
            }
            txCharacteristic.ValueChanged -= TxCharacteristic_ValueChanged;
            service.Dispose();
            service = null;
        }

        public void Dispose()
        {
            Close();
        }

        public void Flush()
        {
        }

        public uint Write(byte[] data)
        {
            if (!IsOpen)
            {
                throw new InvalidOperationException("Transport not open");
            }
            DataWriter writer = new DataWriter();
            writer.WriteBytes(data);
            if (rxCharacteristic.WriteValueAsync(writer.DetachBuffer()).GetAwaiter().GetResult() != GattCommunicationStatus.Success)
            {
                return 0;
            }
            return (uint)data.Length;
        }
    }
}
