/*
 * Builds the input-voltage request and reads the first four payload bytes as two pairs of ASCII
 * hex digits. These become the input and battery readings, scaled by values from an earlier
 * voltage reply.
 */
using System;

namespace HCINT350SLib.Messages
{
    public class HcDeviceInputVoltageInfo
    {
        const double MAX_VOLT = 14.7;
        const double MIN_VOLT = 11;
        
        public static byte[] Request => new byte[] { 0x3a, 0x44, 0xbb, 0x0d, 0x00, 0x00, 0x00, 0x00 };

        public static HcDeviceInputVoltage Parse(byte[] data, double scaledInputVoltage = 0d, double nominalBatteryVoltage = 0d)
        {
            var result = new HcDeviceInputVoltage();
            if (data.Length > 3)
            {
                try
                {
                    // For example, characters 'F','0' parse to 240; with scaledInputVoltage 230
                    // the input becomes 240*230/120 = 460, and with the default of 0 it becomes 0.
                    var s = string.Format("{0}{1}", (char)data[0], (char)data[1]);
                    result.Input = byte.Parse(s, System.Globalization.NumberStyles.HexNumber);
                    result.Input *= scaledInputVoltage / 120;
                    s = string.Format("{0}{1}", (char)data[2], (char)data[3]);
                    // The battery pair is scaled by nominalBatteryVoltage/120 in the same way. A
                    // non-hex character throws, and the catch keeps what was already set, so a bad
                    // battery pair leaves Input filled and Battery at 0.
                    result.Battery = byte.Parse(s, System.Globalization.NumberStyles.HexNumber);
                    result.Battery *= nominalBatteryVoltage / 120;
                }
                catch (Exception)
                {
                }
            }
            return result;
        }
    }
}
