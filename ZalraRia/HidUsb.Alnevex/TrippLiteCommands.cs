namespace HidUsb.Alnevex.PowerSystem
{
    /// <summary>
    /// Keys are the page and usage in hex without "0x". For example, "84,5A" is page 0x84, usage
    /// 0x5A.
    /// </summary>
    public static class TrippLite
    {
        /// <summary>
        /// "page,id" in hex: the HID Power Device usage page 0x84 or the Battery System page 0x85 where
        /// the name matches a usage there, else the vendor page 0xFFFF.
        /// </summary>
        public static class Commands
        {
            public const string ActualVoltage = "84,30";
            public const string BatteryCurrent = "84,31";
            public const string Temperature = "84,36";
            public const string ConfigVoltage = "84,40";
            public const string ConfigFrequency = "84,42";
            public const string ConfigApparentPower = "84,43";
            public const string InputVMin = "84,53";
            public const string InputVMax = "84,54";
            public const string AudibleAlarmControl = "84,5A";
            public const string UpsStatus = "84,02";
            public const string ModelString = "84,FE";
            public const string SmartBatteryStatus = "85,02";
            public const string RemainingCapacityLimit = "85,29";
            public const string CapacityMode = "85,2C";
            public const string RemainingCapacity = "85,66";
            /// <summary>
            /// The numbered pairs (FullChargeCapacity, DesignCapacity, CapacityGranularity) read
            /// the same quantity from two different usages.
            /// </summary>
            public const string FullChargeCapacity1 = "85,67";
            public const string RunTimeToEmpty = "85,68";
            public const string CycleCount = "85,6B";
            public const string DesignCapacity1 = "85,83";
            public const string Rechargeable = "85,8B";
            public const string WarningCapacityLimit = "85,8C";
            public const string CapacityGranularity1 = "85,8D";
            public const string CapacityGranularity2 = "85,8E";
            public const string ACPresent = "85,D0";
            /// <summary>
            /// The vendor page ids run 01 to 09 in order. All values are const, so callers compile
            /// them in and must be rebuilt after a change.
            /// </summary>
            public const string ExternalBatteryType = "FFFF,01";
            public const string DesignCapacity2 = "FFFF,02";
            public const string SmartBatteryReportedVoltage = "FFFF,03";
            public const string FullChargeCapacity2 = "FFFF,04";
            public const string ChargerCurrent = "FFFF,05";
            public const string ModelStringOffset = "FFFF,06";
            public const string UpsType = "FFFF,07";
            public const string BatteryTemperature1 = "FFFF,08";
            public const string UnitNumber = "FFFF,09";
        }
    }
}
