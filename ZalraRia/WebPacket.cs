using System;

namespace ZalraRia
{
    /// <summary>
    /// The Mobius readings that go to the server, as read from the unit; DmzAddr is the server's
    /// address.
    /// </summary>
    public class WebPacket
    {
        /// <summary>
        /// Every reading is a string that starts as an empty string, so a reading that is never set
        /// is sent as "" rather than null. A null appears only if a caller assigns one.
        /// </summary>
        public string AcConnected { get; set; } = "";
        /// <summary>
        /// The readings are kept as text, so this class does no parsing, no unit conversion and no
        /// range check on any value.
        /// </summary>
        public string BackupBatteryStatus { get; set; } = "";
        public string BattCapacityFcc { get; set; } = "";
        public string BattCell1 { get; set; } = "";
        public string BattCell2 { get; set; } = "";
        public string BattCell3 { get; set; } = "";
        public string BattChargeLevel { get; set; } = "";
        public string BattCurrent { get; set; } = "";
        public string BattCycle { get; set; } = "";
        public string BattFetStatus { get; set; } = "";
        public string BattTemp { get; set; } = "";
        public string BattVoltage { get; set; } = "";
        public string BatteryErrors { get; set; } = "";
        public string BatteryMode { get; set; } = "";
        public string BatteryName { get; set; } = "";
        public string BatterySerialNo { get; set; } = "";
        public string BatteryStatus { get; set; } = "";
        public string BatteryVoltage { get; set; } = "";
        public string BubVoltage { get; set; } = "";
        public string ChargerStatus { get; set; } = "";
        public string ChargingStatus { get; set; } = "";
        public string CountDownTimer { get; set; } = "";
        public string CycleCount { get; set; } = "";
        /// <summary>
        /// DateTimeStamp has no initializer, so it stays default(DateTime) until a caller sets it.
        /// </summary>
        public DateTime DateTimeStamp { get; set; }
        public string Dc1AVoltage { get; set; } = "";
        public string Dc1BVoltage { get; set; } = "";
        public string Dc1CurrA { get; set; } = "";
        public string Dc1CurrB { get; set; } = "";
        public string Dc1Errors { get; set; } = "";
        public string Dc1Firmware { get; set; } = "";
        public string Dc1Status { get; set; } = "";
        public string Dc2CurrA { get; set; } = "";
        public string Dc2CurrB { get; set; } = "";
        public string Dc2Errors { get; set; } = "";
        public string Dc2Firmware { get; set; } = "";
        public string Dc2Status { get; set; } = "";
        public string Dc2VoltA { get; set; } = "";
        public string Dc2VoltB { get; set; } = "";
        public string DeviceMacAddress { get; set; } = "";
        public string DmzAddr { get; set; } = "";
        /// <summary>
        /// FlashBeacon is the only flag and stays false unless set.
        /// </summary>
        public bool FlashBeacon { get; set; }
        public string HolsterFirmware { get; set; } = "";
        public string IpAddr { get; set; } = "";
        public string Ipc { get; set; } = "";
        public string Lcdfirmware { get; set; } = "";
        public string LinkQuality { get; set; } = "";
        public string MainControlBoardFirmware { get; set; } = "";
        public string MaxCc { get; set; } = "";
        public string MeasuredVoltage { get; set; } = "";
        public string MedBoardFirmware { get; set; } = "";
        public string MovingFlag { get; set; } = "";
        public string OperationStatus { get; set; } = "";
        public string PcCurrUser { get; set; } = "";
        public string PfAlert { get; set; } = "";
        public string PfStatus { get; set; } = "";
        public string RemainingBattTime { get; set; } = "";
        public string RemainingBattTimeMin { get; set; } = "";
        public string SafetyAlert { get; set; } = "";
        public string SafetyStatus { get; set; } = "";
        public string SparePinStatus { get; set; } = "";
        public string Sut { get; set; } = "";
        public string WifiFirmware { get; set; } = "";
        public string WifiMacAddr { get; set; } = "";
        public string WorkstationSerialNumber { get; set; } = "";
        public string XMax { get; set; } = "";
        public string XVal { get; set; } = "";
        public string YMax { get; set; } = "";
        public string YVal { get; set; } = "";
        public string ZMax { get; set; } = "";
        public string ZVal { get; set; } = "";
    }
}
