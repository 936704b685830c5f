/*
 * Holds the status texts and raw values from a status reply; BatteryValue and RemainingCapacity
 * keep raw byte values.
 */
namespace HCINT350SLib.Messages
{
    public class HcDeviceStatus
    {
        public string Battery { get; set; }
        public int BatteryValue { get; set; }
        public string General { get; set; }
        public double RemainingCapacity { get; set; }
    }    
}
