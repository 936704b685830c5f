/*
 * Builds the firmware request frame and splits the reply payload into a run of digits and a run of
 * letters.
 */
namespace HCINT350SLib.Messages
{
    public class HcDeviceFirmwareInfo
    {
        /// <summary>
        /// A new array is built on each read, so a caller that changes it does not alter later
        /// requests.
        /// </summary>
        public static byte[] Request => new byte[] { 0x3a, 0x46, 0xb9, 0x0d, 0x00, 0x00, 0x00, 0x00 };

        public static HcDeviceFirmware Parse(byte[] data)
        {
            var result = new HcDeviceFirmware();
            try
            {
                foreach (var b in data)
                {
                    // Order within each group is kept. For example, a payload of '1','2','A','3'
                    // gives Version "123" and Revision "A". The 0x41–0x7a range also admits the
                    // six characters between 'Z' and 'a'. Other bytes are dropped, and a group
                    // with no characters stays null.
                    if (0x30 <= b && b <= 0x39) result.Version += ((char)b).ToString(); // 0-9
                    else if (0x41 <= b && b <= 0x7a) result.Revision += ((char)b).ToString(); // A-z
                }
            }
            catch (System.Exception)
            {
            }
            return result;
        }
    }
}
