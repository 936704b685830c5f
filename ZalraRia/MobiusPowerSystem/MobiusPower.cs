using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using Connect;
using HidUsb.Alnevex.PowerSystem.Mobius.Commands;
using MelvaRio;
using Timer = System.Timers.Timer;

namespace ZalraRia.MobiusPowerSystem
{
    /// <summary>
    /// Drives the Mobius workstation from static state on timer threads. Each countdown tick polls
    /// the boards over USB, mirrors values into WebPacket and WcfStatus, sends removal and
    /// insertion packets, and shuts Windows down as the countdown runs out.
    /// </summary>
    public static class MobiusPower
    {

        private static bool _firstTime = true;
        /// <summary>
        /// The globals are in seconds and the timers take milliseconds; a PacketInterval of 30
        /// gives 30000. A zero or negative interval makes Timer throw during type initialisation.
        /// </summary>
        private static readonly Timer PowerSystemGetDataTimer = new Timer(1000*PowerSystemGlobals.GetDataInterval);
        private static readonly Timer PacketTimer = new Timer(1000*PowerSystemGlobals.PacketInterval);
         private static readonly Timer CountDownTimer = new Timer(1000);//1 second
        /// <summary>
        /// 15*60*1000 is 900000 ms, or 15 minutes. It is one-shot and clears FlashBeacon when it
        /// fires.
        /// </summary>
        public static readonly Timer MobiusFlashTimer = new Timer(15*60*1000);

        /// <summary>
        /// Counts ticks since the last periodic GetCurrentInfo.
        /// </summary>
        private static int _timerCnt = 0;

        private static string _lastBatterySerialNo = "";

        /// <summary>
        /// Set from the removal packet until an insertion packet with a serial goes out. This sends
        /// each packet once per removal.
        /// </summary>
        private static bool _removalPacketSent = false;

        /// <summary>
        /// Only the first call initialises; later calls return at once. Notify is hooked before the
        /// initial read, so a device arriving during it is still seen.
        /// </summary>
        public static void ProcessMobiusPower()
        {
            if (_firstTime)
            {
                _firstTime = false;

                PowerSystemGlobals.MsgError("Mobius Power - Init");

                PowerSystemGlobals.WebPacket.DmzAddr = PowerSystemGlobals.GetApdmz();

                PowerSystemGlobals.HidUsb.Notify += MobiusUsb_Notify;

                // GetInitialInfo also starts CountDownTimer, whether connected or not.
                GetInitialInfo();

                PacketTimer.Elapsed += PacketTimer_Elapsed;
                PacketTimer.Start();

                CountDownTimer.Elapsed += CountDownTimer_Elapsed;
                

                MobiusFlashTimer.AutoReset = false;
                MobiusFlashTimer.Elapsed += MobiusFlashTimer_Elapsed;
            }

        }

        private static void MobiusFlashTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            MobiusFlashTimer.Enabled = false;
            PowerSystemGlobals.FlashBeacon = false;
        }

        /// <summary>
        /// The timer stops on entry and restarts on exit, so ticks never overlap however long the
        /// queries take. Exceptions are logged and the timer still restarts. Only the
        /// countdown-below-3 path leaves it stopped.
        /// </summary>
        private static void CountDownTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            CountDownTimer.Stop();
            Msg("Timer=" + _timerCnt + " CountdownTimer->" + PowerSystemGlobals.WebPacket.CountDownTimer);

