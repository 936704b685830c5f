namespace HidUsb.Alnevex.PowerSystem.Mobius.Commands
{
    // The query text of each command: the board's code, a colon, then the name less its "Get".
    public static class MainControlBoard
    {
        /// <summary>
        /// Every entry except SendShutdownPacket is read through GetMobiusVal.
        /// </summary>
        public const string GetBubChargerStatus = "MCB:BubChargerStatus";
        public const string GetBubVoltage = "MCB:BubVoltage";
        public const string GetControlBoardFirmwareVersion = "MCB:ControlBoardFirmwareVersion";
        public const string GetCountDownTimer = "MCB:CountDownTimer";
        public const string GetMainBatteryVoltage = "MCB:MainBatteryVoltage";
        public const string GetSparePinStatus = "MCB:SparePinStatus";
        public const string GetWorkstationSerialNumber = "MCB:WorkstationSerialNumber";
        /// <summary>
        /// This is the only command that is written with WriteUsb rather than read. MobiusPower
        /// sends it once the countdown falls below 3.
        /// </summary>
        public const string SendShutdownPacket = "MCB:SendShutdownPacket";
    }

    /// <summary>
    /// Holster values come back as text. MobiusPower converts ChargeLevel, Current and Temperature
    /// to numbers and reads RemainingTime as a whole number of minutes.
    /// </summary>
    public static class Holster
    {
        public const string GetAcConnected = "HOL:AcConnected";
        public const string GetAxisX = "HOL:AxisX";
        public const string GetAxisXMax = "HOL:AxisXMax";
        public const string GetAxisY = "HOL:AxisY";
        public const string GetAxisYMax = "HOL:AxisYMax";
        public const string GetAxisZ = "HOL:AxisZ";
        public const string GetAxisZMax = "HOL:AxisZMax";
        public const string GetBatteryErrors = "HOL:BatteryErrors";
        public const string GetBatteryMode = "HOL:BatteryMode";
        public const string GetBatteryName = "HOL:BatteryName";
        public const string GetBatteryStatus = "HOL:BatteryStatus";
        public const string GetCell1 = "HOL:Cell1";
        public const string GetCell2 = "HOL:Cell2";
        public const string GetCell3 = "HOL:Cell3";
        public const string GetChargeLevel = "HOL:ChargeLevel";
        public const string GetChargingStatus = "HOL:ChargingStatus";
        public const string GetCurrent = "HOL:Current";
        public const string GetCycleCount = "HOL:CycleCount";
        public const string GetFetStatus = "HOL:FetStatus";
        public const string GetFullChargeCapacity = "HOL:FullChargeCapacity";
        public const string GetHolsterFirmwareVersion = "HOL:HolsterFirmwareVersion";
        public const string GetMaxCycleCount = "HOL:MaxCycleCount";
        public const string GetMovingFlag = "HOL:MovingFlag";
        public const string GetOperationStatus = "HOL:OperationStatus";
        public const string GetPowerFactorAlert = "HOL:PowerFactorAlert";
        public const string GetPowerFactorStatus = "HOL:PowerFactorStatus";
        public const string GetRemainingTime = "HOL:RemainingTime";
        public const string GetSafetyAlert = "HOL:SafetyAlert";
        public const string GetSafetyStatus = "HOL:SafetyStatus";
        public const string GetSerialNumber = "HOL:SerialNumber";
        public const string GetTemperature = "HOL:Temperature";
        public const string GetVoltage = "HOL:Voltage";
    }

    public static class MedicalBin
    {
        /// <summary>
        /// Several classes share a member name such as GetFirmwareVersion. Only the prefix before
        /// the colon tells them apart.
        /// </summary>
        public const string GetFirmwareVersion = "MED:FirmwareVersion";
    }

    public static class DirectCurrentBoard1
    {
        public const string GetCurrentChannel1 = "DC1:CurrentChannel1";
        public const string GetCurrentChannel2 = "DC1:CurrentChannel2";
        public const string GetErrors = "DC1:Errors";
        public const string GetFirmwareVersion = "DC1:FirmwareVersion";
        public const string GetStatus = "DC1:Status";
        public const string GetVoltageChannel1 = "DC1:VoltageChannel1";
        public const string GetVoltageChannel2 = "DC1:VoltageChannel2";
    }

    /// <summary>
    /// This mirrors DirectCurrentBoard1 name for name. Only the prefix differs, so keep the two
    /// lists in step.
    /// </summary>
    public static class DirectCurrentBoard2
    {
        public const string GetCurrentChannel1 = "DC2:CurrentChannel1";
        public const string GetCurrentChannel2 = "DC2:CurrentChannel2";
        public const string GetErrors = "DC2:Errors";
        public const string GetFirmwareVersion = "DC2:FirmwareVersion";
        public const string GetStatus = "DC2:Status";
        public const string GetVoltageChannel1 = "DC2:VoltageChannel1";
        public const string GetVoltageChannel2 = "DC2:VoltageChannel2";
    }

    public static class Wifi
    {
        public const string GetAccessPointMacAddress = "WIFI:AccessPointMacAddress";
        public const string GetDeviceMacAddress = "WIFI:DeviceMacAddress";
        public const string GetFirmwareVersion = "WIFI:FirmwareVersion";
        public const string GetIpAddress = "WIFI:IpAddress";
        public const string GetLinkQuality = "WIFI:LinkQuality";
    }

    public static class Lcd
    {
        public const string GetFirmwareVersion = "LCD:FirmwareVersion";
    }
}
