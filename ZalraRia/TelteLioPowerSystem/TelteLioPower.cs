/*
 * Polls a battery unit over HID USB and reports its state. A 3-second timer sends a fixed series
 * of short text queries and parses each reply into one shared BatteryDetail. The parsing also
 * keeps running totals of current and temperature. A second timer turns that shared state into a
 * query-string status packet, averaging and resetting the totals each time. All three timers are
 * one-shot (AutoReset false), so each handler must restart its own timer. ProcessTelteLio must be
 * called to wire everything up, and Shutdown stops the timers.
 */
using System;
using System.Globalization;
using System.IO.Ports;
using System.Net;
using System.Text;
using System.Threading;
using System.Timers;
using MelvaRio;
using HidUsb.Alnevex.Transport.Response;
using HidUsb.Alnevex.Transport.Enumerations;
using HidUsb.Alnevex.Transport.EventArguments;
using System.Net.Sockets;
using static RaldaLix.Wlan;
using RaldaLix;

namespace ZalraRia.TelteLioPowerSystem
{
    public static class TelteLioPower
    {
        /// <summary>
        /// Guards ProcessTelteLio so handlers are attached and timers started only on the first
        /// call.
        /// </summary>
        private static bool _firstTime = true;
        /// <summary>
        /// Stays true until the first polling cycle completes, at which point one startup packet is
        /// sent and this is cleared.
        /// </summary>
        private static bool _startup = true;
        /// <summary>
        /// Holds the query being processed so the polling cycle's error log can name it.
        /// </summary>
        private static string currCommand = "";
        private static readonly System.Timers.Timer PowerSystemGetDataTimer = new System.Timers.Timer(1000 * PowerSystemGlobals.GetDataInterval);
        /// <summary>
        /// Interval is PowerSystemGlobals.PacketInterval seconds; each elapse builds and sends one
        /// status packet.
        /// </summary>
        private static readonly System.Timers.Timer PacketTimer = new System.Timers.Timer(1000 * PowerSystemGlobals.PacketInterval);
        /// <summary>
        /// Drives the polling cycle every 3 seconds; its handler stops and restarts it around each
        /// cycle.
        /// </summary>
        private static readonly System.Timers.Timer CountDownTimer = new System.Timers.Timer(1000 * 3);
        /// <summary>
        /// Fires 15 seconds after start and restarts the other two timers if no polling cycle has
        /// completed since the flag was last cleared.
        /// </summary>
        private static readonly System.Timers.Timer WatchDogTimer = new System.Timers.Timer(1000 * 15);
        private static int _timerCnt = 0;
        private static string _lastBatterySerialNo = "";
        private static bool _removalPacketSent = false;
        /// <summary>
        /// Single shared record, written field by field by GetTelteLioVal and read by the packet
        /// builders and LoadMonitorVals.
        /// </summary>
        private static BatteryDetail _telteLioBattery = new BatteryDetail();

        /// <summary>
        /// Safe to call repeatedly; only the first call subscribes to HID connection events and
        /// starts the three one-shot timers.
        /// </summary>
        public static void ProcessTelteLio()
        {
            if (_firstTime)  // only do this once
            {
                _firstTime = false;
                // The DMZ address is fetched once here and stored on the shared web packet.
                PowerSystemGlobals.WebPacket.DmzAddr = PowerSystemGlobals.GetApdmz();
                PowerSystemGlobals.HidUsb.Notify += HidUsb_Notify;

                PacketTimer.Elapsed += PacketTimer_Elapsed;
                PacketTimer.AutoReset = false;
                PacketTimer.Start();

                CountDownTimer.Elapsed += CountDownTimer_Elapsed;
                CountDownTimer.AutoReset = false;
                CountDownTimer.Start();

                WatchDogTimer.Elapsed += WatchDogTimer_Elapsed;

                WatchDogTimer.AutoReset = false;
                WatchDogTimer.Start();
            }
        }

