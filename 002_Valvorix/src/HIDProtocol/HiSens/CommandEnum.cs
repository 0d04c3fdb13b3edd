/*
 * HiSens command codes, in GET/SET pairs with SET one above GET. Unlike HiLink, it includes
 * 0x2002/0x2003 and 0x2012/0x2013 and lacks 0x200C/0x200D and 0x2010/0x2011. Codes present in both
 * enums carry the same names.
 */
namespace Valvorix.HIDProtocol.HiSens
{
    public enum CommandEnum : ushort
    {
        GET_RADIO_SETTINGS = 0x2000,
        SET_RADIO_SETTINGS = 0x2001,
        GET_PHTCBRD_SETTINGS = 0x2002,
        SET_PHTCBRD_SETTINGS = 0x2003,
        GET_DEVICE_SETTINGS = 0x2004,
        SET_DEVICE_SETTINGS = 0x2005,
        GET_BATT_SUPPLY_INFO = 0x2006,
        SET_BATT_SUPPLY_INFO = 0x2007,
        GET_LINE_SETTINGS = 0x2008,
        SET_LINE_SETTINGS = 0x2009,
        GET_BLUETOOTH_SETTINGS = 0x200A,
        SET_BLUETOOTH_SETTINGS = 0x200B,
        GET_HISMART_TRACK_SETTINGS = 0x200E,
        SET_HISMART_TRACK_SETTINGS = 0x200F,
        GET_BIB_SETTINGS = 0x2012,
        SET_BIB_SETTINGS = 0x2013,
        GET_GPS_TZ_INFO = 0x201A,
        SET_GPS_TZ_INFO = 0x201B,
        GET_TIME_BASE_INFO = 0x6000,
        SET_TIME_BASE_INFO = 0x6001,
        GET_BTM_HID_UART_BRIDGE_RX = 0x7000,
        SET_BTM_HID_UART_BRIDGE_TX = 0x7001
    }
}
