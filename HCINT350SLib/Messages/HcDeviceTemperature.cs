/*
 * Holds the temperature in both scales plus the input and nominal frequencies, all decoded from
 * one temperature reply.
 */
namespace HCINT350SLib.Messages
{
    public class HcDeviceTemperature
    {
        public double TemperatureCelsius { get; set; }
        public double TemperatureFahrenheit { get; set; }        
        public double InputFrequency { get; set; }
        public double NominalFrequency { get; set; }
    }
}
