/*
 * Holds the power rating parsed from a power-rating reply.
 */
namespace HCINT350SLib.Messages
{
    public class HcDevicePowerRating
    {
        /// <summary>
        /// Volt-Ampere
        /// </summary>
        public int VA { get; set; }
    }
}
