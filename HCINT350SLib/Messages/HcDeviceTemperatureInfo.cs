/*
 * Builds the temperature request and decodes six payload bytes. Two hex characters give the
 * temperature, three hex characters give the input frequency in tenths, and one code byte gives
 * the nominal frequency.
 */
using System;
using System.Collections.Generic;

namespace HCINT350SLib.Messages
{
    public class HcDeviceTemperatureInfo
    {
        /// <summary>
        /// Only these two codes are known; any other code leaves NominalFrequency at 0.
        /// </summary>
        static Dictionary<byte, double> nominalFrequency = new Dictionary<byte, double>()
        {
            { 0x30, 50 },
            { 0x31, 60 },
        };
        
        public static byte[] Request => new byte[] { 0x3a, 0x54, 0xab, 0x0d, 0x00, 0x00, 0x00, 0x00 };

        public static HcDeviceTemperature Parse(byte[] data)
        {
            var result = new HcDeviceTemperature();
            if (data.Length > 5)
            {
                try
                {
                    var s = string.Format("{0}{1}", (char)data[0], (char)data[1]);
                    var temp = byte.Parse(s, System.Globalization.NumberStyles.HexNumber); // UPS outlet temperature.

                    // For example, 'A','0' is 160, so Celsius is 160*0.3636-21 = 37.176 and
                    // Fahrenheit is 37.176*1.8+32 = 98.9168.
                    result.TemperatureCelsius = temp * 0.3636 - 21;
                    result.TemperatureFahrenheit = result.TemperatureCelsius * 1.8 + 32;

                    s = string.Format("{0}{1}{2}", (char)data[2], (char)data[3], (char)data[4]);
                    // For example, '1','F','4' is 500, which becomes 50.0 after the division;
                    // dividing the double keeps the tenths.
                    result.InputFrequency = int.Parse(s, System.Globalization.NumberStyles.HexNumber);
                    result.InputFrequency /= 10;

                    // An earlier bad hex character throws before this step, leaving this and every
                    // later field at 0.
                    if(nominalFrequency.ContainsKey(data[5]))
                        result.NominalFrequency = nominalFrequency[data[5]];
                }
                catch (Exception)
                {
                }
            }
            return result;
        }
    }
}
