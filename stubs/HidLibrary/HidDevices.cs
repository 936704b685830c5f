// Stand-in for the HidLibrary package (HidDevices), which no registry here serves. The devices
// are listed in the environment variable HID_DEVICES as "vid:pid:reportLength:path" entries in
// hex, hex, decimal and a file path, separated by ';'; reportLength counts the report id byte.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace HCINT350SLib.Datasource
{
    public static class HidDevices
    {
        static IEnumerable<HidDevice> Listed()
        {
            var list = Environment.GetEnvironmentVariable("HID_DEVICES") ?? "";
            foreach (var entry in list.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = entry.Split(new[] { ':' }, 4);
                yield return new HidDevice(parts[3],
                    int.Parse(parts[0], NumberStyles.HexNumber),
                    int.Parse(parts[1], NumberStyles.HexNumber),
                    int.Parse(parts[2]));
            }
        }

        /// <summary>
        /// The listed devices of this vendor (and of one of the product ids, when given) whose
        /// path exists now.
        /// </summary>
        public static IEnumerable<HidDevice> Enumerate(int vendorId, params int[] productIds)
        {
            return Listed().Where(d => d.VendorId == vendorId
                                       && (productIds.Length == 0 || productIds.Contains(d.ProductId))
                                       && d.IsConnected).ToList();
        }

        public static HidDevice GetDevice(string devicePath)
        {
            return Listed().FirstOrDefault(d => d.DevicePath == devicePath);
        }
    }
}
