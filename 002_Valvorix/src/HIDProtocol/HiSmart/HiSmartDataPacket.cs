/*
 * HiSmart codes and BLE radio power levels.
 */
namespace Valvorix.HIDProtocol.HiSmart
{
    public enum CommandEnum : ushort
    {
        /// <summary>
        /// 0x2004/0x2005 mean beacon info here, while the HiLink and HiSens enums use these codes
        /// for device settings.
        /// </summary>
        GET_BEACON_INFO = 0x2004,
        SET_BEACON_INFO = 0x2005,
        GET_BATT_SUPPLY_INFO = 0x2006,
        SET_BATT_SUPPLY_INFO = 0x2007,
    }

    /// <summary>
    /// Members have implicit values from 0 to 13; for example, BLE_RAD_POWER_0DBM is 6.
    /// </summary>
    public enum BLERadioPowerEnum
    {
        BLE_RAD_POWER__40DBM,
        BLE_RAD_POWER__20DBM,
        BLE_RAD_POWER__16DBM,
        BLE_RAD_POWER__12DBM,
        BLE_RAD_POWER__8DBM,
        BLE_RAD_POWER__4DBM,
        BLE_RAD_POWER_0DBM,
        BLE_RAD_POWER_2DBM,
        BLE_RAD_POWER_3DBM,
        BLE_RAD_POWER_4DBM,
        BLE_RAD_POWER_5DBM,
        BLE_RAD_POWER_6DBM,
        BLE_RAD_POWER_7DBM,
        BLE_RAD_POWER_8DBM
    }
}
