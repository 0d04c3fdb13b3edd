using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;
using Valvorix.HIDProtocol.HiSmart;
using Valvorix.HIDProtocol.Transport;
using Valvorix.UsbLibrary;
using HiLink = Valvorix.HIDProtocol.HiLink;
using HiSens = Valvorix.HIDProtocol.HiSens;

namespace Example
{
    /// <summary>
    /// "settings NAME [Property=value ...]" on the first application attached: reads the setting
    /// NAME (battery, bluetooth, beacon, serial, cycles, witty); with values, sets them (named as
    /// the set request's properties; SerialNo, ChargeCycles for serial, cycles) and reads again.
    /// </summary>
    internal static class SettingsExample
    {
        public static int Run(string[] args)
        {
            // Arguments after the name become Property=value pairs. A pair without '=' gets an
            // empty value, and any text after a second '=' is dropped. A repeated name throws
            // before any device is searched.
            var values = args.Skip(1).Select(a => a.Split('=')).ToDictionary(a => a[0], a => a.Length > 1 ? a[1] : string.Empty);
            HIDDeviceInfo info = HIDDevice.GetDevices().FirstOrDefault(d => d.ProductString.EndsWith("Application"));
            if (info == null)
            {
                Console.Error.WriteLine("no application attached");
                return 1;
            }
            // Battery tries HiSmart before HiSens. An application matching neither gets the HiLink
            // classes.
            bool hisens = HiSens.USBIDs.IsMatchApplication(info.VID, info.PID), hismart = USBIDs.IsMatchApplication(info.VID, info.PID);
            Console.WriteLine(info.ProductString);
            using (var handler = new RequestResponseHandler(new HIDTransport(info)))
            {
                // An unknown or missing name still opens the device, then falls out of the switch
                // to the usage text and exit code 2.
                switch (args.Length > 0 ? args[0] : string.Empty)
                {
                    case "battery":
                        return Run(handler, 0x2006, values,
                            () => hismart ? new ResponseGetBattSupplyInfo() : hisens ? new HiSens.ResponseGetBattSupplyInfo() : (Response)new HiLink.ResponseGetBattSupplyInfo(),
                            () => hismart ? new RequestSetBatterySupplyInfo() : hisens ? new HiSens.RequestSetBatterySupplyInfo() : (Request)new HiLink.RequestSetBatterySupplyInfo());
                    case "bluetooth":
                        return Run(handler, 0x200A, values,
                            () => hisens ? new HiSens.ResponseGetBluetoothSettings() : (Response)new HiLink.ResponseGetBluetoothSettings(),
                            () => hisens ? new HiSens.RequestSetBluetoothSettings() : (Request)new HiLink.RequestSetBluetoothSettings());
                    case "beacon":
                        return Run(handler, 0x2004, values, () => new ResponseGetBeaconInfo(), () => new RequestSetBeaconInfo());
                    case "serial":
                        // For serial and cycles the parse runs only when values are given, inside
                        // Run's try block, so a missing or bad value prints "not sent" instead of
                        // throwing.
                        return Run(handler, 0x0002, values, () => new ResponseInfoHwAndSw(), () => new RequestSetSerialNo(ushort.Parse(values["SerialNo"])));
                    case "cycles":
                        return Run(handler, 0x0006, values, () => new ResponseBatteryInfo(), () => new RequestSetBattChargeCycle(ushort.Parse(values["ChargeCycles"])));
                    case "witty":
                        return Run(handler, 0x2006, values, () => new ResponseWittyGetBatteryInfo(), () => new RequestWittySetBatteryInfo(0x2007));
                }
            }
            Console.Error.WriteLine("usage: settings battery|bluetooth|beacon|serial|cycles|witty [Property=value ...]");
            return 2;
        }

        /// <summary>
        /// Exit code 0 needs a valid read and, when values are given, an acknowledged set followed
        /// by a second valid read. A failed first read skips the set.
        /// </summary>
        private static int Run(RequestResponseHandler handler, ushort get, Dictionary<string, string> values, Func<Response> newResponse, Func<Request> newSet)
        {
            bool read = Get(handler, get, newResponse);
            if (!read || values.Count == 0)
            {
                return read ? 0 : 1;
            }
            try
            {
                Request set = newSet();
                foreach (var value in values)
                {
                    // Names that are not public properties of the request are skipped without
                    // notice, though they still appear in the printed set line.
                    PropertyInfo p = set.GetType().GetProperty(value.Key);
                    p?.SetValue(set, p.PropertyType.IsEnum ? Enum.Parse(p.PropertyType, value.Value) : Convert.ChangeType(value.Value, p.PropertyType));
                }
                var ack = new ResponseNoData();
                bool done = handler.SendAndWait(set, ack);
                Console.WriteLine($"set {string.Join(", ", values.Select(v => v.Key + "=" + v.Value))}: {(done ? "done" : ack.IsErrorResponse ? "rejected, " + ack.Error : "no reply")}");
                return done && Get(handler, get, newResponse) ? 0 : 1;
            }
            catch (Exception e)
            {
                // Unwraps the TargetInvocationException that SetValue throws when a setter fails.
                Console.WriteLine("not sent: " + (e.InnerException ?? e).Message);
                return 1;
            }
        }

        private static bool Get(RequestResponseHandler handler, ushort command, Func<Response> newResponse)
        {
            Response response = newResponse();
            bool ok = handler.SendAndWait(new Request(command), response) && response.IsValid;
            // DeclaredOnly prints only what the concrete response type declares, leaving out
            // inherited members. Byte arrays print as hex pairs such as 01-2A.
            var properties = response.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            Console.WriteLine(ok ? string.Join(", ", properties.Select(p => p.Name + "=" + (p.GetValue(response) is byte[] b ? BitConverter.ToString(b) : p.GetValue(response))))
                : response.IsErrorResponse ? "error: " + response.Error : "no valid reply");
            return ok;
        }
    }
}
