/*
 * Builds the ranges request and reads two pairs of ASCII hex digits from the reply as the minimum,
 * then the maximum. Both are scaled by the input voltage from an earlier voltage reply.
 */
using System;

namespace HCINT350SLib.Messages
{
    public class HcDeviceRangesInfo
    {
        public static byte[] Request => new byte[] { 0x3a, 0x4d, 0xb2, 0x0d, 0x00, 0x00, 0x00, 0x00 };

        public static HcDeviceRanges Parse(byte[] data, double scaledInputVoltage = 0d)
        {
            var result = new HcDeviceRanges();
            if (data.Length > 3)
            {
                try
                {
                    // For example, '6','0' parse to 96; with scaledInputVoltage 230 the minimum
                    // becomes 96*230/120 = 184. With the default of 0, both limits come out 0.
                    var s = string.Format("{0}{1}", (char)data[0], (char)data[1]);
                    result.MinVoltage = byte.Parse(s, System.Globalization.NumberStyles.HexNumber);
                    result.MinVoltage*= scaledInputVoltage / 120;
                    s = string.Format("{0}{1}", (char)data[2], (char)data[3]);
                    // A non-hex pair throws and is caught, leaving that limit and any limit set
                    // after it at 0.
                    result.MaxVoltage = byte.Parse(s, System.Globalization.NumberStyles.HexNumber);
                    result.MaxVoltage*= scaledInputVoltage / 120;
                }
                catch (Exception)
                {
                }
            }
            return result;
        }
    }
}
