/*
 * Builds the device-ID request frame and reads the first two payload bytes as a big-endian 16-bit
 * value.
 */
using System;

namespace HCINT350SLib.Messages
{
    public class HcDeviceIDInfo
    {
        public static byte[] Request => new byte[] { 0x3a, 0x55, 0xaa, 0x0d, 0x00, 0x00, 0x00, 0x00 };

        public static HcDeviceID Parse(byte[] data)
        {
            var result = new HcDeviceID();
            if (data.Length > 1)
            {
                try
                {
                    // For example, bytes 0x12 and 0x34 give 18*256+52 = 4660. Payloads shorter
                    // than two bytes leave Value at 0.
                    result.Value = data[0] * 256 + data[1];
                }
                catch (Exception)
                {
                }
            }
            return result;
        }
    }
}
