/*
 * Holds the nominal battery voltage, the nominal input voltage and the input voltage used to scale
 * other replies.
 */
namespace HCINT350SLib.Messages
{
    public class HcDeviceVoltage
    {
        public double BatteryNominal { get; set; }
        public double InputNominal { get; set; }
        public double InputScaled { get; set; }
    }
}
