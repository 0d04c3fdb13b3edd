namespace Valvorix.UsbLibrary.HiFamily
{
    /// <summary>
    /// Device side of the Bluetooth module UART bridge: switching the bridge on and off and moving
    /// data in both directions.
    /// </summary>
    public abstract class BtmBridgeImpl
    {
        public abstract void EnableBridge();

        public abstract void DisableBridge();

        /// <summary>
        /// Bytes the module sent since the last call; empty when there are none.
        /// </summary>
        public abstract byte[] GetRxData();

        /// <summary>
        /// Sends up to 56 bytes to the module; false when the device refuses them.
        /// </summary>
        public abstract bool SetTxData(byte[] data);
    }
}
