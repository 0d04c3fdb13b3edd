using Valvorix.HIDProtocol.LinkpodRadio;
using Valvorix.UsbLibrary;

namespace HIUpdater.Devices
{
   /// <summary>
   /// Factory to create a Linkpod Radio object 
   /// assigning the correct instance of IDeviceCommunication to LinkpodRadioDevice;
   /// only HID comm type is allowed  
   /// </summary>
   public class LinkpodRadioDeviceFactory : IUsbHidDeviceFactory
   {
      /// <summary>
      /// Constructor
      /// </summary>
      public LinkpodRadioDeviceFactory()
      {
      }

      /// <summary>
      /// Create a LinkpodRadioDevice object specific for HID communication 
      /// registering a specific class instance implementing
      /// IDeviceCommunication to talk to an HID device
      /// </summary>
      /// <returns>
      /// IDevice object (LinkpodRadioDevice)
      /// </returns>
      public IDevice Create(HIDDeviceInfo hidDeviceInfo)
      {
         // Both bootloader and application IDs are accepted, so a radio left in bootloader mode
         // can still be detected and updated.
         if (USBIDs.IsMatchBootloader(hidDeviceInfo.VID, hidDeviceInfo.PID) ||
             USBIDs.IsMatchApplication(hidDeviceInfo.VID, hidDeviceInfo.PID))
         {
            // This factory has no serial overload, so a Linkpod Radio is only ever built from an
            // HID descriptor.
            return new LinkpodRadioDevice(hidDeviceInfo);
         }

         // Returning null lets another factory claim a device with non-matching IDs.
         return null;
      }
   }
}
