/*
 * Command codes and flag enums shared by the HID protocol devices. CommandEnum counts up from
 * ERROR = 1, so GET_INFO_HW_SW is 2 and GET_HWSW_INFORMATION is 9. The same type name exists in
 * several sibling namespaces, so code that imports more than one must qualify it.
 */
using System;

namespace Valvorix.HIDProtocol.Base
{
    public enum CommandEnum : ushort
    {
        ERROR = 1,

        GET_INFO_HW_SW,
        ACTIVATE_APPLICATION,
        RESET_AND_ACTIVE_BOOTLOADER,
        SET_SERIALNO,
        GET_INFO_BATTERY,
        SET_BATTERY_CHARGECYCLE,
        SET_BATTERY_PWRSUPPLY_INFO,
        GET_HWSW_INFORMATION
    }

    public enum DataPacketType
    {
        REQUEST,
        RESPONSE
    }

    public enum BatteryPwrSupplyInfoFlags : ushort
    {
        CHARGE_CYCLES = 1 << 15,
        BATT_FULL_DISCHARGE = 1 << 14,
    }

    [Flags]
    public enum BatteryInfoFlags
    {
        BATT_VOLTAGE = 1 << 15,
        BATT_CURRENT = 1 << 14,
        BATT_CAPACITY_NOMINAL = 1 << 13,
        BATT_CAPACITY_REMAIN = 1 << 12,
        BATT_CAPACITY_REMAIN_PERC = 1 << 11,
        BATT_TEMP = 1 << 10,
        BATT_CHARGE_CYCLES = 1 << 9
    }
}
