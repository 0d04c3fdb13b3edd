/*
 * HiLink command codes, always in GET/SET pairs where GET is even and SET is GET + 1; for example,
 * 0x200C and 0x200D. Codes this enum shares with HiSens carry the same names, but HiLink has
 * display and serial settings where HiSens has others. Codes are only meaningful with the matching
 * device's enum.
 */
namespace Valvorix.HIDProtocol.HiLink
{
    public enum CommandEnum : ushort
    {
        GET_RADIO_SETTINGS = 0x2000,
        SET_RADIO_SETTINGS = 0x2001,

        GET_DEVICE_SETTINGS = 0x2004,
        SET_DEVICE_SETTINGS = 0x2005,
        GET_BATT_SUPPLY_INFO = 0x2006,
        SET_BATT_SUPPLY_INFO = 0x2007,
        GET_LINE_SETTINGS = 0x2008,
        SET_LINE_SETTINGS = 0x2009,
        GET_BLUETOOTH_SETTINGS = 0x200A,
        SET_BLUETOOTH_SETTINGS = 0x200B,
        GET_DISPLAY_SETTINGS = 0x200C,
        SET_DISPLAY_SETTINGS = 0x200D,
        GET_HISMART_TRACK_SETTINGS = 0x200E,
        SET_HISMART_TRACK_SETTINGS = 0x200F,
        GET_SERIAL1_SETTINGS = 0x2010,
        SET_SERIAL1_SETTINGS = 0x2011,
       
        GET_GPS_TZ_INFO = 0x201A,
        SET_GPS_TZ_INFO = 0x201B,

        GET_TIME_BASE_INFO = 0x6000,
        SET_TIME_BASE_INFO = 0x6001,

        GET_BTM_HID_UART_BRIDGE_RX = 0x7000,
        SET_BTM_HID_UART_BRIDGE_TX = 0x7001
    }
}
