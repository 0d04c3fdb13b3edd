using System;
using System.Linq;

namespace Example
{
    /// <summary>
    /// Short example of the Valvorix library: "Example.exe PART ARGS", one PART for each part of
    /// the library that HIUpdater does not call itself.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string part = args.Length > 0 ? args[0] : string.Empty;
            string[] rest = args.Length > 1 ? new ArraySegment<string>(args, 1, args.Length - 1).ToArray() : new string[0];
            switch (part)
            {
                case "dongle": return Dongle.Run(rest);
                case "ble": return Ble.Run(rest);
                case "gykopro": return GykoProExample.Run(rest);
                case "settings": return SettingsExample.Run(rest);
                default:
                    Console.Error.WriteLine("usage: Example.exe PART ARGS");
                    return 2;
            }
        }
    }
}
