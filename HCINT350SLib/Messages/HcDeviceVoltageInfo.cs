/*
 * Builds the voltage request and decodes the reply: byte 0 is a code looked up in two tables, and
 * byte 2 is one hex character that sets the nominal battery voltage. HcDevice passes InputScaled
 * and BatteryNominal from this result into the input-voltage and ranges parsers.
 */
using System;
using System.Collections.Generic;

namespace HCINT350SLib.Messages
{
    public class HcDeviceVoltageInfo
    {
        /// <summary>
        /// The two tables agree except for code 0x33, which is 208 nominal but scales as 230.
        /// </summary>
        static Dictionary<byte, int> nominalVoltage = new Dictionary<byte, int>()
        {
            { 0x30, 100 },
            { 0x31, 120 },
            { 0x32, 230 },
            { 0x33, 208 },
        };
        static Dictionary<byte, int> scaledVoltage = new Dictionary<byte, int>()
        {
            { 0x30, 100 },
            { 0x31, 120 },
            { 0x32, 230 },
            { 0x33, 230 },
        };

        public static byte[] Request => new byte[] { 0x3a, 0x56, 0xa9, 0x0d, 0x00, 0x00, 0x00, 0x00 };

        public static HcDeviceVoltage Parse(byte[] data)
        {
            var result = new HcDeviceVoltage();
            if (data.Length > 4)
            {
                try
                {
                    // An unknown code leaves both input values at 0, which then makes every
                    // reading scaled by them 0.
                    var p = data[0];
                    if (nominalVoltage.ContainsKey(p))
                        result.InputNominal = nominalVoltage[p];
                    if (scaledVoltage.ContainsKey(p))
                        result.InputScaled = scaledVoltage[p];

                    var s = string.Format("{0}", (char)data[2]);
                    // One hex character times 6: '2' gives 12 and 'C' gives 72. A non-hex
                    // character throws and is caught, leaving BatteryNominal at 0 while the input
                    // values stay set.
                    result.BatteryNominal = 6 * byte.Parse(s, System.Globalization.NumberStyles.HexNumber);
                }
                catch (Exception)
                {
                }
            }
            return result;
        }
    }
}
