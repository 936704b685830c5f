/*
 * Builds the power-rating request and reads the decimal digits of the reply as one whole number.
 */
using System;

namespace HCINT350SLib.Messages
{
    public class HcDevicePowerRatingInfo
    {
        public static byte[] Request => new byte[] { 0x3a, 0x50, 0xaf, 0x0d, 0x00, 0x00, 0x00, 0x00 };

        public static HcDevicePowerRating Parse(byte[] data)
        {
            var result = new HcDevicePowerRating();
            if (data.Length > 4)
            {
                try
                {
                    var s = "";
                    // Digits are joined across the whole payload, so '0','3','5','0' gives 350,
                    // and digits separated by other bytes still join. No digits at all leaves an
                    // empty string that Convert.ToInt32 rejects; that error, like an overflow past
                    // int range, is caught and leaves VA at 0.
                    foreach (var x in data)
                        if (0x30 <= x && x <= 0x39) // 0-9
                            s += ((char)x).ToString();

                    result.VA = Convert.ToInt32(s);
                }
                catch (System.Exception)
                {
                }
            }
            return result;
        }
    }
}
