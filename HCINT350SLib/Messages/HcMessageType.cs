namespace HCINT350SLib.Messages
{
    /// <summary>
    /// The type byte that a reply echoes first: the byte after ':' in the matching request.
    /// </summary>
    public enum HcMessageType
    {
        /// <summary>
        /// Outside the byte range, so no reply byte is read as Unknown.
        /// </summary>
        Unknown = -1,
        Protocol = 0x00,
        NamePart0 = 0x30,
        NamePart1 = 0x31,
        NamePart2 = 0x32,
        NamePart3 = 0x33,
        NamePart4 = 0x34,
        NamePart5 = 0x35,
        NamePart6 = 0x36,
        InputVoltage = 0x44,
        Firmware = 0x46,
        ChargeLevel = 0x4c,
        Ranges = 0x4d,
        PowerRating = 0x50,
        Status = 0x53,
        Temperature = 0x54,
        DeviceID = 0x55,
        Voltage = 0x56,
    }
}
