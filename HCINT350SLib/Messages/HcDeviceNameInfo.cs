/*
 * Holds the seven request frames for the name parts and filters a reply payload down to its text
 * characters.
 */
namespace HCINT350SLib.Messages
{
    public class HcDeviceNameInfo
    {
        public static byte[] Request0 => new byte[] { 0x3a, 0x30, 0x0d, 0x00, 0x00, 0x00, 0x00, 0x00 };
        public static byte[] Request1 => new byte[] { 0x3a, 0x31, 0xce, 0x0d, 0x00, 0x00, 0x00, 0x00 };
        public static byte[] Request2 => new byte[] { 0x3a, 0x32, 0xcd, 0x0d, 0x00, 0x00, 0x00, 0x00 };
        public static byte[] Request3 => new byte[] { 0x3a, 0x33, 0xcc, 0x0d, 0x00, 0x00, 0x00, 0x00 };
        public static byte[] Request4 => new byte[] { 0x3a, 0x34, 0xcb, 0x0d, 0x00, 0x00, 0x00, 0x00 };
        public static byte[] Request5 => new byte[] { 0x3a, 0x35, 0xca, 0x0d, 0x00, 0x00, 0x00, 0x00 };
        public static byte[] Request6 => new byte[] { 0x3a, 0x36, 0xc9, 0x0d, 0x00, 0x00, 0x00, 0x00 };
        
        /// <summary>
        /// Keeps digits, space and every byte from 0x41 to 0x7a in their order, so the six
        /// characters between 'Z' and 'a' pass too, while NUL padding and other bytes are dropped.
        /// For example, 'U','P','S',' ',0x00 gives "UPS ", and an empty payload gives "".
        /// </summary>
        public static string Parse(byte[] data)
        {
            var result = "";
            foreach (var b in data)
                if (0x30 <= b && b <= 0x39 || 0x41 <= b && b <= 0x7a || b == 0x20) // 0-9, A-z, and space.
                    result += ((char)b).ToString();
            
            return result;
        }
    }
}
