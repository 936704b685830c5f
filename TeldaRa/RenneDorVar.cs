/*
 * Reads values from a battery power supply over a serial port and exposes them as static
 * properties. InitializePort finds COM ports by searching the registry for a VID/PID device key
 * and opens the first one that works. Each reading goes through GetResult, which writes a fixed
 * hex command, waits 500 ms and reads one reply ending in a carriage return. FormatData then
 * strips the "G<n>=" prefix before the text is parsed. The port must be opened through
 * InitializePort or Connect before any property is read, because every read uses the shared
 * psPort. TimeToChargeComplete keeps estimates in static fields between calls, so its result
 * depends on earlier calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.IO.Ports;
using System.Threading;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TeldaRa
{
    /// <summary>
    /// All state is static and shared by the whole process: one port, plus the charge-time
    /// estimates kept between calls.
    /// </summary>
    public static class RenneDorVar
    {
        /// <summary>
        /// Each command is hex text with bytes separated by spaces, and GetResult turns it into
        /// bytes through FromHex; changing a byte changes what the device is asked for.
        /// </summary>
        public const string TemperatureCommand = @"47 34 37 c4 c0 e2 ca f8 0d 0d";
        public const string TotalDischargesCommand = @"47 36 36 e6 8c c8 eb d8 0d 0d";
        public const string AverageDischargeLevelCommand = @"47 36 38 95 e2 cd bb e0 0d 0d";
        public const string Pack1PluggedInCommand = @"47 34 ef d5 a7 f8 c0 0d 0d";
        public const string Pack2PluggedInCommand = @"47 35 d4 94 c1 f1 f0 0d 0d";
        public const string Pack3PluggedInCommand = @"47 36 98 d6 eb ea a0 0d 0d";
        public const string Pack4PluggedInCommand = @"47 37 a3 97 8d e3 90 0d 0d";
        public const string Pack5PluggedInCommand = @"47 38 eb b8 ee ba 98 0d 0d";
        public const string Pack6PluggedInCommand = @"47 39 d0 f9 88 b3 a8 0d 0d";
        public const string BatteryCapacityCommand = @"47 36 33 de 96 96 a3 a0 0d 0d";
        public const string TopChargeTimeCommand = @"47 33 30 ac 89 c2 fc d8 0d 0d";
        public const string ChargeStateCommand = @"47 33 32 db 8a 8e ee b8 0d 0d";
        public const string ChargeFlagCommand = @"47 36 39 ae a3 ab b2 d0 0d 0d";
        public const string AHRatingCommand = @"47 31 30 b5 84 8e d4 c8 0d 0d";
        public const string BatteryQualityCommand = @"47 36 34 91 8f 84 f9 b8 0d 0d";
        public const string AmpHoursCommand = @"47 36 31 a9 95 da b1 c0 0d 0d";
        public const string BatteryLoadCorrectedCurrentCommand = @"47 36 35 aa ce e2 f0 88 0d 0d";
        public const string BatteryCurrentCommand = @"47 32 9b 8d d3 ab e8 0d 0d";
        public const string BatteryVoltageCommand = @"47 31 d7 cf f9 b0 b8 0d 0d";
        public const string BatteryLoadPowerWatts = @"47 34 34 88 82 c8 d1 a8 0d 0d";

        /// <summary>
        /// Walks HKLM\SYSTEM\CurrentControlSet\Enum three levels deep and collects the PortName of
        /// every device instance whose key name matches the VID and PID. The "." in the pattern
        /// matches any single character between the two parts. An entry without a PortName value is
        /// added as null.
        /// </summary>
        static List<string> ComPortNames(String VID, String PID)
        {
            var reg = new Regex(string.Format(@"^VID_{0}.PID_{1}", VID, PID), RegexOptions.IgnoreCase);
            var comports = new List<String> { };
            using (var rk = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum"))
            foreach (var sk1 in rk.GetSubKeyNames())
            {
                using (var rk2 = rk.OpenSubKey(sk1))
                {
                    foreach (var sk2 in rk2.GetSubKeyNames())
                    {
                        if (reg.Match(sk2).Success)
                        {
                            using (var rk3 = rk2.OpenSubKey(sk2))
                            {
                                foreach (var sk3 in rk3.GetSubKeyNames())
                                {
                                    // An instance without a "Device Parameters" subkey has no
                                    // port and is skipped.
                                    using (var instance = rk3.OpenSubKey(sk3))
                                    using (var rk4 = instance.OpenSubKey("Device Parameters"))
                                        if (rk4 != null)
                                            comports.Add((string)rk4.GetValue("PortName"));
                                }
                            }
                        }
                    }
                }
            }
            return comports;
        }

        /// <summary>
        /// InitializePort replaces this instance, so it holds only the most recently opened port.
        /// </summary>
        public static SerialPort psPort = new SerialPort();

        public static bool IsPortOpen
        {
            get
            {
                return psPort != null && psPort.IsOpen;
            }
        }
        /// <summary>
        /// Closes and then disposes the current port, but keeps the reference, so a new port has to
        /// come from InitializePort before the next read.
        /// </summary>
        public static void ClosePort()
        {
            if (psPort != null && psPort.IsOpen)
                psPort.Close();

            if (psPort != null)
            {
                psPort.Dispose();
            }
        }


        #region device
        /// <summary>
        /// Opens the port, then sends three fixed commands 500 ms apart and reads after the second
        /// and third. The replies are thrown away, and the return value only says whether the port
        /// opened.
        /// </summary>
        public static bool Connect()
        {
            string usbConnect = "5a-2d-31-0d";
            string usbConnectExtended = "5a-2d-31-f7-e7-c5-8a-88-0d-0d";
            string usbLoading = "47 32 9b 8d d3 ab e8 0d 0d";

            byte[] usbConnectByte = FromHex(usbConnect);
            byte[] usbConnectByteExtended = FromHex(usbConnectExtended);
            byte[] usbLoadingByte = FromHex(usbLoading);

            bool isOpened = InitializePort();

            if (isOpened)
            {
                WritePort(usbConnectByte);
                Thread.Sleep(500);
                WritePort(usbConnectByteExtended);
                Thread.Sleep(500);
                ReadPort();

                WritePort(usbLoadingByte);
                Thread.Sleep(500);
                ReadPort();
            }
            return isOpened;
        }

        static void WritePort(string hex)
        {
            WritePort(FromHex(hex));
        }
        static void WritePort(byte[] command)
        {
            psPort.Write(command, 0, command.Length);
        }
        /// <summary>
        /// ReadLine stops at the "\r" set as NewLine in InitializePort. A timeout after 2000 ms, or
        /// any other failure, returns "0", so numeric callers read a dead link as zero and not as
        /// an error. The ASCII round trip turns any non-ASCII character into "?", which FormatData
        /// later removes.
        /// </summary>
        static string ReadPort()
        {
            psPort.ReadTimeout = 2000;
            try
            {
                var reply = psPort.ReadLine();
                var bytes = Encoding.ASCII.GetBytes(reply);
                return Encoding.ASCII.GetString(bytes);
            }
            catch (Exception)
            {
                return "0";
            }
        }
        /// <summary>
        /// Writes lowercase two-digit hex with no separators; for example {0x0d, 0x5a} becomes
        /// "0d5a".
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }
        /// <summary>
        /// Does one blocking round trip of at least 500 ms, so a property that issues several
        /// commands takes several times that.
        /// </summary>
        public static string GetResult(string hex)
        {
            WritePort(hex);
            Thread.Sleep(500);
            return ReadPort();
        }
        /// <summary>
        /// Removes dashes and spaces, then converts each pair of characters; for example "5a-2d"
        /// gives {0x5a, 0x2d}. An odd leftover character is dropped by the integer division, and a
        /// non-hex pair throws FormatException.
        /// </summary>
        public static byte[] FromHex(string hex)
        {
            hex = hex.Replace("-", "").Replace(" ", "");
            byte[] raw = new byte[hex.Length / 2];
            for (int i = 0; i < raw.Length; i++)
                raw[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return raw;
        }

        /// <summary>
        /// The reply carries the parameter number after "G", so the id must be the enum value; for
        /// example BatteryParameters.P47_Heatsink_Temperature gives 47, and "G47=31.5" becomes
        /// "31.5". For P02 the prefix is "G2=", not "G02=".
        /// </summary>
        public static string FormatData(string data, int id)
        {
            return data.Replace("G" + id + "=", "").Replace("?", "");
        }

        /// <summary>
        /// These two fields hold the LiFE state-7 estimate and the time it was last set or counted
        /// down. TimeToChargeComplete reads them in state 9.
        /// </summary>
        static double lastSLAMinutes = 0;
        static DateTime lastSLAMinuteCheck = DateTime.Now;
        /// <summary>
        /// The first state-9 estimate, kept between calls of TimeToChargeComplete.
        /// </summary>
        static double SavedMins = 0.0;

        #endregion

        #region library
        /// <summary>
        /// Tries only ports that both match in the registry and appear in SerialPort.GetPortNames,
        /// in the order GetPortNames gives them. If opening one throws, it moves on to the next,
        /// and it returns true at the first port that opens. The line settings below must match the
        /// device, or every reply will fail to parse or will time out.
        /// </summary>
        public static bool InitializePort()
        {
            var registryPorts = ComPortNames("0451", "3410");

            if (registryPorts.Count > 0)
            {
                // for each port that matches the device, see if opens
                foreach (string s in SerialPort.GetPortNames())
                {
                    if (registryPorts.Contains(s))
                    {
                        psPort = new SerialPort(s);
                        psPort.RtsEnable = false;
                        psPort.DtrEnable = false;
                        // Replies end in a carriage return, and ReadPort depends on this to know
                        // where a reply ends.
                        psPort.NewLine = "\r";
                        psPort.BaudRate = 38400;
                        psPort.ReadBufferSize = 512;
                        psPort.WriteBufferSize = 512;
                        try
                        {
                            if (!psPort.IsOpen)
                                psPort.Open();
                            return psPort.IsOpen;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            else
            {
                Console.WriteLine("No COM ports found");
            }

            return false;
        }


        /// <summary>
        /// TryParse leaves temp at 0 when the reply does not parse, so a bad reply reads as 0
        /// degrees and does not throw. The value is rounded to two decimals.
        /// </summary>
        public static double Temperature
        {
            get
            {
                var tempString = GetResult(TemperatureCommand);
                decimal temp;
                decimal.TryParse(FormatData(tempString, (int)BatteryParameters.P47_Heatsink_Temperature), NumberStyles.Number, CultureInfo.InvariantCulture, out temp);
                return (double)Math.Round(temp, 2);
            }
        }

        /// <summary>
        /// Scales the discharge count by the unused part of an average discharge; for example 120
        /// discharges at an average level of 25 gives 120 × 0.75 = 90. A reply that fails to parse
        /// counts as 0.
        /// </summary>
        public static double CycleCount
        {
            get
            {
                var TotalDischarges = GetResult(TotalDischargesCommand);
                var AvgDischargeLevel = GetResult(AverageDischargeLevelCommand);

                int TotalDischargesInt = 0;
                int.TryParse(FormatData(TotalDischarges, (int)BatteryParameters.P66_Total_Discharges), out TotalDischargesInt);

                double AvgDischargePercent = 0;
                double.TryParse(FormatData(AvgDischargeLevel, (int)BatteryParameters.P68_Average_Discharge_Level), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out AvgDischargePercent);

                return Math.Round((TotalDischargesInt * (1 - (AvgDischargePercent / 100))), 0);
            }
        }

        public static string Chemistry
        {
            get
            {
                return "NiMH";
            }
        }

        public static double BatteryCapacity
        {
            // Double.Parse throws on text that is not a number. A timed-out read gives "0" and so
            // returns 0.
            get { return Double.Parse(FormatData(GetResult(BatteryCapacityCommand), (int)BatteryParameters.P63_Battery_Capacity), CultureInfo.InvariantCulture); }
        }

        public static bool Chargining
        {
            get
            {
                var Chargining = false;
                // Any nonzero flag counts as charging, so a timed-out read ("0") reports not
                // charging.
                if (Double.Parse(FormatData(GetResult(ChargeFlagCommand), (int)BatteryParameters.P69_Charge_Flag), CultureInfo.InvariantCulture) != 0)
                {
                    Chargining = true;
                }
                return Chargining;
            }
        }

        /// <summary>
        /// Issues three commands, counting the one made by BatteryCapacity. The topping-time
        /// formula runs only when Chemistry is "LiFE", the charge state is 9 and capacity is below
        /// 100; otherwise the result is the raw capacity.
        /// </summary>
        public static double BatteryPercentageRemaining
        {
            get
            {
                double returnval = 0.0;
                var ToppingTime = GetResult(TopChargeTimeCommand);
                var ChargeState = GetResult(ChargeStateCommand);

                double topping = Double.Parse(FormatData(ToppingTime, (int)BatteryParameters.P30_Topping_Charge_Time), CultureInfo.InvariantCulture);
                double capacity = BatteryCapacity;
                double charge = Double.Parse(FormatData(ChargeState, (int)BatteryParameters.P32_Charge_State), CultureInfo.InvariantCulture);

                if (Chemistry == "LiFE" && charge == 9 && capacity < 100)
                {
                    double remaining = (100 - capacity) / (3 / 4.0);
                    returnval = capacity + (remaining * (topping / 3600));
                }
                else
                {
                    returnval = capacity;
                }
                return returnval;
            }
        }

        /// <summary>
        /// Returns minutes. Current is taken as an absolute value with a floor of 0.22, and
        /// negative amp-hours count as 0. For example, 11 Ah at 0.1 A is raised to 0.22 A and gives
        /// 11 / 0.22 × 60 = 3000.
        /// </summary>
        public static double BatteryTimeRemaining
        {
            get
            {
                var batteryAmpHours = GetResult(AmpHoursCommand);
                var batteryLoadCorrectedCurrent = GetResult(BatteryLoadCorrectedCurrentCommand);

                double amphours = double.Parse(FormatData(batteryAmpHours, (int)BatteryParameters.P61_Amp_Hours), CultureInfo.InvariantCulture);
                double currentOut = Math.Abs(double.Parse(FormatData(batteryLoadCorrectedCurrent, (int)BatteryParameters.P65_Battery_Load_Corrected_Current), CultureInfo.InvariantCulture));
                if (currentOut < .22) currentOut = .22;
                if (amphours < 0) amphours = 0;
                return (amphours / currentOut) * 60;
            }
        }

        /// <summary>
        /// Issues six commands and then calls BatteryPercentageRemaining, which issues three more,
        /// so each read takes at least 4.5 s. When the charge state is below 7 the result stays 0
        /// unless the LiFE branch sets it.
        /// </summary>
        public static double TimeToChargeComplete
        {
            get
            {
                var batteryAHRating = GetResult(AHRatingCommand);
                var batteryQuality = GetResult(BatteryQualityCommand);
                var batteryAmpHours = GetResult(AmpHoursCommand);
                var batteryLoadCorrectedCurrent = GetResult(BatteryLoadCorrectedCurrentCommand);
                var batteryChargeState = GetResult(ChargeStateCommand);
                var batteryCurrent = GetResult(BatteryCurrentCommand);

                double batteryRating = double.Parse(FormatData(batteryAHRating, (int)BatteryParameters.P10_A_H_Rating), CultureInfo.InvariantCulture);
                double batteryHealth = double.Parse(FormatData(batteryQuality, (int)BatteryParameters.P64_Battery_Quality), CultureInfo.InvariantCulture);
                double amphours = double.Parse(FormatData(batteryAmpHours, (int)BatteryParameters.P61_Amp_Hours), CultureInfo.InvariantCulture);
                double correctedCurrent = double.Parse(FormatData(batteryLoadCorrectedCurrent, (int)BatteryParameters.P65_Battery_Load_Corrected_Current), CultureInfo.InvariantCulture);
                double ChargeCheck = double.Parse(FormatData(batteryChargeState, (int)BatteryParameters.P32_Charge_State), CultureInfo.InvariantCulture);
                double batteryCurrentOut = double.Parse(FormatData(batteryCurrent, (int)BatteryParameters.P02_Battery_Current), CultureInfo.InvariantCulture);

                double pct = BatteryPercentageRemaining;
                string chem = Chemistry;
                double OutMins = 0.0;

                if (ChargeCheck >= 7)
                {
                    if (correctedCurrent <= 0) correctedCurrent = .01;
                    // For example, a rating of 50 Ah, health 0.9, 30 Ah present and 5 A gives (45
                    // − 30) / 5 × 60 = 180 minutes. A current of zero or below is replaced by 0.01
                    // so the division stays finite.
                    OutMins = ((batteryRating * batteryHealth) - amphours) / (correctedCurrent) * 60;
                    //figure out remaining time based on current draw...
                }
                if (ChargeCheck == 9)
                {
                    // The first state-9 estimate caps the later state-9 reads.
                    if (SavedMins == 0) SavedMins = OutMins;
                    // If the first state-9 estimate is 0, nothing is latched, and the next state-9
                    // call tries again.
                    if (OutMins > SavedMins) OutMins = SavedMins;
                }
                else
                {
                    // Leaving state 9 clears the cap, so the next time state 9 is entered a fresh
                    // estimate is latched.
                    SavedMins = 0;
                }
                if (chem == "LiFE")
                {
                    //  LiFE behavior is different.
                    if (ChargeCheck == 7)
                    {
                        // Uses a fixed 45 Ah target, with the time in hours turned to minutes,
                        // less 30 minutes. The result is stored so that state 9 can count down
                        // from it.
                        OutMins = ((3600 / batteryCurrentOut) * ((45) - amphours)) / 60;
                        OutMins = OutMins - 30;
                        lastSLAMinutes = OutMins;
                        lastSLAMinuteCheck = DateTime.Now;

                    }
                    else if (ChargeCheck == 9)
                    {
                        double calc = (3600 / batteryCurrentOut) * ((45) - amphours);
                        if (calc == 0) calc = 1;
                        calc = (batteryCurrentOut - 4) * (4200 / calc);
                        OutMins = calc / 60;

                        // Counts down at most one minute per call, and only once a minute has
                        // passed since the last check. Calls spaced further apart still subtract
                        // only one.
                        if (DateTime.Compare(lastSLAMinuteCheck.AddMinutes(1.0), DateTime.Now) < 0)
                        {
                            lastSLAMinuteCheck = DateTime.Now;
                            lastSLAMinutes--;
                        }
                        OutMins = lastSLAMinutes;
                    }
                }
                return OutMins;
            }
        }

        /// <summary>
        /// Quality is capped at 1 and turned into a percentage, but values below zero are not
        /// clamped. Rounding through decimal removes double noise; for example 0.67000012 becomes
        /// 67.000012 and then 67.
        /// </summary>
        public static double BatteryHealth
        {
            get
            {
                double batteryQuality = double.Parse(FormatData(GetResult(BatteryQualityCommand), (int)BatteryParameters.P64_Battery_Quality), CultureInfo.InvariantCulture);
                if (batteryQuality > 1)
                {
                    batteryQuality = 1;
                }
                // Round after control check result shows as 67.000012
                batteryQuality = Convert.ToDouble(Math.Round(Convert.ToDecimal(batteryQuality * 100), 2, MidpointRounding.AwayFromZero));
                return batteryQuality;
            }
        }
        
        public static double BatteryAmps
        {
            get { return Double.Parse(FormatData(GetResult(BatteryCurrentCommand), (int)BatteryParameters.P02_Battery_Current), CultureInfo.InvariantCulture); }
        }
        
        public static double BatteryVolts
        {
            get { return Double.Parse(FormatData(GetResult(BatteryVoltageCommand), (int)BatteryParameters.P01_Battery_Voltage), CultureInfo.InvariantCulture); }
        }
        
        public static double BatteryWattHours
        {
            get { return Double.Parse(FormatData(GetResult(BatteryLoadPowerWatts), (int)BatteryParameters.P44_Load_Power_Watts), CultureInfo.InvariantCulture); }
        }

        public static double AmpHours
        {
            get { return Double.Parse(FormatData(GetResult(AmpHoursCommand), (int)BatteryParameters.P61_Amp_Hours), CultureInfo.InvariantCulture); }
        }

        #endregion

    }
}

namespace TeldaRa
{
    /// <summary>
    /// The members have no explicit values, so each one's number equals its Pnn prefix (P47 is 47).
    /// FormatData builds the reply prefix from that number, so inserting or reordering members
    /// would break parsing.
    /// </summary>
    public enum BatteryParameters
    {
        P00_Status_Register,
        P01_Battery_Voltage,
        P02_Battery_Current,
        P03_Battery_Power_Watts,
        P04_Pack_1_Plugged_In,
        P05_Pack_2_Plugged_In,
        P06_Pack_3_Plugged_In,
        P07_Pack_4_Plugged_In,
        P08_Pack_5_Plugged_In,
        P09_Pack_6_Plugged_In,
        P10_A_H_Rating,
        P11_Pack_1_Temperature,
        P12_Pack_2_Temperature,
        P13_Pack_3_Temperature,
        P14_Pack_4_Temperature,
        P15_Pack_5_Temperature,
        P16_Pack_6_Temperature,
        P17_Temperature_Rise_Per_Minute_Pack_1,
        P18_Temperature_Rise_Per_Minute_Pack_2,
        P19_Temperature_Rise_Per_Minute_Pack_3,
        P20_Temperature_Rise_Per_Minute_Pack_4,
        P21_Temperature_Rise_Per_Minute_Pack_5,
        P22_Temperature_Rise_Per_Minute_Pack_6,
        P23_Volt_Status_X1000_Pack_1,
        P24_Volt_Status_X1000_Pack_2,
        P25_Volt_Status_X1000_Pack_3,
        P26_Volt_Status_X1000_Pack_4,
        P27_Volt_Status_X1000_Pack_5,
        P28_Volt_Status_X1000_Pack_6,
        P29_Quick_Charge_Time,
        P30_Topping_Charge_Time,
        P31_Float_Charge_Time,
        P32_Charge_State,
        P33_Reason_for_Drop_Quick_Charge_Pack_1,
        P34_Reason_for_Drop_Quick_Charge_Pack_2,
        P35_Reason_for_Drop_Quick_Charge_Pack_3,
        P36_Reason_for_Drop_Quick_Charge_Pack_4,
        P37_Reason_for_Drop_Quick_Charge_Pack_5,
        P38_Reason_for_Drop_Quick_Charge_Pack_6,
        P39_Number_of_Packs_Charging,
        P40_AVR_DIS_CNTR,
        P41_Current_Command,
        P42_Load_Voltage,
        P43_Load_Current,
        P44_Load_Power_Watts,
        P45_AVE_DIS_ACU,
        P46_AC_Frequency,
        P47_Heatsink_Temperature,
        P48_LED_Full,
        P49_LED_75,
        P50_LED_50,
        P51_LED_25,
        P52_LED_Low,
        P53_LED_AC_on,
        P54_LED_Charging,
        P55_USB_Software_Major_Version,
        P56_USB_Software_Minor_Version,
        P57_USB_Software_Revision,
        P58_Power_Software_Major_Version,
        P59_Power_Software_Minor_Version,
        P60_Power_Software_Revision,
        P61_Amp_Hours,
        P62_Total_Power,
        P63_Battery_Capacity,
        P64_Battery_Quality,
        P65_Battery_Load_Corrected_Current,
        P66_Total_Discharges,
        P67_Deep_Discharges,
        P68_Average_Discharge_Level,
        P69_Charge_Flag,
        P70_Battery_Flag,
        P71_Quick_Amp_Hours,
        P72_PS_Hardware_Rev,
        P73_USB_Hardware_Rev,
    }

    /// <summary>
    /// Each member has an explicit value instead of a sequence number.
    /// </summary>
    public enum BatteryStates
    {
        Discharging = 0x908070,
        Charging = 0xE1E4FF,
        Unknown = 0xFF901E,
        Dual = 0xFF902E,
    }

    /// <summary>
    /// Numbering starts at 1, so default(PowerSupplyState), which is 0, is not a named member.
    /// </summary>
    public enum PowerSupplyState
    {
        Charging = 1,
        Discharging = 2,
        Charged = 3,
        Unknown = 4,
        NoBattery = 5,
        Idle = 6,
        Empty = 7,
    }
}
