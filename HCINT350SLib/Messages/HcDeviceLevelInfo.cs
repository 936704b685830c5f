/*
 * Builds the charge-level request and reads two pairs of ASCII hex digits from the reply payload.
 */
using System;

namespace HCINT350SLib.Messages
{
    public class HcDeviceLevelInfo
    {
        public static byte[] Request => new byte[] { 0x3a, 0x4c, 0xb3, 0x0d, 0x00, 0x00, 0x00, 0x00 };

        public static HcDeviceLevel Parse(byte[] data)
        {
            var result = new HcDeviceLevel();
            if (data.Length > 1)
            {
                try
                {
                    // For example, '3','2' is 0x32, which gives a LoadPercent of 50.
                    var s = string.Format("{0}{1}", (char)data[0], (char)data[1]);
                    result.LoadPercent = byte.Parse(s, System.Globalization.NumberStyles.HexNumber); // UPS load indication in percentage.
                    // With a payload of only two or three bytes, reading bytes 2 and 3 throws and
                    // the exception is caught, so BatteryChargeCurrentLevel stays 0 while
                    // LoadPercent keeps its value.
                    s = string.Format("{0}{1}", (char)data[2], (char)data[3]);
                    result.BatteryChargeCurrentLevel = byte.Parse(s, System.Globalization.NumberStyles.HexNumber);
                }
                catch (Exception)
                {
                }
            }
            return result;
        }
    }
}
