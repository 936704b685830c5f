/*
 * Holds the load percentage and the battery charge current level read from a charge-level reply.
 */
namespace HCINT350SLib.Messages
{
    public class HcDeviceLevel
    {
        public int LoadPercent { get; set; }
        public int BatteryChargeCurrentLevel { get; set; }
    }
}
