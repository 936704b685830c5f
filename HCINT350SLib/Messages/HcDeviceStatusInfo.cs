/*
 * Builds the status request and decodes the reply. Byte 2 selects the battery and general status
 * texts from lookup tables. Byte 4 then overrides the general text by its bits and is also copied
 * as the remaining capacity.
 */
using System.Collections.Generic;

namespace HCINT350SLib.Messages
{
    public class HcDeviceStatusInfo
    {
        /// <summary>
        /// Keys are reply byte values, and two of the codes map to the same "Unknown" text.
        /// </summary>
        static Dictionary<byte, string> batteryStatus = new Dictionary<byte, string>()
        {
            { 0x30, "Battery OK" },
            { 0x31, "Battery bad - replace" },
            { 0x32, "Unknown" },
            { 0x33, "Overcurrent" },
            { 0x34, "Unknown" },
            { 0x35, "Battery fail(overcurrent)" }
        };

        /// <summary>
        /// Only three codes have a general text; other codes get an "Unknown value" message, which
        /// byte 4 then replaces when it is present.
        /// </summary>
        static Dictionary<byte, string> generalStatus = new Dictionary<byte, string>() {
            { 0x32, "CAL" },
            { 0x33, "OVER" },
            { 0x35, "OVER" }
        };

        /// <summary>
        /// Keyed by bit masks that are tested against byte 4, not by whole byte values.
        /// </summary>
        static Dictionary<byte, string> additionalStatus = new Dictionary<byte, string>() {
            { 0x04, "OFF" },
            { 0x01, "OB" },
            { 0x02, "OL" },
        };
        public static byte[] Request => new byte[] { 0x3a, 0x53, 0xac, 0x0d, 0x00, 0x00, 0x00, 0x00 };

        public static HcDeviceStatus Parse(byte[] data)
        {
            var result = new HcDeviceStatus();
            if (data.Length > 2)
            {
                // For example, byte 2 = 0x33 gives Battery "Overcurrent" and General "OVER", while
                // 0x36 gives "Unknown value for 36" for both.
                if (batteryStatus.ContainsKey(data[2]))
                    result.Battery = batteryStatus[data[2]];
                else
                    result.Battery = $"Unknown value for {data[2]:X2}";

                if (generalStatus.ContainsKey(data[2]))
                    result.General = generalStatus[data[2]];
                else
                    result.General = $"Unknown value for {data[2]:X2}";
                result.BatteryValue = data[2];
            }

            if (data.Length > 4)
            {
                // Bit 0x04 takes priority over 0x01, and with neither set the text is the 0x02
                // entry whether or not that bit is set. For example, 0x05 gives "OFF", 0x03 gives
                // "OB" and 0x00 gives "OL".
                if((data[4] & 0x04) > 0)
                    result.General = additionalStatus[0x04];
                else if ((data[4] & 0x01) > 0)
                    result.General = additionalStatus[0x01];
                else
                    result.General = additionalStatus[0x02];
                
            }

            // The same byte 4 is copied through its decimal string, so 0x64 gives 100.
            if (data.Length > 4)
                result.RemainingCapacity = double.Parse(data[4].ToString());

            return result;
        }
    }    
}