            //get countdown timer for every query
             try
             {
                 // From 0, tick 12 sees 11 and refreshes. After the reset to 1, every 11th tick
                 // refreshes.
                 if (_timerCnt++ > 10 || _timerCnt == 0)
                 {
                     _timerCnt = 1;
                     GetCurrentInfo();
                 }
                 // A countdown that fails to parse becomes 150, above both thresholds, so a failed
                 // read never triggers removal or shutdown.
                 PowerSystemGlobals.WebPacket.CountDownTimer =
                     ConvertCountDown(PowerSystemGlobals.GetMobiusVal(MainControlBoard.GetCountDownTimer));
                     LoadMonitorVals();
                 
                 var ctn = Convert.ToInt32(PowerSystemGlobals.WebPacket.CountDownTimer);
                 // Below 120, one removal packet goes out per removal. An empty battery serial is
                 // sent as "None".
                 if (ctn < 120)
                 {
                     Msg("CountDown->" + PowerSystemGlobals.WebPacket.CountDownTimer);
                     if (!_removalPacketSent)
                     {
                         if (PowerSystemGlobals.WebPacket.BatterySerialNo == "")
                             PowerSystemGlobals.WebPacket.BatterySerialNo = "None";
                         PowerSystemGlobals.SendPacket(PowerSystemGlobals.BuildRemovalPacket(PowerSystemGlobals.WebPacket));
                         _removalPacketSent = true;
                     }
                 }
                 else
                 {
                     // Back at 120 or above after a removal, the serial is re-read. If it is
                     // empty, the flag stays set and the next tick tries again.
                     if (_removalPacketSent) //1st time after battery inserted
                     {
                         PowerSystemGlobals.WebPacket.BatterySerialNo =
                             PowerSystemGlobals.GetMobiusVal(Holster.GetSerialNumber);
                         if (PowerSystemGlobals.WebPacket.BatterySerialNo != "")
                         {
                             PowerSystemGlobals.SendPacket(PowerSystemGlobals.BuildInsertionPacket(PowerSystemGlobals.WebPacket));
                             _removalPacketSent = false;
                         }
                     }
                 }

                 // Below 31, a forced Windows shutdown in 1 second starts once, guarded by
                 // WindowsShuttingDown.
                 if (ctn < 31)
                 {
                     if (!PowerSystemGlobals.WindowsShuttingDown)
                     {
                         System.Diagnostics.Process.Start("ShutDown", "/s /f /t 1");
                     }
                     PowerSystemGlobals.WindowsShuttingDown = true;
                     // Below 3, the main board is told to shut down, then USB is closed and
                     // disposed, which ends its watch thread. Returning skips the timer restart.
                     if (ctn < 3)
                     {
                         if (!PowerSystemGlobals.HidUsb.Disposed && PowerSystemGlobals.HidUsb.IsConnected)
                         {
                             PowerSystemGlobals.WriteUsb(MainControlBoard.SendShutdownPacket);
                             PowerSystemGlobals.HidUsb.Disconnect();
                             PowerSystemGlobals.HidUsb.Dispose();
                         }
                         return;
                     }
                 }
             }
             catch (Exception ex)
             {
                 Msg("Error on CountDownTimer " + ex.Message);
             }

