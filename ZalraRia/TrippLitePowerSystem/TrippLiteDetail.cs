namespace ZalraRia.TrippLitePowerSystem
{
    /// <summary>
    /// Readings from the unit, all kept as strings, exactly as formatted for the report. The
    /// numeric fields are parsed back with Convert or double.Parse wherever arithmetic is needed,
    /// so they must hold numbers in the current culture's format.
    /// </summary>
    public class TrippLiteDetail
    {
        public string ActualVoltage { get; set; }
        public string ConfigVoltage { get; set; }
        public string AudibleAlarmControl { get; set; }
        public string CapacityMode { get; set; }
        public string RemainingCapacityLimit { get; set; }
        public string FullChargeCapacity1 { get; set; }
        public string DesignCapacity1 { get; set; }
        public string WarningCapacityLimit { get; set; }
        public string CapacityGranularity1 { get; set; }
        public string CapacityGranularity2 { get; set; }
        public string Rechargeable { get; set; }
        public string RunTimeToEmpty { get; set; }
        public string RemainingCapacity { get; set; }
        public string SmartBatteryStatus { get; set; }
        public string ExternalBatteryType { get; set; }
        public string CycleCount { get; set; }
        public string DesignCapacity2 { get; set; }
        public string SmartBatteryReportedVoltage { get; set; }
        /// <summary>
        /// First holds the unit's VA rating, then current times 1000, both set in NewData.
        /// </summary>
        public string FullChargeCapacity2 { get; set; }
        public string Temperature { get; set; }
        public string BatteryCurrent { get; set; }
        public string ConfigFrequency { get; set; }
        public string ConfigApparentPower { get; set; }
        public string ChargerCurrent { get; set; }
        public string ModelString { get; set; }
        public string ModelStringOffset { get; set; }
        public string UpsType { get; set; }
        public string BatteryTemperature1 { get; set; }
        public string UnitNumber { get; set; }
        public string UpsStatus { get; set; }
        public string InputVMin { get; set; }
        /// <summary>
        /// Holds the live input voltage after a D reply and the maximum of the range after an M
        /// reply, whichever came last.
        /// </summary>
        public string InputVMax { get; set; }
        public string BatterySerialNo { get; set; }
        public string WorkstationSerialNo { get; set; }
        /// <summary>
        /// "1" means running on AC power; any other value is treated as running on battery.
        /// </summary>
        public string OnAc { get; set; }
        public string Firmware { get; set; }
    }
}
