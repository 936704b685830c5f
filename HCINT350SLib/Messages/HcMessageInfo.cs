/*
 * Splits a raw report into a message type and a payload. Leading zero bytes are skipped, the next
 * byte is the type, and the bytes up to the first 0x0d are the payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HCINT350SLib.Messages
{
    public class HcMessageInfo
    {
        public static HcMessage Parse(byte[] data)
        {
            var i = 0;
            while (data.Length > i + 8 && data[i] == 0) i++;
            var result = new HcMessage();
            var buffer = new List<byte>();
            // At least 5 bytes must remain from i; shorter input returns a message with Type at
            // the enum's default and Data null.
            if (data.Length > i + 4)
            {
                try
                {
                    // The cast accepts any byte value, so a value not in the enum matches no case
                    // in HcDevice.
                    result.Type = (HcMessageType)data[i++];
                    // The payload ends at the first 0x0d or at the end of the array. For example,
                    // 0x56,'2','0','2',0x0d,0,0 gives Type (HcMessageType)0x56 and Data
                    // '2','0','2'.
                    while (i < data.Length && data[i] != 0x0d)
                        buffer.Add(data[i++]);

                    result.Data = buffer.ToArray();
                }
                catch
                {
                    // On any exception Type becomes Unknown and Data stays null, so HcDevice
                    // raises no OnChange for it.
                    result.Type = HcMessageType.Unknown;
                }
            }
            return result;
        }
    }
}
