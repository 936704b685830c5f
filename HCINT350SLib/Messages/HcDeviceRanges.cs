/*
 * Holds the lower and upper voltage limits from a ranges reply, already scaled.
 */
namespace HCINT350SLib.Messages
{
    public class HcDeviceRanges
    {
        public double MaxVoltage { get; set; }
        public double MinVoltage { get; set; }
    }    
}
