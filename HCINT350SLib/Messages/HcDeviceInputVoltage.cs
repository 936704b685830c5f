/*
 * Holds the scaled input and battery readings from an input-voltage reply.
 */
namespace HCINT350SLib.Messages
{
    public class HcDeviceInputVoltage
    {
        public double Battery { get; set; }
        public double Input { get; set; }
        public double BatteryCharge { get; set; }
    }
}
