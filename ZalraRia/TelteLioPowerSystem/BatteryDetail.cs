/*
 * A plain data holder of auto-properties with no logic, validation or defaults. Every string
 * property therefore starts as null, and OnAc starts as false, until something assigns it.
 */
namespace ZalraRia.TelteLioPowerSystem
{
    /// <summary>
    /// Per-battery values held as strings exactly as read from the device. Only OnAc is typed. It
    /// is filled by the TelteLio code; the TrippLite class only creates an instance.
    /// </summary>
    internal class BatteryDetail
    {
        /// <summary>
        /// Because the values are strings, a caller must parse them before any comparison or
        /// arithmetic. Any field that was never assigned is null, not an empty string.
        /// </summary>
        public string BatteryType { get; set; }
        public string BatteryCapacity { get; set; }
        public string BattSerial { get; set; }
        public string BatteryMakeDate { get; set; }
        public string BatteryName { get; set; }
        public string LowChargeThreshold { get; set; }
        public string MinutesRemaining { get; set; }
        public string StateOfHealth { get; set; }
        public bool OnAc { get; set; }
        public string InputLineVoltage { get; set; }
        public string OutputVoltage { get; set; }
        public string OutputFreq { get; set; }
        public string OutLoadCurrent { get; set; }
        public string OutLoadpctUnit { get; set; }
        public string ChargerVdc { get; set; }
        public string ChargingStatus { get; set; }
        public string UnitTemperature { get; set; }
        public string MinutesOfRuntime { get; set; }
        public string FullChargeCap { get; set; }
        public string Soc { get; set; }
        public string SocPct { get; set; }
        public string SmartBatteryTemp { get; set; }
        /// <summary>
        /// Hours and minutes are kept in two separate strings. Nothing here keeps them consistent
        /// with RemainingBattTime, MinutesRemaining or MinutesOfRuntime; whoever fills the object
        /// decides that.
        /// </summary>
        public string RemainingHrs { get; set; }
        public string RemainingMins { get; set; }
        public string ProtocolVersion { get; set; }
        public string FirmwareVersion { get; set; }
        public string SerialNo { get; set; }
        public string WorkstationSerialNo { get; set; }
        public string DevicePartNo { get; set; }
        public string OutputRatedCap { get; set; }
        public string NominalFreq { get; set; }
        public string NominalVoltsIn { get; set; }
        public string NominalVoltsOut { get; set; }
        public string BatteryVoltage { get; set; }
        public string BattChargeLevel { get; set; }
        public string RemainingBattTime { get; set; }
    }
}
