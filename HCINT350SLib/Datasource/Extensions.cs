/*
 * Extension methods that decode a byte buffer as UTF-8 or UTF-16 text and cut the result at the
 * first NUL character, so zero padding after the text is dropped; with no NUL the whole decoded
 * string is returned.
 */
using System;
using System.Text;

namespace HCINT350SLib.Datasource
{
    public static class Extensions
    {
        public static string ToUTF8String(this Byte[] buffer)
        {
            string value = System.Text.Encoding.UTF8.GetString(buffer);
            var index = value.IndexOf('\0');
            return index >= 0 ? value.Substring(0, index) : value;
        }

        public static string ToUTF16String(this Byte[] buffer)
        {
            string value = System.Text.Encoding.Unicode.GetString(buffer);
            var index = value.IndexOf('\0');
            return index >= 0 ? value.Substring(0, index) : value;
        }
    }
}
