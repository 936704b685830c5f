/*
 * Holds the device ID as one integer built from two reply bytes.
 */
namespace HCINT350SLib.Messages
{
    public class HcDeviceID
    {
        public int Value { get; set; }
    }

}
