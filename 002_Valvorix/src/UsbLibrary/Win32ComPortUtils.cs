using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace Valvorix.UsbLibrary
{
    /// <summary>
    /// Exposes useful tools to work with COM ports.
    /// </summary>
    public class Win32ComPortUtils
    {
        [DllImport("setupapi.dll")]
        private static extern int SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern Boolean SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, UInt32 MemberIndex, ref SP_DEVINFO_DATA DeviceInterfaceData);

        [System.Flags]
        public enum DiGetClassFlags : uint
        {
            DIGCF_DEFAULT = 0x00000001, // only valid with DIGCF_DEVICEINTERFACE
            DIGCF_PRESENT = 0x00000002,
            DIGCF_ALLCLASSES = 0x00000004,
            DIGCF_PROFILE = 0x00000008,
            DIGCF_DEVICEINTERFACE = 0x00000010,
        }

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevs(ref Guid gClass, UInt32 iEnumerator, UInt32 hParent, DiGetClassFlags nFlags);

        [DllImport("Setupapi", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr SetupDiOpenDevRegKey(IntPtr hDeviceInfoSet, ref SP_DEVINFO_DATA deviceInfoData, UInt32 scope, UInt32 hwProfile, UInt32 parameterRegistryValueKind, UInt32 samDesired);

        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW", CharSet = CharSet.Unicode, SetLastError = true,
         CallingConvention = CallingConvention.Winapi)]
        private static extern int RegQueryValueEx(IntPtr hKey, string lpValueName,
        int lpReserved, out UInt32 lpType, byte[] lpData, ref UInt32 lpcbData);

        [DllImport("advapi32.dll", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        private static extern int RegCloseKey(
            IntPtr hKey
            );

        [DllImport("kernel32.dll")]
        private static extern int GetLastError();

        /// <summary>
        /// BUFFER_SIZE is in bytes, so 1024 bytes hold 511 UTF-16 characters plus the terminator. A
        /// longer property makes the read calls below fail and throw.
        /// </summary>
        private const UInt32 DICS_FLAG_GLOBAL = 0x00000001;
        private const UInt32 DIREG_DEV = 0x00000001;
        private const UInt32 KEY_QUERY_VALUE = 0x00000001;
        private const int BUFFER_SIZE = 1024;

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern Boolean SetupDiClassGuidsFromName(String ClassName, ref Guid ClassGuidArray1stItem, UInt32 ClassGuidArraySize, out UInt32 RequiredSize);

        [DllImport("setupapi.dll")]
        private static extern int SetupDiClassNameFromGuid(ref Guid ClassGuid, System.Text.StringBuilder className, int ClassNameSize, ref int RequiredSize);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool
        SetupDiGetDeviceRegistryProperty(
            IntPtr DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData,
            SPDRP Property,
            out UInt32 PropertyRegDataType,
            byte[] PropertyBuffer,
            uint PropertyBufferSize,
            out UInt32 RequiredSize);

        #region SPDRP

        /// <summary>
        /// These values go straight to SetupDiGetDeviceRegistryProperty, so they must keep the
        /// Windows numbering.
        /// </summary>
        public enum SPDRP : uint
        {
            /// <summary>
            /// DeviceDesc (R/W)
            /// </summary>
            SPDRP_DEVICEDESC = 0x00000000,

            /// <summary>
            /// HardwareID (R/W)
            /// </summary>
            SPDRP_HARDWAREID = 0x00000001,

            /// <summary>
            /// CompatibleIDs (R/W)
            /// </summary>
            SPDRP_COMPATIBLEIDS = 0x00000002,

            /// <summary>
            /// unused
            /// </summary>
            SPDRP_UNUSED0 = 0x00000003,

            /// <summary>
            /// Service (R/W)
            /// </summary>
            SPDRP_SERVICE = 0x00000004,

            /// <summary>
            /// unused
            /// </summary>
            SPDRP_UNUSED1 = 0x00000005,

            /// <summary>
            /// unused
            /// </summary>
            SPDRP_UNUSED2 = 0x00000006,

            /// <summary>
            /// Class (R--tied to ClassGUID)
            /// </summary>
            SPDRP_CLASS = 0x00000007,

            /// <summary>
            /// ClassGUID (R/W)
            /// </summary>
            SPDRP_CLASSGUID = 0x00000008,

            /// <summary>
            /// Driver (R/W)
            /// </summary>
            SPDRP_DRIVER = 0x00000009,

            /// <summary>
            /// ConfigFlags (R/W)
            /// </summary>
            SPDRP_CONFIGFLAGS = 0x0000000A,

            /// <summary>
            /// Mfg (R/W)
            /// </summary>
            SPDRP_MFG = 0x0000000B,

            /// <summary>
            /// FriendlyName (R/W)
            /// </summary>
            SPDRP_FRIENDLYNAME = 0x0000000C,

            /// <summary>
            /// LocationInformation (R/W)
            /// </summary>
            SPDRP_LOCATION_INFORMATION = 0x0000000D,

            /// <summary>
            /// PhysicalDeviceObjectName (R)
            /// </summary>
            SPDRP_PHYSICAL_DEVICE_OBJECT_NAME = 0x0000000E,

            /// <summary>
            /// Capabilities (R)
            /// </summary>
            SPDRP_CAPABILITIES = 0x0000000F,

            /// <summary>
            /// UiNumber (R)
            /// </summary>
            SPDRP_UI_NUMBER = 0x00000010,

            /// <summary>
            /// UpperFilters (R/W)
            /// </summary>
            SPDRP_UPPERFILTERS = 0x00000011,

            /// <summary>
            /// LowerFilters (R/W)
            /// </summary>
            SPDRP_LOWERFILTERS = 0x00000012,

            /// <summary>
            /// BusTypeGUID (R)
            /// </summary>
            SPDRP_BUSTYPEGUID = 0x00000013,

            /// <summary>
            /// LegacyBusType (R)
            /// </summary>
            SPDRP_LEGACYBUSTYPE = 0x00000014,

            /// <summary>
            /// BusNumber (R)
            /// </summary>
            SPDRP_BUSNUMBER = 0x00000015,

            /// <summary>
            /// Enumerator Name (R)
            /// </summary>
            SPDRP_ENUMERATOR_NAME = 0x00000016,

            /// <summary>
            /// Security (R/W, binary form)
            /// </summary>
            SPDRP_SECURITY = 0x00000017,

            /// <summary>
            /// Security (W, SDS form)
            /// </summary>
            SPDRP_SECURITY_SDS = 0x00000018,

            /// <summary>
            /// Device super-type (R/W)
            /// </summary>
            SPDRP_DEVTYPE = 0x00000019,

            /// <summary>
            /// Device is exclusive-access (R/W)
            /// </summary>
            SPDRP_EXCLUSIVE = 0x0000001A,

            /// <summary>
            /// Device Characteristics (R/W)
            /// </summary>
            SPDRP_CHARACTERISTICS = 0x0000001B,

            /// <summary>
            /// Device Address (R)
            /// </summary>
            SPDRP_ADDRESS = 0x0000001C,

            /// <summary>
            /// UiNumberDescFormat (R/W)
            /// </summary>
            SPDRP_UI_NUMBER_DESC_FORMAT = 0X0000001D,

            /// <summary>
            /// Device Power Data (R)
            /// </summary>
            SPDRP_DEVICE_POWER_DATA = 0x0000001E,

            /// <summary>
            /// Removal Policy (R)
            /// </summary>
            SPDRP_REMOVAL_POLICY = 0x0000001F,

            /// <summary>
            /// Hardware Removal Policy (R)
            /// </summary>
            SPDRP_REMOVAL_POLICY_HW_DEFAULT = 0x00000020,

            /// <summary>
            /// Removal Policy Override (RW)
            /// </summary>
            SPDRP_REMOVAL_POLICY_OVERRIDE = 0x00000021,

            /// <summary>
            /// Device Install State (R)
            /// </summary>
            SPDRP_INSTALL_STATE = 0x00000022,

            /// <summary>
            /// Device Location Paths (R)
            /// </summary>
            SPDRP_LOCATION_PATHS = 0x00000023,



        }
        #endregion

        /// <summary>
        /// Passed by reference to SetupDiGetDevicePropertyW. Field order and types must match the
        /// native property key: a GUID followed by a 32-bit id.
        /// </summary>
        private struct DEVPROPKEY
        {
            public Guid fmtid;
            public UInt32 pid;
        }

        // Summary:
        //      Contains device information
        public class SerialDeviceInfo
        {
            /// <summary>
            /// Any field except name may be null. GetAllCOMPorts still adds a port whose
            /// description, bus description or parent could not be read.
            /// </summary>
            public String name;         // Actual port name as reported by Windows ("COM10")
            public String description;  // Localized device description
            public String bus_description; // Bus provided description
            public String parent; // Parent device  (for USB bus are real Vendor Name and Product Description)
        }

        #region DEVPROP

        /// <summary>
        /// The GUID and pid together identify each property. The fields are not readonly because
        /// they are passed by ref, and a readonly static field cannot be passed by ref outside the
        /// static constructor.
        /// </summary>
        private static DEVPROPKEY DEVPKEY_Device_BusReportedDeviceDesc = new DEVPROPKEY { fmtid = new Guid(0x540b947e, 0x8b40, 0x45bc, 0xa8, 0xa2, 0x6a, 0x0b, 0x89, 0x4c, 0xbd, 0xa2), pid = 4 };
        private static DEVPROPKEY DEVPKEY_Device_Parent = new DEVPROPKEY { fmtid = new Guid(0x4340a6c5, 0x93fa, 0x4706, 0x97, 0x2c, 0x7b, 0x64, 0x80, 0x08, 0xa5, 0xa7), pid = 8 };

        /// <summary>
        /// flags must be 0. The output is raw bytes, and the callers here decode it as UTF-16.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, EntryPoint = "SetupDiGetDevicePropertyW")]
        private static extern bool SetupDiGetDevicePropertyW(
            IntPtr deviceInfoSet,
            [In]    ref SP_DEVINFO_DATA DeviceInfoData,
            [In]    ref DEVPROPKEY propertyKey,
            out     UInt32 propertyType,
            Byte[] propertyBuffer,
            UInt32 propertyBufferSize,
            out     UInt32 requiredSize,
            UInt32 flags);
        #endregion


        /// <summary>
        /// cbSize must be set to the marshalled size before SetupDiEnumDeviceInfo, and field order
        /// must match the native layout. The size depends on process bitness because of Reserved:
        /// 4+16+4 = 24 bytes, plus 4 (28) in a 32-bit process or 8 (32) in a 64-bit one.
        /// </summary>
        private struct SP_DEVINFO_DATA
        {
            public UInt32 cbSize;
            public Guid ClassGuid;
            public UInt32 DevInst;
            public UIntPtr Reserved;
        }

        /// <summary>
        /// Get all COM sub-keys
        /// </summary>
        public static List<SerialDeviceInfo> GetAllCOMPorts()
        {
            // Ports may map to several class GUIDs. Each one gets its own device information set,
            // and ports from all of them are gathered into one list.
            Guid[] guids = GetClassGUIDs("Ports");
            List<SerialDeviceInfo> device_list = new List<SerialDeviceInfo>();

            for (int i = 0; i < guids.Length; i++)
            {
                // DIGCF_PRESENT limits the set to devices attached now, so ports that are not
                // plugged in are not listed.
                IntPtr hDeviceInfoSet = SetupDiGetClassDevs(ref guids[i], 0, 0, DiGetClassFlags.DIGCF_PRESENT);
                if (hDeviceInfoSet == Win32Usb.INVALID_HANDLE_VALUE)
                {
                    throw new Exception("Failed to get device information set for the COM ports");
                }
                try
                {
                    UInt32 iIndex = 0;
                    SP_DEVINFO_DATA deviceInfoData = new SP_DEVINFO_DATA();

                    // Ends when SetupDiEnumDeviceInfo reports no device at iIndex. Leaving by
                    // break or by exception still reaches the finally that destroys this set.
                    while (true)
                    {
                        try
                        {
                            // Each call needs a fresh struct with cbSize set. The index advances
                            // in both branches, so a failing device is skipped rather than retried
                            // forever.
                            deviceInfoData = new SP_DEVINFO_DATA();
                            deviceInfoData.cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA));

                            if (!SetupDiEnumDeviceInfo(hDeviceInfoSet, iIndex, ref deviceInfoData))
                                break; 

                            SerialDeviceInfo deviceInfo = new SerialDeviceInfo();
                            // This read sits outside the inner try, so if the port name cannot be
                            // read, the outer catch drops the whole device.
                            deviceInfo.name = GetDeviceName(hDeviceInfoSet, deviceInfoData);
                            try
                            {
                                // These reads run in order and stop at the first failure, so a
                                // failed description also leaves bus_description and parent null.
                                // The port is still added.
                                deviceInfo.description = GetDeviceDescription(hDeviceInfoSet, deviceInfoData);
                                deviceInfo.bus_description = GetDeviceBusDescription(hDeviceInfoSet, deviceInfoData);
                                deviceInfo.parent = GetDeviceParent(hDeviceInfoSet, deviceInfoData);
                            }
                            catch (Exception)
                            {
                                //Do nothing cause null described are managed
                            }
                            device_list.Add(deviceInfo);
                            iIndex = iIndex + 1;
                        }
                        catch (Exception)
                        {
                            iIndex = iIndex + 1;
                            continue;
                        }
                    }
                }
                finally
                {
                    SetupDiDestroyDeviceInfoList(hDeviceInfoSet);
                }
            }
            return device_list;
        }


        /// <summary>
        /// Get the name of a serial port
        /// </summary>
        /// <param name="pDevInfoSet">Pointer to the device information set that contains the interface and its underlying device.</param>
        /// <param name="deviceInfoData">Pointer to an SP_DEVINFO_DATA structure that defines the device instance for this interface.</param>
        /// <returns>Port name</returns>
        private static string GetDeviceName(IntPtr pDevInfoSet, SP_DEVINFO_DATA deviceInfoData)
        {
            // Opens the device's hardware key for reading; its PortName value holds the name, such
            // as COM10.
            IntPtr hDeviceRegistryKey = SetupDiOpenDevRegKey(pDevInfoSet, ref deviceInfoData, DICS_FLAG_GLOBAL,
                0, DIREG_DEV, KEY_QUERY_VALUE);
            if (hDeviceRegistryKey == IntPtr.Zero)
            {
                throw new Exception("Failed to open a registry key for device-specific configuration information");
            }
            Byte[] lpData = new Byte[BUFFER_SIZE];
            // On input this is the buffer capacity in bytes. On output it is the bytes written,
            // including the terminating NUL.
            uint lpcbData = (UInt32)lpData.Length;
            try
            {
                UInt32 lpType;
                if (RegQueryValueEx(hDeviceRegistryKey, "PortName", 0, out lpType, lpData, ref lpcbData) != 0)
                {
                    throw new Exception("Can not read registry value PortName for device " + deviceInfoData.ClassGuid.ToString());
                }
            }
            finally
            {
                // Closed in finally so a failed read still releases the key. lpcbData is only used
                // afterwards.
                RegCloseKey(hDeviceRegistryKey);
            }
            // Drops the two-byte terminator. For example, "COM10" comes back as 12 bytes, and 10
            // of them are decoded.
            return System.Text.Encoding.Unicode.GetString(lpData, 0, (int)lpcbData - utf16terminatorSize_bytes);
        }

        /// <summary>
        /// Retrieves the device port description
        /// </summary>
        /// <param name="hDeviceInfoSet">Pointer to the device information set that contains a device information element that represents the device. </param>
        /// <param name="deviceInfoData"> Pointer to an SP_DEVINFO_DATA structure that defines the device instance.</param>
        /// <returns></returns>
        private static string GetDeviceDescription(IntPtr hDeviceInfoSet, SP_DEVINFO_DATA deviceInfoData)
        {
            Byte[] lpData = new Byte[BUFFER_SIZE];
            UInt32 lpRegDataType;
            UInt32 lpRequiredSize;

            // CharSet.Auto resolves to the Unicode entry point, so the buffer holds UTF-16.
            if (!SetupDiGetDeviceRegistryProperty(hDeviceInfoSet, ref deviceInfoData, SPDRP.SPDRP_DEVICEDESC, out lpRegDataType,
                                                                   lpData, BUFFER_SIZE, out lpRequiredSize))
            {
                throw new Exception(String.Format("Can not read registry value PortName, device {0}, error {1}", deviceInfoData.ClassGuid, Marshal.GetLastWin32Error()));
            }

            // lpRequiredSize counts the terminator, so 2 bytes are subtracted. A reported size
            // below 2 makes GetString throw.
            return System.Text.Encoding.Unicode.GetString(lpData, 0, (int)lpRequiredSize - utf16terminatorSize_bytes);
        }

        /// <summary>
        /// Retrieves the device port bus description
        /// </summary>
        /// <param name="hDeviceInfoSet">Pointer to the device information set that contains a device information element that represents the device. </param>
        /// <param name="deviceInfoData"> Pointer to an SP_DEVINFO_DATA structure that defines the device instance.</param>
        /// <returns></returns>
        private static string GetDeviceBusDescription(IntPtr hDeviceInfoSet, SP_DEVINFO_DATA deviceInfoData)
        {
            Byte[] lpData = new Byte[BUFFER_SIZE];
            UInt32 lpRegDataType;
            UInt32 lpRequiredSize;

            // The bus-reported text can differ from SPDRP_DEVICEDESC. A device whose bus reports
            // none makes this call fail and throw.
            if (!SetupDiGetDevicePropertyW(hDeviceInfoSet, ref deviceInfoData, ref DEVPKEY_Device_BusReportedDeviceDesc, out lpRegDataType,
                                                                   lpData, BUFFER_SIZE, out lpRequiredSize, 0))
            {
                throw new Exception(String.Format("Can not read Bus provided device description, device {0}, error {1}", deviceInfoData.ClassGuid, Marshal.GetLastWin32Error()));
            }

            return System.Text.Encoding.Unicode.GetString(lpData, 0, (int)lpRequiredSize - utf16terminatorSize_bytes);
        }

        /// <summary>
        /// Retrieves the device port parent
        /// </summary>
        /// <param name="hDeviceInfoSet">Pointer to the device information set that contains a device information element that represents the device. </param>
        /// <param name="deviceInfoData"> Pointer to an SP_DEVINFO_DATA structure that defines the device instance.</param>
        /// <returns></returns>
        private static string GetDeviceParent(IntPtr hDeviceInfoSet, SP_DEVINFO_DATA deviceInfoData)
        {
            Byte[] lpData = new Byte[BUFFER_SIZE];
            UInt32 lpRegDataType;
            UInt32 lpRequiredSize;

            // The parent comes back as a device instance ID string and is decoded like the other
            // properties.
            if (!SetupDiGetDevicePropertyW(hDeviceInfoSet, ref deviceInfoData, ref DEVPKEY_Device_Parent, out lpRegDataType,
                                                                   lpData, BUFFER_SIZE, out lpRequiredSize, 0))
            {
                throw new Exception(String.Format("Can not read Parent device, device {0}, error {1}", deviceInfoData.ClassGuid, Marshal.GetLastWin32Error()));
            }

            return System.Text.Encoding.Unicode.GetString(lpData, 0, (int)lpRequiredSize - utf16terminatorSize_bytes);
        }

        /// <summary>
        /// Get GUIDs by class name
        /// </summary>
        /// <param name="className">name of GUI class too retrived</param>
        /// <returns></returns>
        private static Guid[] GetClassGUIDs(string className)
        {
            UInt32 requiredSize = 0;
            // Starts with room for one GUID. requiredSize reports how many GUIDs match the name,
            // and a second call fills an array of that size.
            Guid[] guids = new Guid[1];
            if (SetupDiClassGuidsFromName(className, ref guids[0], 1, out requiredSize))
            {
                //real class may be more then one
                if(1 < requiredSize)
                {
                    guids = new Guid[requiredSize];
                    SetupDiClassGuidsFromName(className, ref guids[0], requiredSize, out requiredSize);
                }
            }
            else
            {
                // With no message given, the exception takes the last Win32 error, which
                // SetLastError = true preserves.
                throw new System.ComponentModel.Win32Exception(); 
            }
            return guids;
        }


        // Number of bytes in utf16 string terminator
        private const int utf16terminatorSize_bytes = 2;

  

    }
}
