/*
 * Holds the protocol version and builds its request frame; the parser writes the first two payload
 * bytes as four uppercase hex digits.
 */
using System;

namespace HCINT350SLib.Messages
{
    public class HcDeviceProtocol
    {
        public string Version { get; set; }
    }

    public class HcDeviceProtocolInfo
    {
        public static byte[] Request => new byte[] { 0x3a, 0x00, 0xff, 0x0d, 0x00, 0x00, 0x00, 0x00 };

        public static HcDeviceProtocol Parse(byte[] data)
        {
            var result = new HcDeviceProtocol();
            if (data.Length > 1)
            {
                try
                {
                    // For example, bytes 0x01 and 0x0A give "010A". Here the bytes are formatted
                    // as numbers rather than read as characters, and payloads shorter than two
                    // bytes leave Version null.
                    result.Version = string.Format("{0:X2}{1:X2}", data[0], data[1]);
                }
                catch (Exception)
                {
                }
            }
            return result;
        }
    }
}