            CountDownTimer.Start();

        }

        /// <summary>
        /// Status goes out only while USB is open, every PacketInterval seconds.
        /// </summary>
        private static void PacketTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (PowerSystemGlobals.HidUsb.IsConnected)
            {

                PowerSystemGlobals.SendPacket(PowerSystemGlobals.Buildstring(PowerSystemGlobals.WebPacket));
            }
        }

        private static void PowerSystemGetDataTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
        }

        /// <summary>
        /// Reads the values that do not change (firmware, serials, addresses) once, then does a
        /// full GetCurrentInfo. The startup packet goes out only with a workstation serial.
        /// </summary>
        private static void GetInitialInfo()
        {
            Msg("GetInitialInfo");

            if (PowerSystemGlobals.HidUsb.IsConnected)
            {
                var sw = new System.Diagnostics.Stopwatch();
                sw.Start();

                PowerSystemGlobals.WebPacket.MedBoardFirmware =
                    PowerSystemGlobals.GetMobiusVal(MedicalBin.GetFirmwareVersion);
                PowerSystemGlobals.WebPacket.Dc1Firmware =
                    PowerSystemGlobals.GetMobiusVal(DirectCurrentBoard1.GetFirmwareVersion);
                PowerSystemGlobals.WebPacket.Dc2Firmware =
                    PowerSystemGlobals.GetMobiusVal(DirectCurrentBoard2.GetFirmwareVersion);
                PowerSystemGlobals.WebPacket.WifiMacAddr =
                    PowerSystemGlobals.GetMobiusVal(Wifi.GetAccessPointMacAddress);
                PowerSystemGlobals.WebPacket.MainControlBoardFirmware =
                    PowerSystemGlobals.GetMobiusVal(MainControlBoard.GetControlBoardFirmwareVersion);
                PowerSystemGlobals.WebPacket.HolsterFirmware =
                    PowerSystemGlobals.GetMobiusVal(Holster.GetHolsterFirmwareVersion);
                PowerSystemGlobals.WebPacket.WifiFirmware = PowerSystemGlobals.GetMobiusVal(Wifi.GetFirmwareVersion);
                PowerSystemGlobals.WebPacket.WorkstationSerialNumber =
                    PowerSystemGlobals.GetMobiusVal(MainControlBoard.GetWorkstationSerialNumber);
                PowerSystemGlobals.WebPacket.Lcdfirmware = PowerSystemGlobals.GetMobiusVal(Lcd.GetFirmwareVersion);
                PowerSystemGlobals.WebPacket.IpAddr = PowerSystemGlobals.GetMobiusVal(Wifi.GetIpAddress);
                PowerSystemGlobals.WebPacket.DeviceMacAddress =
                    PowerSystemGlobals.GetMobiusVal(Wifi.GetDeviceMacAddress);
                PowerSystemGlobals.WebPacket.DateTimeStamp = DateTime.Now;
                PowerSystemGlobals.WebPacket.PcCurrUser = GetCurrUser();

                sw.Stop();
                Msg("Elapsed initial = " + sw.ElapsedMilliseconds);
                Msg("GetInitialInfo " + PowerSystemGlobals.WebPacket);

                Msg("1st time get all");
                GetCurrentInfo(true);

                if (PowerSystemGlobals.WebPacket.WorkstationSerialNumber != "")
                {
                    //send startup packet - after initial info 
                    PowerSystemGlobals.SendPacket(BuildStartupPacket());
                }

            }
            else
            {
                Msg("GetInitialInfo - Mobius not connected");
            }

            CountDownTimer.Start();
        }

        private static int _loop = 0;

        /// <summary>
        /// Without getAll, calls alternate. When _loop reaches 1, the first group is read; on the
        /// next call _loop reaches 2, the second group is read and _loop resets to 0. getAll reads
        /// both groups and resets.
        /// </summary>
        private static void GetCurrentInfo(bool getAll=false)
        {
            Msg("Get Current Info");
            // This returns before _loop is counted, so the alternation resumes where it left off.
            if (!PowerSystemGlobals.HidUsb.IsConnected)
            {
                Msg("Not connected");
                return; //mobius not connected to workstation or too busy to reply 
            }
            _loop++;
             var sw = new System.Diagnostics.Stopwatch();
            sw.Start();
             // Any failing query or conversion, such as a non-numeric remaining time, silently
             // abandons the rest of the pass. Fields already read keep their new values, the rest
             // keep their old ones, and LoadMonitorVals is skipped.
             try
             {
                 PowerSystemGlobals.WebPacket.CountDownTimer =
                     ConvertCountDown(PowerSystemGlobals.GetMobiusVal(MainControlBoard.GetCountDownTimer));
                 if (_loop == 1 | getAll)
                 {

                     PowerSystemGlobals.WebPacket.BatterySerialNo =
                         PowerSystemGlobals.GetMobiusVal(Holster.GetSerialNumber);
                     if (PowerSystemGlobals.WebPacket.BatterySerialNo != "")
                     {
                         _lastBatterySerialNo = PowerSystemGlobals.WebPacket.BatterySerialNo;
                     }
                     PowerSystemGlobals.WebPacket.BatteryName = PowerSystemGlobals.GetMobiusVal(Holster.GetBatteryName);
                     PowerSystemGlobals.WebPacket.MaxCc = PowerSystemGlobals.GetMobiusVal(Holster.GetMaxCycleCount);
                     PowerSystemGlobals.WebPacket.MeasuredVoltage =
                         PowerSystemGlobals.GetMobiusVal(MainControlBoard.GetMainBatteryVoltage);
                     PowerSystemGlobals.WebPacket.OperationStatus =
                         PowerSystemGlobals.GetMobiusVal(Holster.GetOperationStatus);
                     PowerSystemGlobals.WebPacket.BubVoltage = PowerSystemGlobals.GetMobiusVal(MainControlBoard.GetBubVoltage);
                     PowerSystemGlobals.WebPacket.BackupBatteryStatus =
                         PowerSystemGlobals.GetMobiusVal(MainControlBoard.GetBubChargerStatus);
                     PowerSystemGlobals.WebPacket.CycleCount = PowerSystemGlobals.GetMobiusVal(Holster.GetCycleCount);
                     PowerSystemGlobals.WebPacket.LinkQuality = PowerSystemGlobals.GetMobiusVal(Wifi.GetLinkQuality);
                     PowerSystemGlobals.WebPacket.BatteryErrors = PowerSystemGlobals.GetMobiusVal(Holster.GetBatteryErrors);
                     PowerSystemGlobals.WebPacket.BatteryStatus = PowerSystemGlobals.GetMobiusVal(Holster.GetBatteryStatus);
                     PowerSystemGlobals.WebPacket.BattCurrent = PowerSystemGlobals.GetMobiusVal(Holster.GetCurrent);
                     PowerSystemGlobals.WebPacket.BatteryVoltage = PowerSystemGlobals.GetMobiusVal(Holster.GetVoltage);
                     // BattVoltage is always a copy of BatteryVoltage.
                     PowerSystemGlobals.WebPacket.BattVoltage = PowerSystemGlobals.WebPacket.BatteryVoltage;
                     PowerSystemGlobals.WebPacket.BattCell1 = PowerSystemGlobals.GetMobiusVal(Holster.GetCell1);
                     PowerSystemGlobals.WebPacket.BattCell2 = PowerSystemGlobals.GetMobiusVal(Holster.GetCell2);
                     PowerSystemGlobals.WebPacket.BattCell3 = PowerSystemGlobals.GetMobiusVal(Holster.GetCell3);
                     PowerSystemGlobals.WebPacket.Dc1AVoltage =
                         PowerSystemGlobals.GetMobiusVal(DirectCurrentBoard1.GetVoltageChannel1);
                     PowerSystemGlobals.WebPacket.Dc1BVoltage =
                         PowerSystemGlobals.GetMobiusVal(DirectCurrentBoard1.GetVoltageChannel2);
                     PowerSystemGlobals.WebPacket.Dc1CurrA =
                         PowerSystemGlobals.GetMobiusVal(DirectCurrentBoard1.GetCurrentChannel1);
                     PowerSystemGlobals.WebPacket.Dc1CurrB =
                         PowerSystemGlobals.GetMobiusVal(DirectCurrentBoard1.GetCurrentChannel2);
                     PowerSystemGlobals.WebPacket.Dc1Status = PowerSystemGlobals.GetMobiusVal(DirectCurrentBoard1.GetStatus);
                     PowerSystemGlobals.WebPacket.Dc1Errors = PowerSystemGlobals.GetMobiusVal(DirectCurrentBoard1.GetErrors);
                 }

                 if (_loop >= 2 | getAll)
                 {
                     PowerSystemGlobals.WebPacket.Dc2VoltA =
                         PowerSystemGlobals.GetMobiusVal(DirectCurrentBoard2.GetVoltageChannel1);
                     PowerSystemGlobals.WebPacket.Dc2VoltB =
                         PowerSystemGlobals.GetMobiusVal(DirectCurrentBoard2.GetVoltageChannel2);
                     PowerSystemGlobals.WebPacket.Dc2CurrA =
                         PowerSystemGlobals.GetMobiusVal(DirectCurrentBoard2.GetCurrentChannel1);
                     PowerSystemGlobals.WebPacket.Dc2CurrB =
                         PowerSystemGlobals.GetMobiusVal(DirectCurrentBoard2.GetCurrentChannel2);
                     PowerSystemGlobals.WebPacket.Dc2Status = PowerSystemGlobals.GetMobiusVal(DirectCurrentBoard2.GetStatus);
                     PowerSystemGlobals.WebPacket.Dc2Errors = PowerSystemGlobals.GetMobiusVal(DirectCurrentBoard2.GetErrors);
                     PowerSystemGlobals.WebPacket.BattFetStatus = PowerSystemGlobals.GetMobiusVal(Holster.GetFetStatus);
                     PowerSystemGlobals.WebPacket.ChargingStatus = PowerSystemGlobals.GetMobiusVal(Holster.GetChargingStatus);
                     PowerSystemGlobals.WebPacket.BattCapacityFcc =
                         PowerSystemGlobals.GetMobiusVal(Holster.GetFullChargeCapacity);
                     PowerSystemGlobals.WebPacket.MovingFlag = PowerSystemGlobals.GetMobiusVal(Holster.GetMovingFlag);
                     PowerSystemGlobals.WebPacket.XMax = PowerSystemGlobals.GetMobiusVal(Holster.GetAxisXMax);
                     PowerSystemGlobals.WebPacket.XVal = PowerSystemGlobals.GetMobiusVal(Holster.GetAxisX);
                     PowerSystemGlobals.WebPacket.YVal = PowerSystemGlobals.GetMobiusVal(Holster.GetAxisY);
                     PowerSystemGlobals.WebPacket.YMax = PowerSystemGlobals.GetMobiusVal(Holster.GetAxisYMax);
                     PowerSystemGlobals.WebPacket.ZVal = PowerSystemGlobals.GetMobiusVal(Holster.GetAxisZ);
                     PowerSystemGlobals.WebPacket.ZMax = PowerSystemGlobals.GetMobiusVal(Holster.GetAxisZMax);
                     PowerSystemGlobals.WebPacket.BattTemp = PowerSystemGlobals.GetMobiusVal(Holster.GetTemperature);
                     PowerSystemGlobals.WebPacket.SafetyStatus = PowerSystemGlobals.GetMobiusVal(Holster.GetSafetyStatus);
                     PowerSystemGlobals.WebPacket.SafetyAlert = PowerSystemGlobals.GetMobiusVal(Holster.GetSafetyAlert);
                     PowerSystemGlobals.WebPacket.PfAlert = PowerSystemGlobals.GetMobiusVal(Holster.GetPowerFactorAlert);
                     PowerSystemGlobals.WebPacket.PfStatus = PowerSystemGlobals.GetMobiusVal(Holster.GetPowerFactorStatus);
                     PowerSystemGlobals.WebPacket.AcConnected =
                         ConvertTrueFalse(PowerSystemGlobals.GetMobiusVal(Holster.GetAcConnected));
                     PowerSystemGlobals.WebPacket.BattChargeLevel = PowerSystemGlobals.GetMobiusVal(Holster.GetChargeLevel);
                     PowerSystemGlobals.WebPacket.BattCycle = PowerSystemGlobals.GetMobiusVal(Holster.GetCycleCount);
                     PowerSystemGlobals.WebPacket.BatteryMode = PowerSystemGlobals.GetMobiusVal(Holster.GetBatteryMode);
                     PowerSystemGlobals.WebPacket.RemainingBattTime = PowerSystemGlobals.GetMobiusVal(Holster.GetRemainingTime);
                     PowerSystemGlobals.WebPacket.RemainingBattTimeMin =
                         RemainingTimeMinutes(PowerSystemGlobals.WebPacket.RemainingBattTime);
                     // Whole seconds since boot.
                     PowerSystemGlobals.WebPacket.Sut = ((long)GetUpTime().TotalSeconds).ToString();
                     PowerSystemGlobals.WebPacket.Ipc = "1";
                     PowerSystemGlobals.WebPacket.SparePinStatus = PowerSystemGlobals.GetMobiusVal(MainControlBoard.GetSparePinStatus);
                     PowerSystemGlobals.WebPacket.ChargerStatus = PowerSystemGlobals.GetMobiusVal(MainControlBoard.GetBubChargerStatus);
                     Msg("--->Remaining Time: "+PowerSystemGlobals.WebPacket.RemainingBattTimeMin);
                     _loop = 0;
                 }

                LoadMonitorVals();
                sw.Stop();

            }

             catch (Exception)
             {
             }
            Msg("Elapsed Current = " + sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// Only "False" and "0" map to "0". Anything else, including an empty string, maps to "1".
        /// </summary>
        private static string ConvertTrueFalse(string tf)
        {
            if (tf == "False" || tf=="0")
                return "0";
            return "1";
        }



        /// <summary>
        /// Copies in order. The first failing step, such as an empty charge level throwing
        /// FormatException or no IPv4 address, skips every later field for this pass, and those
        /// fields keep their previous values.
        /// </summary>
        private static void LoadMonitorVals()
        {
            try
            {
                PowerSystemGlobals.WcfStatus.ChargeLevel = Convert.ToInt32(PowerSystemGlobals.WebPacket.BattChargeLevel);
                PowerSystemGlobals.WcfStatus.RemainingTime = PowerSystemGlobals.WebPacket.RemainingBattTimeMin;
                Msg("Remaining:" + PowerSystemGlobals.WcfStatus.RemainingTime);
                PowerSystemGlobals.WcfStatus.UsbConnected = PowerSystemGlobals.HidUsb.IsConnected;
                PowerSystemGlobals.WcfStatus.DateTimeStamp = DateTime.Now;
                PowerSystemGlobals.WcfStatus.CountDownTimer = Convert.ToInt32(PowerSystemGlobals.WebPacket.CountDownTimer);
                PowerSystemGlobals.WebPacket.FlashBeacon = PowerSystemGlobals.FlashBeacon;
                PowerSystemGlobals.WcfStatus.FlashBeacon = PowerSystemGlobals.WebPacket.FlashBeacon;
                Msg("Flash:" + PowerSystemGlobals.WcfStatus.FlashBeacon);

                // Charging reflects AC presence only.
                PowerSystemGlobals.WcfStatus.Charging = (PowerSystemGlobals.WebPacket.AcConnected == "1");
                PowerSystemGlobals.WcfStatus.BatteryTemperature = Convert.ToDouble(PowerSystemGlobals.WebPacket.BattTemp);
                PowerSystemGlobals.WcfStatus.ModelNumber = "Mobius";
                PowerSystemGlobals.WcfStatus.OutLoadCurrent = Convert.ToDouble(PowerSystemGlobals.WebPacket.BattCurrent);
                // "%3a" is a percent-encoded colon, so "00%3a1b" becomes "00:1b". Only the
                // lowercase form is replaced.
                PowerSystemGlobals.WcfStatus.APMAC = GetApMacAddr().Replace("%3a", ":");
                PowerSystemGlobals.WcfStatus.WorkStation = PowerSystemGlobals.WebPacket.WorkstationSerialNumber;
                PowerSystemGlobals.WcfStatus.IPAddress = GetIp();
                PowerSystemGlobals.WcfStatus.BatteryType = MelvaRio.BatteryType.Mobius;
                PowerSystemGlobals.WcfStatus.SerialNumber = PowerSystemGlobals.WebPacket.BatterySerialNo;
            }
            catch (Exception e)
            {
                PowerSystemGlobals.MsgError("Load Monitor Vals Error->" +e.Message);
            }


        }

        /// <summary>
        /// Returns the host's first IPv4 address, skipping IPv6. If none exists it throws, and
        /// LoadMonitorVals catches it.
        /// </summary>
        private static string GetIp()
        {

            foreach (IPAddress ip in System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            throw new Exception("Local IP Address Not Found!");
        }

        private static string apmac = "";
        private static string dmac = "";

        private static string GetApMacAddr()
        {
            // Both are filled by ref; only the access point one is returned.
            PowerSystemGlobals.GetMacAddrs(ref apmac, ref dmac);
            return apmac;
        }


        /// <summary>
        /// Formats minutes as "hh:mm", capped at 1440. For example, 45 gives "00:45", 135 gives
        /// "02:15", and 2000 gives "24:00". Non-numeric text throws FormatException.
        /// </summary>
        private static string RemainingTimeMinutes(string remainingTime)
        {
            int minutes = Convert.ToInt32(remainingTime);
            if (minutes > 1440)
                minutes = 1440; //absolute max 24 hours
           
            string time = "";
            if (minutes < 60)
                time = "00:" + minutes.ToString("00");
            else
            {
                int hr = minutes/60;
                int mn = minutes - (hr*60);
                time = hr.ToString("00") + ":" + mn.ToString("00");
            }
            return time;

        }


        public static TimeSpan GetUpTime()
        {
            // Environment.TickCount counts milliseconds since boot.
            return TimeSpan.FromMilliseconds(Environment.TickCount);
        }

      
        /// <summary>
        /// Values are appended as they stand, so none may contain '&amp;' or '='.
        /// </summary>
        private static string BuildStartupPacket()
        {
            Msg("Startup -> Battery SN= " + PowerSystemGlobals.WebPacket.BatterySerialNo + " Workstation SN=" + PowerSystemGlobals.WebPacket.WorkstationSerialNumber);

            return "type=1&a=17&ipc=1&bsn=" + PowerSystemGlobals.WebPacket.BatterySerialNo + "&csn=" + PowerSystemGlobals.WebPacket.WorkstationSerialNumber
                   + "&M=0&K=0&D=0&W=0&GE=0&lq=16&ip=" + PowerSystemGlobals.WebPacket.IpAddr
                   + "&mac=" + PowerSystemGlobals.GetApMac() + "&tg=1&ptcv=" + PowerSystemGlobals.GetVersion() +
                   "&dmac=" + PowerSystemGlobals.GetdMac();
        }


        /// <summary>
        /// Raised on the watch thread. On arrival, the old handle is dropped first because Connect
        /// returns early while a stale handle still reports connected. The countdown is then
        /// restarted, since it may have stopped. A disconnect only logs; the queries skip while not
        /// connected.
        /// </summary>
        private static void MobiusUsb_Notify(object sender, EventArgs e)
        {
            switch (((HidUsb.Alnevex.Transport.EventArguments.TransportStateEventArgs)e).ConnectionStatus)
            {
                case HidUsb.Alnevex.Transport.Enumerations.ConnectionStatus.Connected:
                    Msg("Workstation Connected");
                    PowerSystemGlobals.HidUsb.Disconnect();
                    PowerSystemGlobals.HidUsb.Connect();
                    CountDownTimer.Start();
                    break;

                case HidUsb.Alnevex.Transport.Enumerations.ConnectionStatus.Disconnected:
                    Msg("Workstation Disconnected");
                    break;
            }
        }

        /// <summary>
        /// Parses as Int16. Non-numeric text or a value out of range, such as "40000", gives "150".
        /// </summary>
        public static string ConvertCountDown(string TimeCount)
        {
            int data = 0;
            try
            {
                data = Convert.ToInt16(TimeCount);
            }
            catch
            {
                data = 150;
            }
            return data.ToString();
        }

        public static string GetCurrUser()
        {
            return Environment.UserName;
        }
        /// <summary>
        /// Stops the timers other than MobiusFlashTimer and leaves the handlers attached.
        /// _firstTime stays false, so ProcessMobiusPower will not restart them.
        /// </summary>
        public static void Shutdown()
        {
            PowerSystemGetDataTimer.Stop();
            PacketTimer.Stop();
            CountDownTimer.Stop();
        }
       
        private static void Msg(string msg)
        {
            PowerSystemGlobals.Msg(msg);
        }
    }
}
