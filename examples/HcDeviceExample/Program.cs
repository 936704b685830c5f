using System;
using System.Linq;
using System.Threading;
using HCINT350SLib;
using HCINT350SLib.Datasource;
using HCINT350SLib.Messages;
using Newtonsoft.Json;

namespace HcDeviceExample
{
    /// <summary>
    /// Finds the first power unit of vendor 0x09AE, refreshes it once and prints each decoded value
    /// as OnChange reports it.
    /// </summary>
    static class Program
    {
        static int Main()
        {
            // FirstOrDefault yields null when no unit of this vendor is present, and the program
            // then exits with 1.
            var found = HidDevices.Enumerate(0x09AE).FirstOrDefault();
            if (found == null)
            {
                Console.WriteLine("No power unit found");
                return 1;
            }

            var device = new HcDevice(found);
            // The handler is attached before Refresh so that no early reply goes unprinted.
            device.OnChange += type => Console.WriteLine("{0}: {1}", type, JsonConvert.SerializeObject(Value(device, type)));
            device.Refresh();
            // Only replies reported within these 2.5 seconds are printed, because the device is
            // disposed right after.
            Thread.Sleep(2500);
            device.Dispose();
            return 0;
        }

        static object Value(HcDevice device, HcMessageType type)
        {
            switch (type)
            {
                case HcMessageType.Protocol: return device.Protocol;
                case HcMessageType.InputVoltage: return device.InputVoltage;
                case HcMessageType.Firmware: return device.Firmware;
                case HcMessageType.Ranges: return device.Ranges;
                case HcMessageType.PowerRating: return device.PowerRating;
                case HcMessageType.Status: return device.Status;
                case HcMessageType.Temperature: return device.Temperature;
                case HcMessageType.DeviceID: return device.DeviceID;
                case HcMessageType.Voltage: return device.Voltage;
                case HcMessageType.ChargeLevel: return "(not kept by HcDevice)";
                // Name and any other message type both print the decoded name.
                default: return device.Name.ToString();
            }
        }
    }
}