        /// <summary>
        /// Uses _valuesLoaded as a heartbeat: CountDownTimer_Elapsed sets it after a full cycle and
        /// this handler clears it. If it is still false, polling and packet timers are restarted.
        /// </summary>
        private static void WatchDogTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!_valuesLoaded)
            {
                CountDownTimer.Enabled = true;
                CountDownTimer.Start();

                PacketTimer.Enabled = true;
                PacketTimer.Start();
            }
            _valuesLoaded = false;
        }

        /// <summary>
        /// Both timers are stopped first so no new polling cycle starts while the packet reads the
        /// shared battery fields and totals. Both are restarted afterwards even if sending failed.
        /// </summary>
        private static void PacketTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            CountDownTimer.Stop();

            PacketTimer.Stop();
            try
            {
                if (PowerSystemGlobals.HidUsb.IsConnected)
                {
                    PowerSystemGlobals.SendPacket(BuildTelteLioString());
                }
            }
            catch (Exception r)
            {
                Msg("Error on PacketTimerElapsed " + r.Message);
            }
            PacketTimer.Start();
            CountDownTimer.Start();
            Msg("Restart Packet Timer");
        }

        /// <summary>
        /// Returns an empty string until the battery and workstation serials and the voltage,
        /// current, temperature and charge fields are all present. It uses and then zeroes the
        /// running totals, so each packet carries the mean of the samples taken since the previous
        /// packet.
        /// </summary>
        private static string BuildTelteLioString()
        {
            if (_telteLioBattery.BattSerial == null || _telteLioBattery.WorkstationSerialNo == null) return "";

            if (_telteLioBattery.BatteryVoltage.Trim() == "") return "";
            if (_telteLioBattery.OutLoadCurrent.Trim() == "") return "";
            if (_telteLioBattery.UnitTemperature.Trim() == "") return "";
            if (_telteLioBattery.BattChargeLevel.Trim() == "") return "";
            string packet = "";

            //Average the Amperages
            int avgAmps = 0;
            if (ampCount > 0)
            {
                // Integer division: totals of 2500 mA over 3 samples give 833.
                avgAmps = totalAmps / ampCount;
            }

            // Clamps the average current to 0..10000. A negative average, such as one from a
            // negated QGS reading, is reported as 0.
            if (avgAmps < 0) { avgAmps = 0; }
            if (avgAmps > 10000) { avgAmps = 10000; }

            ampCount = 0;
            totalAmps = 0;
            //Average Temperature
            int avgTemp = 0;
            if (tempCount > 0)
            {
                avgTemp = totalTemperature / tempCount;
            }

            // Temperatures are stored in Fahrenheit (see ConvertCtoF), so the average is clamped
            // to 60..150. An average of 55 is sent as 60.
            if (avgTemp > 150) { avgTemp = 150; }
            if (avgTemp < 60) { avgTemp = 60; }

            totalTemperature = 0;
            tempCount = 0;

            // Must run before the string is built, because it rewrites out-of-range capacity,
            // voltage and charge fields in place.
            ValidatePacket();
            // Each of the three cell voltages is the battery voltage integer-divided by 3, so
            // "12000" gives 4000 for c1v, c2v and c3v.
            packet = $"type={FindDeviceType()}&ipc=1&a=0&bsn={_telteLioBattery.BattSerial}&csn={(_telteLioBattery.WorkstationSerialNo ?? "0")}&fcc={_telteLioBattery.BatteryCapacity}&vol={_telteLioBattery.BatteryVoltage}&da1v={_telteLioBattery.BatteryVoltage}&c1v={Convert.ToInt32(_telteLioBattery.BatteryVoltage) / 3}&c2v={Convert.ToInt32(_telteLioBattery.BatteryVoltage) / 3}&c3v={Convert.ToInt32(_telteLioBattery.BatteryVoltage) / 3}&amps={avgAmps.ToString()}&da1c={avgAmps.ToString()}&temp={avgTemp.ToString()}&cl={_telteLioBattery.SocPct}&nam=TelteLio{_telteLioBattery.BatteryName}&M=0&K=0&D=0&W=0&GE=0&lq={GetSignalStrength()}&ip={GetIP()}&rt={_telteLioBattery.MinutesOfRuntime}&cbr={_telteLioBattery.FirmwareVersion}&mac={PowerSystemGlobals.GetApMac()}&dmac={PowerSystemGlobals.GetdMac()}&acs={ConvertTrueFalse(_telteLioBattery.OnAc)}&bbs={_telteLioBattery.StateOfHealth}&bcs={_telteLioBattery.ChargingStatus}&bbm=1&ptcv={PowerSystemGlobals.GetVersion()}&bec=0";
            Msg("packet->" + _telteLioBattery.WorkstationSerialNo + " ->" + packet);
            return packet;
        }

        /// <summary>
        /// Clamps capacity to at most 38400, voltage to at most 16000 and charge percent to at most
        /// 100, and sets any negative value to "0". When TryParse fails it sets intVal to 0, so an
        /// unparsable string is left unchanged.
        /// </summary>
        private static void ValidatePacket()
        {
            int intVal = 38400;
            if (int.TryParse(_telteLioBattery.BatteryCapacity, out intVal))
            {
                if (intVal > 38400) _telteLioBattery.BatteryCapacity = "38400";
            }
            if (intVal < 0) _telteLioBattery.BatteryCapacity = "0";
            intVal = 16000;
            if (int.TryParse(_telteLioBattery.BatteryVoltage, out intVal))
            {
                if (intVal > 16000) _telteLioBattery.BatteryVoltage = "16000";
            }
            if (intVal < 0) _telteLioBattery.BatteryVoltage = "0";
            intVal = 0;
            if (int.TryParse(_telteLioBattery.SocPct, out intVal))
            {
                if (intVal > 100) _telteLioBattery.SocPct = "100";
            }
            if (intVal < 0) _telteLioBattery.SocPct = "0";
        }
        private static string FindDeviceType()
        {
            return "7";
        }

        /// <summary>
        /// GetMacAddrs fills both cached MAC fields by reference; this returns only the access
        /// point one.
        /// </summary>
        static string GetApMacAddr()
        {
            PowerSystemGlobals.GetMacAddrs(ref apmac, ref dmac);
            return apmac;
        }
        /// <summary>
        /// Returns the signal quality of the first network listed on the first interface that
        /// reports any networks, or "0" when none is found.
        /// </summary>
        private static string GetSignalStrength()
        {
            WlanClient client = new WlanClient();

            foreach (WlanClient.WlanInterface wlanIface in client.Interfaces)
            {
                Wlan.WlanAvailableNetwork[] networks = wlanIface.GetAvailableNetworkList(0);
                for (int i = 0; i < networks.Length; i++)
                {
                    Wlan.WlanAvailableNetwork network = networks[i];
                    return network.wlanSignalQuality.ToString();
                }
            }
            return "0";
        }

        /// <summary>
        /// Same call as GetApMacAddr but returns the second MAC.
        /// </summary>
        private static string GetDmac()
        {
            PowerSystemGlobals.GetMacAddrs(ref apmac, ref dmac);
            return dmac;
        }

        private static string GetIP()
        {
            return GetLocalIpAddress();
        }

        /// <summary>
        /// Returns the first IPv4 address of the local host. It throws when there is none, which
        /// surfaces in the callers' catch blocks.
        /// </summary>
        private static string GetLocalIpAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }

            throw new Exception("Local IP Address Not Found!");
        }




        /// <summary>
        /// Casts the arguments to TransportStateEventArgs. On a connect it cycles the HID link and
        /// starts polling.
        /// </summary>
        private static void HidUsb_Notify(object sender, EventArgs e)
        {
            switch (((TransportStateEventArgs)e).ConnectionStatus)
            {
                case ConnectionStatus.Connected:
                    Msg("Workstation Connected");
                    PowerSystemGlobals.HidUsb.Disconnect();
                    PowerSystemGlobals.HidUsb.Connect();
                    CountDownTimer.Start();
                    break;
                case ConnectionStatus.Disconnected:
                    Msg("Workstation Disconnected");
                    break;
            }
        }

        /// <summary>
        /// One polling cycle. The nine queries run in a fixed order that matters: QGS computes
        /// capacity from the BatteryVoltage set by QAV and the watt-hour value stored by BGT.
        /// LoadMonitorVals and the low-charge check then use the results.
        /// </summary>
        private static void CountDownTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            CountDownTimer.Stop();
            CountDownTimer.Enabled = false;
            
            // gotValues is false until a cycle first completes, so the HID link is cycled before
            // each attempt until then.
            if (!gotValues)
            {
                PowerSystemGlobals.HidUsb.Disconnect();
                PowerSystemGlobals.HidUsb.Connect();
            }

            try
            {
                GetTelteLioVal("QAV");
                GetTelteLioVal("QMOD");
                GetTelteLioVal("BGT");
                GetTelteLioVal("QGS");
                GetTelteLioVal("QBV");
                GetTelteLioVal("QPI");
                GetTelteLioVal("QVFW");
                GetTelteLioVal("QID");
                GetTelteLioVal("QMD");
                LoadMonitorVals();
                // Shuts the workstation down only when the charge parses to 1..4 percent, the unit
                // is off AC and Windows is not already shutting down. For example, "3" triggers
                // it, while "0" or a non-numeric value does not.
                int charge = 50;
                if (int.TryParse(_telteLioBattery.BattChargeLevel, out charge))
                {
                    if (charge < 5 && charge > 0 && !_telteLioBattery.OnAc && !PowerSystemGlobals.WindowsShuttingDown)
                    {
                        PowerSystemGlobals.ShutdownWorkstation();
                    }
                }
                // Marks the cycle complete for the watchdog and stops the reconnect at the top of
                // later cycles.
                _valuesLoaded = true;
                gotValues = true;

                if (_startup)
                {
                    PowerSystemGlobals.SendPacket(BuildStartupPacket());
                    _startup = false;
                }
            }
            catch (Exception exception)
            {
                Msg("Error on Teltelio " + currCommand + " = " + exception.Message);
                Msg("Disconnect");
                PowerSystemGlobals.HidUsb.Disconnect();
                PowerSystemGlobals.HidUsb.Connect();
                Msg("ReConnect - " + PowerSystemGlobals.HidUsb.IsConnected.ToString());
            }

            // Restarted after both success and failure, since the timer is one-shot.
            CountDownTimer.Enabled = true;
            CountDownTimer.Start();
        }

        /// <summary>
        /// Sent once per run from the first completed polling cycle. It reuses the serials parsed
        /// from the BGT and QID replies.
        /// </summary>
        private static string BuildStartupPacket()
        {
            Msg("Startup -> Battery SN= " + _telteLioBattery.BattSerial + " Workstation SN=" + _telteLioBattery.WorkstationSerialNo);
            return $"1&a=17&bsn={_telteLioBattery.BattSerial}&csn={_telteLioBattery.WorkstationSerialNo}&M=0&K=0&D=0&W=0&GE=0&lq=16&ip={GetIP()}&mac={PowerSystemGlobals.GetApMac()}&tg=1&ptcv={PowerSystemGlobals.GetVersion()}&dmac={PowerSystemGlobals.GetdMac()}";
        }

        /// <summary>
        /// Copies the parsed battery state into PowerSystemGlobals.WcfStatus. A failed conversion
        /// stops at that field, leaving earlier assignments in place and later ones unchanged.
        /// </summary>
        private static void LoadMonitorVals()
        {
            try
            {
                PowerSystemGlobals.WcfStatus.ChargeLevel = Convert.ToInt32(_telteLioBattery.BattChargeLevel);
                PowerSystemGlobals.WcfStatus.Charging = _telteLioBattery.OnAc;
                PowerSystemGlobals.WcfStatus.RemainingTime = _telteLioBattery.RemainingBattTime;
                Msg("Remaining:" + PowerSystemGlobals.WcfStatus.RemainingTime);
                PowerSystemGlobals.WcfStatus.UsbConnected = PowerSystemGlobals.HidUsb.IsConnected;
                PowerSystemGlobals.WcfStatus.DateTimeStamp = DateTime.Now;
                PowerSystemGlobals.WcfStatus.CountDownTimer = 120;
                PowerSystemGlobals.WcfStatus.FlashBeacon = false;
                PowerSystemGlobals.WcfStatus.BatteryTemperature = Convert.ToDouble(_telteLioBattery.UnitTemperature);
                PowerSystemGlobals.WcfStatus.ModelNumber = _telteLioBattery.BattSerial;
                PowerSystemGlobals.WcfStatus.OutLoadCurrent =
                    Convert.ToDouble(_telteLioBattery.OutLoadCurrent);
                // The MAC is stored URL-encoded with "%3a" separators; these are turned back into
                // colons for display.
                PowerSystemGlobals.WcfStatus.APMAC = GetApMacAddr().Replace("%3a", ":");
                PowerSystemGlobals.WcfStatus.WorkStation = _telteLioBattery.WorkstationSerialNo;
                PowerSystemGlobals.WcfStatus.IPAddress = GetIP();
                PowerSystemGlobals.WcfStatus.BatteryType = BatteryType.TelteLio;
                PowerSystemGlobals.WcfStatus.SerialNumber = _telteLioBattery.SerialNo;
            }
            catch (Exception e)
            {
                PowerSystemGlobals.MsgError("Load Monitor Vals Error->" + e.Message);
            }
        }

        private static int _loop = 0;
        private static double teltelioBatteryVoltage = 12.8;
        private static double teltelioBatteryOutputVoltage = 12.7;

        /// <summary>
        /// Battery energy in watt-hours from the BGT reply, kept between queries because QGS
        /// converts it to capacity.
        /// </summary>
        private static string battcap = "";
        private static bool _valuesLoaded = false;

        private static string dmac = "";
        private static string apmac = "";

        /// <summary>
        /// Running sums and counts of current (mA) and temperature (°F), added to by QAV and QGS
        /// and reset by BuildTelteLioString.
        /// </summary>
        static int totalAmps = 0;
        static int ampCount = 0;

        static int totalTemperature = 0;
        static int tempCount = 0;

        private static bool gotValues = false;

        /// <summary>
        /// Sends one query and parses its reply into the shared battery record. Replies are
        /// space-separated fields, often with a leading marker character that some cases strip. Any
        /// parse or conversion error is caught and logged, keeping whatever fields were set before
        /// it failed.
        /// </summary>
        public static void GetTelteLioVal(string cmd)
        {
            string returnVal = "";
            currCommand = cmd;
            Msg("Write->" + cmd);            
            WriteUsb(cmd);
                        
            // retreive data
            while (true)
            {
                // Acknowledgement replies "(ACK" are skipped, reading again every 10 ms until a
                // different reply arrives.
                returnVal = ReadUsb();
                if (returnVal != "(ACK")
                {
                    break;
                }
                else
                {
                    Thread.Sleep(10);
                }
            }

            try
            {
                // An empty reply means no data came back, so the link is cycled and nothing is
                // parsed.
                if (returnVal.Length < 1)
                {
                    PowerSystemGlobals.HidUsb.Disconnect();
                    PowerSystemGlobals.HidUsb.Connect();
                    return;
                }

                string[] itemArray = returnVal.Split(' ');

                // Any reply starting with "###" is parsed as a QMD reply whatever query was sent.
                if (itemArray.Length != 0 && itemArray[0].Length > 2 && itemArray[0].Substring(0, 3) == "###")
                {
                    if (cmd != "QMD")
                    {
                        cmd = "QMD";
                    }
                }

                switch (cmd)
                {
                    case "QAV":
                        Msg("...QAV->" + returnVal);
                        _telteLioBattery.OutputVoltage = itemArray[1];
                        // Reply values are in volts and amps and are stored as milli-units: an
                        // output of "12.5" becomes "12500".
                        var val = Convert.ToDouble(_telteLioBattery.OutputVoltage, CultureInfo.InvariantCulture) * 1000;
                        _telteLioBattery.OutputVoltage = val.ToString("");
                        _telteLioBattery.BatteryVoltage = itemArray[2];
                        _telteLioBattery.BatteryVoltage = (Convert.ToDouble(_telteLioBattery.BatteryVoltage, CultureInfo.InvariantCulture) * 1000).ToString("");
                        _telteLioBattery.OutLoadCurrent = itemArray[5];
                        _telteLioBattery.OutLoadCurrent = (Convert.ToDouble(_telteLioBattery.OutLoadCurrent, CultureInfo.InvariantCulture) * 1000).ToString("");
                        // Each QAV reading adds one current sample toward the packet's average.
                        int amp = Convert.ToInt32(_telteLioBattery.OutLoadCurrent);
                        totalAmps += amp;
                        ampCount++;
                        Msg("^^^^^^^^^outload current " + _telteLioBattery.OutLoadCurrent);
                        Msg("##########Avg curent " + (totalAmps / ampCount).ToString());
                        break;
                    case "BGT":
                        // Only battery types SE, LS and LP are parsed; other types leave the
                        // battery fields unchanged.
                        if (itemArray.Length > 6)
                        {
                            _telteLioBattery.BatteryType = itemArray[0];
                            switch (_telteLioBattery.BatteryType)
                            {
                                case "SE":   // sealed lead acid
                                case "LS":   // lithium solid
                                case "LP": // lithium liquid
                                    battcap = itemArray[1];
                                    Msg("Batt WH=" + battcap);
                                    // The battery serial is a fixed prefix plus the third field
                                    // without its first two characters.
                                    _telteLioBattery.BattSerial = "3116178" + itemArray[2].Substring(2);
                                    _telteLioBattery.BatteryMakeDate = itemArray[3];
                                    _telteLioBattery.BatteryName = itemArray[4];
                                    //Workstation serial = 311SOOx-LLL-yymmddzzzz
                                    //where
                                    //LLL is 001-359
                                    //yy= last 2 digits of year
                                    //mm = month of year{ 01-12}
                                    //dd = day of month{ 01 - 31}
                                    //zzzz = 0066- 9999

                                    _telteLioBattery.LowChargeThreshold = itemArray[5];
                                    _telteLioBattery.MinutesRemaining = itemArray[6];
                                    _telteLioBattery.StateOfHealth = itemArray[7];
                                    Msg("BatteryType=" + _telteLioBattery.BatteryType);
                                    Msg("State of Health = " + _telteLioBattery.StateOfHealth);
                                    Msg("Battery Name = " + _telteLioBattery.BatteryName);
                                    break;
                            }
                        }
                        break;
                    case "QMOD":
                        // A "(NAK" reply leaves OnAc and ChargingStatus unchanged.
                        if (returnVal != "(NAK")
                        {
                            // The mode is the second character of the first field, after the
                            // marker. Only S and L count as on AC; every other letter, including
                            // unlisted ones, counts as off AC.
                            string onAC = itemArray[0].Substring(1, 1);
                            switch (onAC)
                            {
                                case "S":
                                    _telteLioBattery.OnAc = true;
                                    break;
                                case "L":
                                    _telteLioBattery.OnAc = true;
                                    break;
                                case "B":
                                    _telteLioBattery.OnAc = false;
                                    break;
                                case "P":
                                    _telteLioBattery.OnAc = false;
                                    break;
                                case "D":
                                    _telteLioBattery.OnAc = false;
                                    break;
                                case "F":
                                case "G":
                                case "C":
                                    _telteLioBattery.OnAc = false;
                                    break;
                                case "Y":
                                case "T":
                                case "E":
                                    _telteLioBattery.OnAc = false;
                                    break;

                                default:
                                    _telteLioBattery.OnAc = false;
                                    break;
                            }

                            // ChargingStatus simply mirrors OnAc as "1" or "0".
                            _telteLioBattery.ChargingStatus = _telteLioBattery.OnAc ? "1" : "0";
                            Msg("On ac = " + _telteLioBattery.OnAc);
                        }
                        break;
                    #region QGS
                    // Needs more than 8 fields. The current field is scaled by -1000, so the sign
                    // is inverted relative to QAV. Battery capacity is derived from the BGT
                    // watt-hours and the QAV millivolts.
                    case "QGS":
                        if (itemArray.Length > 8)
                        {
                            _telteLioBattery.InputLineVoltage = itemArray[0].Substring(1);
                            _telteLioBattery.OutputFreq = itemArray[2];
                            _telteLioBattery.OutLoadCurrent = itemArray[3];
                            Msg("+++++++++Current = " + _telteLioBattery.OutLoadCurrent);
                            _telteLioBattery.OutLoadpctUnit = itemArray[4];
                            _telteLioBattery.ChargerVdc = itemArray[5];
                            _telteLioBattery.UnitTemperature = itemArray[6];
                            var cd = Convert.ToDouble(_telteLioBattery.OutLoadCurrent, CultureInfo.InvariantCulture);
                            cd *= -1000;
                            _telteLioBattery.OutLoadCurrent = cd.ToString("");

                            var batcap = Convert.ToInt32(battcap);

                            if (_telteLioBattery.ChargerVdc == "---.-")
                            {
                                // Watt-hours divided by volts, times 1000, gives mAh: 100 Wh at
                                // "12500" mV gives 100 / 12.5 * 1000 = 8000. The "#####" format
                                // rounds to a whole number and renders 0 as an empty string.
                                double capacity = (batcap / (Convert.ToDouble(_telteLioBattery.BatteryVoltage) / 1000) * 1000);
                                // Only when the charger field reads "---.-" is NominalVoltsOut
                                // also set from the battery millivolts.
                                _telteLioBattery.NominalVoltsOut = Convert.ToInt32(_telteLioBattery.BatteryVoltage).ToString("");
                                _telteLioBattery.BatteryCapacity = capacity.ToString("#####");
                            }
                            else
                            {
                                try
                                {

                                    var volts = Convert.ToDouble(_telteLioBattery.BatteryVoltage) / 1000;
                                    var capacity = batcap / volts * 1000;

                                    _telteLioBattery.BatteryCapacity = capacity.ToString("#####");
                                }
                                catch (Exception)
                                {
                                    double capacity = (batcap / (Convert.ToDouble(_telteLioBattery.BatteryVoltage) / 1000) * 1000);
                                    _telteLioBattery.BatteryCapacity = capacity.ToString("#####");
                                }



                            }
                            _telteLioBattery.UnitTemperature = itemArray[6];
                            // Celsius is rounded to a whole degree before conversion, then the
                            // Fahrenheit value is added to the temperature totals.
                            int CDecimal = Convert.ToInt32(Math.Round(Convert.ToDouble(_telteLioBattery.UnitTemperature, CultureInfo.InvariantCulture), 0));
                            _telteLioBattery.UnitTemperature = ConvertCtoF(CDecimal).ToString();
                            Msg("=================Unit temperature = " + _telteLioBattery.UnitTemperature);
                            int Val = Convert.ToInt32(_telteLioBattery.UnitTemperature);
                            totalTemperature += Val;
                            tempCount++;
                            Msg("=================Unit temperature avg = " + (totalTemperature / tempCount).ToString());
                        }

                        break;
                    #endregion
                    case "QBV":
                        // The first field after its marker is runtime in minutes, shown as hh:mm:
                        // 135 gives "02:15".
                        _telteLioBattery.MinutesOfRuntime = itemArray[0].Substring(1);
                        _telteLioBattery.FullChargeCap = itemArray[2];
                        _telteLioBattery.Soc = itemArray[3];
                        _telteLioBattery.SocPct = itemArray[4];
                        _telteLioBattery.SmartBatteryTemp = itemArray[5];
                        int hours = Convert.ToInt32(_telteLioBattery.MinutesOfRuntime) / 60;
                        int minutes = Convert.ToInt32(_telteLioBattery.MinutesOfRuntime) % 60;
                        _telteLioBattery.RemainingBattTime = hours.ToString("00") + ":" + minutes.ToString("00");
                        // The charge percent doubles as the charge level used by the shutdown
                        // check and the packet's validity test.
                        _telteLioBattery.BattChargeLevel = _telteLioBattery.SocPct;
                        Msg("-------------------------------------------------Charge Level=" + _telteLioBattery.BattChargeLevel);
                        Msg("Runtime Minutes" + _telteLioBattery.MinutesOfRuntime + " Smartbattery temp =" + _telteLioBattery.SmartBatteryTemp);
                        break;
                    case "QPI":
                        _telteLioBattery.ProtocolVersion = itemArray[0];
                        break;
                    case "QVFW":
                        _telteLioBattery.FirmwareVersion = itemArray[0].Substring(1);
                        // check if the firmware is in this format VERFW:1.0.8.1
                        _telteLioBattery.FirmwareVersion = _telteLioBattery.FirmwareVersion.Replace("VERFW:", "").Replace("V","") ;
                        break;
                    case "QID":
                        _telteLioBattery.SerialNo = itemArray[4];
                        // The workstation serial is a fixed prefix plus the unit serial with every
                        // '#' removed.
                        _telteLioBattery.WorkstationSerialNo = "311SOOP" + _telteLioBattery.SerialNo.Replace("#", "");
                        break;
                    case "QMD":
                        if (itemArray[0].Substring(0, 1) == "#")
                        {
                            _telteLioBattery.DevicePartNo = itemArray[0];
                            _telteLioBattery.OutputRatedCap = itemArray[1];
                            _telteLioBattery.NominalFreq = itemArray[3];
                            _telteLioBattery.NominalVoltsIn = itemArray[4];
                            _telteLioBattery.NominalVoltsOut = itemArray[5];
                            // The result is discarded; a field that is not a 16-bit number throws
                            // here, so the fixed value below is then not assigned.
                            Convert.ToInt16(_telteLioBattery.NominalVoltsOut);
                            // Overwrites the parsed output voltage with the fixed 12.7 V in
                            // millivolts, giving "12700".
                            _telteLioBattery.NominalVoltsOut = (teltelioBatteryOutputVoltage * 1000).ToString();
                        }
                        break;
                }
            }
            catch (Exception)
            {
                Msg("Unexpected reponse " + cmd + "->" + returnVal);
            }
        }

        public static void WriteUsb(string command)
        {
            
            SendCommand(command);            
        }

        private static string ConvertTrueFalse(bool tf)
        {
            if (tf)
            {
                return "1";
            }
            return "0";
        }

        private static int ConvertCtoF(int cel)
        {
            // Integer arithmetic truncates: 25 gives 77, and 23 gives 207 / 5 = 41, plus 32,
            // giving 73.
            return (cel * 9 / 5) + 32;
        }

        /// <summary>
        /// Builds an 8-byte report: five fixed bytes go at index 3, then the ASCII command is
        /// written from index 0. A 3-character command leaves all five fixed bytes, while a
        /// 4-character one such as "QMOD" overwrites the first. A command over 8 characters makes
        /// Array.Copy throw, which is logged. After each write the thread sleeps 100 ms.
        /// </summary>
        public static void SendCommand(string command)
        {
            try
            {
                byte[] buffer = new byte[8];
                byte[] bufferrn = { 0x0d, 0x0d, 0x8F, 0x03, 0x30 };


                Array.Copy(bufferrn, 0, buffer, 3, bufferrn.Length);
                Array.Copy(Encoding.ASCII.GetBytes(command), 0, buffer, 0, command.Length);

                PowerSystemGlobals.HidUsb.Write(buffer);
                Thread.Sleep(100);
            }
            catch (Exception e)
            {
                PowerSystemGlobals.MsgError("Error sending command " + e.Message);
            }
        }
        /// <summary>
        /// Reconnects if needed and reads one HID response. If the data contains a zero byte, only
        /// the bytes after the first zero are decoded. Otherwise the whole buffer is decoded.
        /// Trailing nulls, CR and LF are then trimmed. A response that is not a DataResponse gives
        /// an empty string.
        /// </summary>
        public static string ReadUsb()
        {
            string inputString = "";
            bool nullFound = false;

            if (!PowerSystemGlobals.HidUsb.IsConnected)
                PowerSystemGlobals.HidUsb.Connect();

            var dataResponse = PowerSystemGlobals.HidUsb.Read() as DataResponse;

            if (dataResponse == null) return "";

            var readBytes = new byte[dataResponse.Data.Length];

            for (int i = 0; i < dataResponse.Data.Length; i++)
            {
                if (dataResponse.Data[i] == 0)
                {
                    nullFound = true;
                    Array.Copy(dataResponse.Data, i + 1, readBytes, 0, dataResponse.Data.Length - (i + 1));
                    inputString = Encoding.ASCII.GetString(readBytes).TrimEnd('\0');
                    break;
                }
            }

            if (!nullFound)
            {
                inputString = Encoding.ASCII.GetString(dataResponse.Data).TrimEnd('\0');
            }

            inputString = inputString.TrimEnd('\r', '\n');

            return inputString;
        }
        private static void Msg(string msg)
        {
            PowerSystemGlobals.Msg(msg);
        }

        /// <summary>
        /// Only stops the timers. Handlers and the HID subscription stay attached, and
        /// ProcessTelteLio will not start them again.
        /// </summary>
        public static void Shutdown()
        {
            PacketTimer.Stop();
            CountDownTimer.Stop();
            WatchDogTimer.Stop();
        }

    }
}
