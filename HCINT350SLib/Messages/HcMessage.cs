/*
 * Pairs the message type taken from a reply's first non-padding byte with the payload bytes that
 * follow it.
 */
namespace HCINT350SLib.Messages
{
    public class HcMessage
    {
        public HcMessageType Type { get; set; }
        public byte[] Data { get; set; }
    }
}
