using System;
using System.Linq;
using System.ServiceModel;
using System.Timers;
using HCINT350SLib;
using HCINT350SLib.Datasource;
using HCINT350SLib.Messages;
using HidUsb.Alnevex.Transport.Enumerations;
using HidUsb.Alnevex.Transport.EventArguments;
using HidUsb.Alnevex.Transport.Response;
using HidUsb.Alnevex.Transport.Usb;
using Microsoft.Win32;
using Newtonsoft.Json;
using RaldaLix;
using ZalraRia.TelteLioPowerSystem;
using MelvaRio;
using static RaldaLix.WlanClient;

namespace ZalraRia.TrippLitePowerSystem
{
    /// <summary>
    /// Polls a USB power unit through HcDevice, collects one full set of readings per refresh, then
    /// publishes them to the status service and reports them to the server on a timer. All state is
    /// static, so there is only ever one unit per process.
    /// </summary>
    class TrippLite350Power
    {
        private static bool _firstTime = true;
        private static bool _startup = true;
        private static string currCommand = "";

        /// <summary>
        /// Both intervals come from PowerSystemGlobals in seconds and are scaled to milliseconds
        /// here; an interval of 0 would make the Timer constructor throw when the type is first
        /// used.
        /// </summary>
        private static readonly Timer PowerSystemGetDataTimer = new Timer(1000 * PowerSystemGlobals.GetDataInterval);
        private static readonly Timer PacketTimer = new Timer(1000 * PowerSystemGlobals.PacketInterval);
        /// <summary>
        /// One-shot refresh timer. Its handler restarts it only after Refresh returns, so two
        /// refreshes never overlap.
        /// </summary>
        private static readonly Timer CountDownTimer = new Timer(10000);
        private static readonly Timer WatchDogTimer = new Timer(30000);

        private static int _timerCnt = 0;

        private static string _lastBatterySerialNo = "";
        private static bool _removalPacketSent = false;

        private static BatteryDetail _trippLiteBattery = new BatteryDetail();

        private static int _loop = 0;
        
        private static double trippLiteBatteryVoltage = 12.8;
        private static double trippLiteBatteryOutputVoltage = 12.7;
        private static string battcap = "";
        private static bool _valuesLoaded = false;

        private static TrippLiteDetail _tlDetail = new TrippLiteDetail();

        private static bool _portIsOpen = false;

        private static string dmac = "";
        private static string apmac = "";
        private static int badPackets = 0;

        private static HidDevice[] _deviceList;
        private static HidDevice _selectedDevice;
        private static HcDevice hcDevice { get; set; }
        private static bool gotProtocol = false;
        private static bool gotNamePart0 = false;
        private static bool gotNamePart1 = false;
        private static bool gotNamePart2 = false;
        private static bool gotNamePart3 = false;
        private static bool gotNamePart4 = false;
        private static bool gotNamePart5 = false;
        private static bool gotNamePart6 = false;
        private static bool gotInputVoltage = false;
        private static bool gotFirmware = false;
        private static bool gotRanges = false;
        private static bool gotPowerRating = false;
        private static bool gotStatus = false;
        private static bool gotTemperature = false;
        private static bool gotDeviceID = false;
        private static bool gotVoltage = false;



        public static void ProcessTripLite()
        {
            // Runs the setup only on the first call; later calls do nothing, so event handlers are
            // never attached twice.
            if (_firstTime)
            {
                _tlDetail.WorkstationSerialNo = GetWorkstationSn();
                _tlDetail.BatterySerialNo = GetBatterySerialNo();
                // Must run before the timers start, because the countdown handler calls Refresh on
                // hcDevice.
                OpenTrippLite();
                _firstTime = false;

                PowerSystemGlobals.WebPacket.DmzAddr = PowerSystemGlobals.GetApdmz();
                
                PowerSystemGlobals.HidUsb.Notify += HidUsb_Notify;

                PacketTimer.Elapsed += PacketTimer_Elapsed;
                PacketTimer.Start();

                // With AutoReset off, the timer fires once per Start; CountDownTimer_Elapsed and
                // PacketTimer_Elapsed restart it by hand.
                CountDownTimer.AutoReset = false;
                CountDownTimer.Elapsed += CountDownTimer_Elapsed;
                CountDownTimer.Start();

                WatchDogTimer.Elapsed += WatchDogTimer_Elapsed;
                WatchDogTimer.Start();

            }
        }

        private static void OpenTrippLite()
        {
            // Takes the first HID device with this vendor ID; with more than one attached, the
            // rest are ignored.
            _deviceList = HidDevices.Enumerate(0x09AE).ToArray();
            if (_deviceList.Length > 0)
            {
                _selectedDevice = _deviceList[0];
            }

            // With no device found, hcDevice stays null until the Connected notification.
            if (_selectedDevice != null)
            {
                hcDevice = new HcDevice(_selectedDevice);
                hcDevice.OnChange += NewData;
            }
        }






        /// <summary>
        /// Handles one reply from the unit per call. Each case stores its field and sets its got
        /// flag; once every flag is set, the readings are published and the shutdown rule is
        /// checked.
        /// </summary>
        private static void NewData(HcMessageType type)
        {
            switch (type)
            {
                case HcMessageType.Protocol:
                    _tlDetail.ModelString = JsonConvert.SerializeObject(hcDevice.Protocol);
                    Msg("Model string = " + _tlDetail.ModelString);
                    gotProtocol = true;
                    break;
                case HcMessageType.NamePart0:
                    // Every name part overwrites UpsType with the whole Name, so the value from
                    // the last part received is the one kept.
                    _tlDetail.UpsType = hcDevice.Name.ToString();
                    Msg("Name Part 0 = " + _tlDetail.UpsType);
                    gotNamePart0 = true;
                    break;
                case HcMessageType.NamePart1:
                    _tlDetail.UpsType = hcDevice.Name.ToString();
                    Msg("Name Part 1 = " + _tlDetail.UpsType);
                    gotNamePart1 = true;
                    break;
                case HcMessageType.NamePart2:
                    _tlDetail.UpsType = hcDevice.Name.ToString();
                    gotNamePart2 = true;
                    Msg("Name Part 2 = " + _tlDetail.UpsType);
                    break;
                case HcMessageType.NamePart3:
                    _tlDetail.UpsType = hcDevice.Name.ToString();
                    gotNamePart3 = true;
                    Msg("Name Part 3 = " + _tlDetail.UpsType);
                    break;
                case HcMessageType.NamePart4:
                    _tlDetail.UpsType = hcDevice.Name.ToString();
                    gotNamePart4 = true;
                    Msg("Name Part 4 = " + _tlDetail.UpsType);
                    break;
                case HcMessageType.NamePart5:
                    _tlDetail.UpsType = hcDevice.Name.ToString();
                    gotNamePart5 = true;
                    Msg("Name Part 5 = " + _tlDetail.UpsType);
                    break;
                case HcMessageType.NamePart6:
                    _tlDetail.UpsType = hcDevice.Name.ToString();
                    gotNamePart6 = true;
                    Msg("Name Part 6 = " + _tlDetail.UpsType);
                    break;
                case HcMessageType.InputVoltage:
                    _tlDetail.ActualVoltage = hcDevice.InputVoltage.Battery.ToString("");
                    if (hcDevice.Status != null) 
                    _tlDetail.RemainingCapacity = hcDevice.Status.RemainingCapacity.ToString("");
                    _tlDetail.InputVMax = hcDevice.InputVoltage.Input.ToString("");
                    gotInputVoltage = true;
                    // InputVMax holds the input voltage here until an M reply replaces it with the
                    // maximum of the range. Any input above 0 counts as running on AC.
                    if (double.Parse(_tlDetail.InputVMax) > 0)
                    {
                        _tlDetail.OnAc = "1";
                        Msg("On AC = True");
                    }
                    else
                    {
                        _tlDetail.OnAc = "0";
                        Msg("On AC = False");
                    }
                    Msg("Actual Voltage = " + _tlDetail.ActualVoltage);
                    Msg("Remaining Capacity = " + _tlDetail.RemainingCapacity);
                    Msg("Input Voltage = " + _tlDetail.InputVMax);

                    break;
                case HcMessageType.Firmware:
                    // A missing revision shows as ".0", so a version of 2 becomes "2.0".
                    _tlDetail.Firmware = hcDevice.Firmware.Version + "." + (hcDevice.Firmware.Revision ?? "0");
                    gotFirmware = true;
                    Msg("Firmware = " + _tlDetail.Firmware);
                    break;
                case HcMessageType.Ranges:
                    _tlDetail.InputVMax = hcDevice.Ranges.MaxVoltage.ToString("");
                    _tlDetail.InputVMin = hcDevice.Ranges.MinVoltage.ToString("");
                    Msg("Vmax = " + _tlDetail.InputVMax + "  Vmin = " + _tlDetail.InputVMin);
                    gotRanges = true;
                    break;
                case HcMessageType.PowerRating:
                    var va = hcDevice.PowerRating.VA;
                    double current = 0;
                    _tlDetail.FullChargeCapacity2 = va.ToString("");
                    // Current is VA divided by battery voltage, so it needs a D reply to have
                    // arrived first. Example: 350 VA at 12.5 V gives 28 A, and FCC is then 28000.
                    current = Convert.ToDouble(_tlDetail.FullChargeCapacity2)/Convert.ToDouble(_tlDetail.ActualVoltage);
                    _tlDetail.BatteryCurrent = current.ToString("####");
                    // FullChargeCapacity2 is overwritten here, so it first holds VA and then the
                    // current times 1000.
                    _tlDetail.FullChargeCapacity2 = (current*1000).ToString("#####");
                    gotPowerRating = true;
                    Msg("VA = " + va.ToString(""));
                    Msg("Fcc = " + _tlDetail.FullChargeCapacity2);
                    Msg("Battery Current = " + _tlDetail.BatteryCurrent);
                    break;
                case HcMessageType.Status:
                    _tlDetail.SmartBatteryStatus = hcDevice.Status.BatteryValue.ToString();
                    Msg("Battery Status = " + _tlDetail.SmartBatteryStatus);
                    gotStatus = true;
                    break;
                case HcMessageType.Temperature:
                    _tlDetail.Temperature = hcDevice.Temperature.TemperatureFahrenheit.ToString("###.0");
                    gotTemperature = true;
                    Msg("Temp = " + _tlDetail.Temperature);
                    break;
                case HcMessageType.DeviceID:
                    _tlDetail.UnitNumber = hcDevice.DeviceID.Value.ToString("");
                    gotDeviceID = true;
                    Msg("Unit no = " + _tlDetail.UnitNumber);
                    break;
                case HcMessageType.Voltage:
                    _tlDetail.SmartBatteryReportedVoltage = hcDevice.Voltage.BatteryNominal.ToString("");
                    gotVoltage = true;
                    Msg("Reported Volts = " + _tlDetail.SmartBatteryReportedVoltage);
                    break;
                default:
                    break;
            }

            if (PacketComplete())
            {
                decimal c;
                // The charge is rounded up before the check, so 4.2 becomes 5 and does not trigger
                // shutdown. Only a whole value from 1 to 4, on battery and with Windows not
                // already shutting down, shuts the workstation down. A reading of 0 is excluded.
                if (decimal.TryParse(_tlDetail.RemainingCapacity, out c))
                {
                    c = Math.Ceiling(c);
                    if (c < 5 && c > 0 && _tlDetail.OnAc != "1" && !PowerSystemGlobals.WindowsShuttingDown)
                    {
                        PowerSystemGlobals.ShutdownWorkstation();
                    }
                }

                if (_startup)
                {
                    PowerSystemGlobals.SendPacket(BuildStartupPacket());
                    _startup = false;
                }
            }
        }



        /// <summary>
        /// Returns true only when all 16 message types have arrived since the last ResetChecks. It
        /// also pushes the values to the status service as a side effect.
        /// </summary>
        private static bool PacketComplete()  //Determine if all packets are collected
        {
            if ((gotProtocol) && (gotNamePart0) && (gotNamePart1) && (gotNamePart2) && (gotNamePart3) && (gotNamePart4) && (gotNamePart5) &&
                (gotNamePart6) && (gotInputVoltage) && (gotFirmware) && (gotRanges) && (gotPowerRating) && (gotStatus) && (gotTemperature) &&
                (gotDeviceID) && (gotVoltage))
            {
                Msg("----Packet Complete----");
                LoadMonitorVals();
                return true;
            }
            return false;
        }

        private static void ResetChecks() //Reset packets for next refresh
        {
            gotProtocol = false;
            gotNamePart0 = false;
            gotNamePart1 = false;
            gotNamePart2 = false;
            gotNamePart3 = false;
            gotNamePart4 = false;
            gotNamePart5 = false;
            gotNamePart6 = false;
            gotInputVoltage = false;
            gotFirmware = false;
            gotRanges = false;
            gotPowerRating = false;
            gotStatus = false;
            gotTemperature = false;
            gotDeviceID = false;
            gotVoltage = false;
        }

        private static void WatchDogTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
        }


        /// <summary>
        /// Clears the flags before Refresh, so a packet counts as complete only once every reply
        /// from this refresh has come in. Errors are logged and the timer still restarts.
        /// </summary>
        private static void CountDownTimer_Elapsed(object sender, ElapsedEventArgs e) //refresh timer values
        {
            CountDownTimer.Stop();
            
            try
            {
                ResetChecks();
                hcDevice?.Refresh();   //Get all data from TripLite
            }
            catch (Exception ex)
            {
                Msg(ex.Message);
            }

            CountDownTimer.Start();
        }


        private static void DisplayTl()
        {
            Msg("ActualVoltage =" + _tlDetail.ActualVoltage);
            Msg("ConfigVoltage =" + _tlDetail.ConfigVoltage);
            Msg("AudibleAlarmControl =" + _tlDetail.AudibleAlarmControl);
            Msg("CapacityMode = " + _tlDetail.CapacityMode);
            Msg("RemainingCapacityLimit = " + _tlDetail.RemainingCapacityLimit);
            Msg("FullChargeCapacity1 = " +  _tlDetail.FullChargeCapacity1);
            Msg("DesignCapacity1 " +_tlDetail.DesignCapacity1);
            Msg("WarningCapacityLimit =" + _tlDetail.WarningCapacityLimit); 
            Msg("CapacityGranularity1 =" +_tlDetail.CapacityGranularity1);
            Msg("CapacityGranularity2 = " +_tlDetail.CapacityGranularity2);
            Msg("Rechargeable =" +_tlDetail.Rechargeable); 
            Msg("RunTimeToEmpty =" + _tlDetail.RunTimeToEmpty);
            Msg("RemainingCapacity = " +_tlDetail.RemainingCapacity); 
            Msg("SmartBatteryStatus = " +_tlDetail.SmartBatteryStatus);
            Msg("ExternalBatteryType =" +_tlDetail.ExternalBatteryType); 
            Msg("CycleCount = " +_tlDetail.CycleCount);
            Msg("DesignCapacity2 = " +_tlDetail.DesignCapacity2); 
            Msg("SmartBatteryReportedVoltage = " +_tlDetail.SmartBatteryReportedVoltage);
            Msg("FullChargeCapacity2 = " +_tlDetail.FullChargeCapacity2);
            Msg("Temperature = " + _tlDetail.Temperature);
            Msg("BatteryCurrent = " +_tlDetail.BatteryCurrent);
            Msg("ConfigFrequency = "+ _tlDetail.ConfigFrequency); 
            Msg("ConfigApparentPower = " +_tlDetail.ConfigApparentPower);
            Msg("ChargerCurrent = "+ _tlDetail.ChargerCurrent); 
            Msg("ModelString = " +_tlDetail.ModelString); 
            Msg("ModelStringOffset = " +_tlDetail.ModelStringOffset); 
            Msg("UpsType = " +_tlDetail.UpsType);
            Msg("BatteryTemperature1 = " +_tlDetail.BatteryTemperature1);
            Msg("UnitNumber = " + _tlDetail.UnitNumber); 
            Msg("UpsStatus = " +_tlDetail.UpsStatus);
            Msg("OnAc = " + _tlDetail.OnAc);
            Msg("InputVMin = " + _tlDetail.InputVMin);
            Msg("InputVMax = " + _tlDetail.InputVMax);
            Msg("WorkstationSn = " + _tlDetail.WorkstationSerialNo);
        }





        private static string GetWorkstationSn()
        {
            var serNum = GetWsInfo();
            // Uses the first 8 characters of the USB instance key name with "&" removed. Example:
            // "5&1A2B3C" becomes "511A2B3C", so the serial is "311SOOP511A2B3C". A key name
            // shorter than 8 characters, or no key at all, gives a fixed fallback.
            if (serNum.Length < 8)
            {
                return "311SOOP911";
            }
            else
            {
                return "311SOOP" + serNum.Substring(0, 8).Replace("&", "");
            }
        }

        private static string GetBatterySerialNo()
        {
            string serNum = GetWsInfo();
            if (serNum.Length < 8)
            {
                return "3116178911";
            }
            
            return "3116178" + serNum.Substring(0, 8).Replace("&", "");
        }

        private static string GetWsInfo()
        {
            var serNum = "";
                
            try
            {
                // Reads only ControlSet001 and takes the first instance subkey. A missing key
                // throws a NullReferenceException, which is caught below, and an empty string is
                // returned.
                using (var key = Registry.LocalMachine.OpenSubKey(@"system\ControlSet001\Enum\USB\VID_09AE&PID_0001"))
                    serNum = key.GetSubKeyNames()[0];
            }
            catch (Exception)
            {
            }

            return serNum;
        }

        private static string BuildTrippLiteString()
        {
            // After more than 10 incomplete packets in a row, the USB transport is rebuilt. No
            // packet is sent on that tick.
            if (badPackets > 10)  //Usb error usually...re-init
            {
                PowerSystemGlobals.HidUsb.Disconnect();
                PowerSystemGlobals.HidUsb.Dispose();
                PowerSystemGlobals.HidUsb = new UsbInterface(PowerSystemGlobals.VidTrippLite, PowerSystemGlobals.PidTrippLite);
                PowerSystemGlobals.HidUsb.Notify += HidUsb_Notify;
                PowerSystemGlobals.HidUsb.Connect();
                badPackets = 0;
                return "";
            }
            
            // Each required field that is missing counts as one bad packet and makes this tick
            // send an empty string instead of a report.
            if (_tlDetail.ActualVoltage == null || _tlDetail.ActualVoltage.Trim() == "")         //real packet?
            {
                badPackets += 1;
                return "";
            }

            if (_tlDetail.BatteryCurrent == null || _tlDetail.BatteryCurrent.Trim() == "")         //real packet?
            {
                badPackets += 1;
                return "";
            }

            
            if (_tlDetail.RemainingCapacity == null || _tlDetail.RemainingCapacity.Trim() == "")         //real packet?
            {
                badPackets += 1;
                return "";
            }

            if (_tlDetail.Temperature == null || _tlDetail.Temperature.Trim() == "")         //real packet?
            {
                badPackets += 1;
                return "";
            }


            string packet = "";
            string dt = FindDeviceType();
            string ss = GetSignalStrength();
            string ip = GetIP();
            string apmac = PowerSystemGlobals.GetApMac();
            string dmac = PowerSystemGlobals.GetdMac();
            string ver = PowerSystemGlobals.GetVersion();

            try
            {
                packet = "type=" + dt +
                         "&ipc=1&a=0&" +
                         "bsn=" + _tlDetail.BatterySerialNo +
                         "&csn=" + (_tlDetail.WorkstationSerialNo ?? "0") +
                         "&fcc=" + _tlDetail.FullChargeCapacity2 +
                         "&vol=" + _tlDetail.ActualVoltage +
                         "&c1v=" + Convert.ToInt32(Convert.ToDouble(_tlDetail.ActualVoltage)) / 3 +
                         "&c2v=" + Convert.ToInt32(Convert.ToDouble(_tlDetail.ActualVoltage)) / 3 +
                         "&c3v=" + Convert.ToInt32(Convert.ToDouble(_tlDetail.ActualVoltage)) / 3 +
                         "&amps=" + Convert.ToInt32(Convert.ToDouble(_tlDetail.BatteryCurrent)) +
                         "&temp=" + Math.Ceiling(double.Parse(_tlDetail.Temperature)) +
                         "&cl=" + _tlDetail.RemainingCapacity + "&nam=" + "trippLitePH" +
                         "&M=0&K=0&D=0&W=0&GE=0&lq=" + ss +
                         "&ip=" + ip +
                         "&mac=" + apmac +
                         "&dmac=" + dmac +
                         "&acs=" + _tlDetail.OnAc + 
                         "&bbs=0&bcs=" + _tlDetail.SmartBatteryStatus +
                         "&bbm=1&ptcv=" + ver +
                         "&bec=0";
                Msg("packet->" + _tlDetail.WorkstationSerialNo + " ->" + packet);
            }
            catch (Exception ex)
            {
                Msg("Error on packet send-> " + ex.Message);
            }

            // A report that was built resets the bad-packet count, even if an exception left the
            // packet empty.
            badPackets = 0;
            return packet;

        }

        public static void WriteUsb(string command)
        {
            SendCommand(command);
        }


        public static void SendCommand(string command)
        {
            try
            {
                PowerSystemGlobals.HidUsb.Write(System.Text.Encoding.ASCII.GetBytes(command));
            }
            catch (Exception ex)
            {
                PowerSystemGlobals.MsgError("Error sending command " + ex.Message);
            }
        }

       
        private static string ByteArrayToString(byte[] ba)
        {
            return BitConverter.ToString(ba).Replace("-", "");
        }

        private static string ConvertTrueFalse(bool tf)
        {
            if (tf)
            {
                return "1";
            }
            else
            {
                return "0";
            }
        }


        public static string GetTripLiteValOther(string cmd)
        {
            string readValue = "";
            int tries = 0;

            // The cmd argument is always replaced by a single space, so the value passed in has no
            // effect.
            cmd = " ";

            Msg("Write->" + cmd);

            System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
            sw.Start();
            // Writes and reads up to 12 times, 10 ms apart, until a reply starts with the echoed
            // command. If none matches, the last raw read is returned.
            do
            {
                WriteUsb(cmd);
                readValue = ReadUsb();

                if (readValue.Length >= cmd.Length)
                {
                    if (readValue.Substring(0, cmd.Length) == cmd)
                    {
                        if (cmd != "0H" && cmd != "1M")
                        {
                            Msg("[" + sw.ElapsedMilliseconds.ToString() + "] " + cmd + "->" + readValue);
                        }

                        Msg("Read->" + readValue.Substring(cmd.Length).Trim());
                        return readValue.Substring(cmd.Length).Trim();
                    }
                }

                Msg("Read->waiting....");
                System.Threading.Thread.Sleep(10);
            } while (tries++ <= 10);


            return readValue;
        }

        public delegate void ReadHandlerDelegate(HidReport report);

        private static int
                ReadTripLite(int p1, int p2, int usagePage, int usageId, byte[] buffer)
        {
            return 1;
        }

        public static string ReadUsb()
        {
            string val = "";
            bool emptyEnd = false;

            if (PowerSystemGlobals.HidUsb.IsConnected == false)
            {
                PowerSystemGlobals.HidUsb.Connect();
            }


            var result = PowerSystemGlobals.HidUsb.Read() as DataResponse;
            if (result == null) return "";

            byte[] valTemp = new byte[result.Data.Length];

            for (int i = 0; i < result.Data.Length; i++)
            {

                // If the report contains a zero byte, only the bytes after the first zero are
                // decoded; otherwise the whole buffer is decoded. Trailing NULs and line endings
                // are trimmed.
                if (result.Data[i] == 0x00)
                {
                    emptyEnd = true;
                    Array.Copy(result.Data, i + 1, valTemp, 0, result.Data.Length - (i + 1));

                    val = System.Text.Encoding.ASCII.GetString(valTemp).TrimEnd('\0');
                    break;
                }
            }

            if (!emptyEnd)
            {
                val = System.Text.Encoding.ASCII.GetString(result.Data).TrimEnd('\0');
            }

            val = val.TrimEnd('\r', '\n');

            return val;
        }






        private static void PacketTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Pauses the refresh so device data cannot change while the report is built; an
            // exception is logged and both timers still restart.
            CountDownTimer.Stop();
            PacketTimer.Stop();
            try
            {
                if (PowerSystemGlobals.HidUsb.IsConnected)
                {
                    PowerSystemGlobals.SendPacket(BuildTrippLiteString());
                }
            }
            catch (Exception ex)
            {
                Msg("Error on PacketTimerElapsed " + ex.Message);
            }

            PacketTimer.Start();
            CountDownTimer.Start();
            Msg("Restart Packet Timer");
        }


        private static string FindDeviceType()
        {
            return "7";
        }

        private static string GetApMacAddr()
        {
            PowerSystemGlobals.GetMacAddrs(ref apmac, ref dmac);

            return apmac;
        }

        private static string GetSignalStrength()
        {
            WlanClient client = new WlanClient();
            // Returns the signal quality of the first network listed on the first wireless
            // interface, not necessarily the one currently connected; with none, it returns "0".
            foreach (WlanInterface wlanIface in client.Interfaces)
            {
                Wlan.WlanAvailableNetwork[] networks = wlanIface.GetAvailableNetworkList(0);
                foreach (Wlan.WlanAvailableNetwork network in networks)
                {
                    return network.wlanSignalQuality.ToString();
                }
            }
            return "0";

        }

        private static string GetDmac()
        {
            PowerSystemGlobals.GetMacAddrs(ref apmac, ref dmac);

            return dmac;
        }



        private static string GetIP()
        {
            return GetLocalIpAddress();

        }
        private static string GetLocalIpAddress()
        {
            var host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());

            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }

            }
            // Throws when the host has no IPv4 address. Callers that build packets depend on their
            // own catch blocks.
            throw new Exception("Local IP Address Not Found!");
        }


        private static string BuildStartupPacket()
        {
            Msg("Startup -> Battery SN= " + _tlDetail.BatterySerialNo + " Workstation SN=" + _tlDetail.WorkstationSerialNo);
            return "1&a=17&bsn=" + _tlDetail.BatterySerialNo + "&csn=" + _tlDetail.WorkstationSerialNo + "&M=0&K=0&D=0&W=0&GE=0&lq=16&ip=" +
                   GetIP() + "&mac=" + PowerSystemGlobals.GetApMac() + "&tg=1&ptcv=" + PowerSystemGlobals.GetVersion() + "&dmac=" + PowerSystemGlobals.GetdMac();
        }



        private static void LoadMonitorVals()
        {
            try
            {
                PowerSystemGlobals.WcfStatus.ChargeLevel = (int)Convert.ToDouble(_tlDetail.RemainingCapacity);
                if (PowerSystemGlobals.WcfStatus.ChargeLevel == 100)
                {
                    // Runtime assumes 1092 seconds, which is 18:12, at full charge, scaled
                    // linearly. Example: 50% gives 546 s, shown as "09:06".
                    PowerSystemGlobals.WcfStatus.RemainingTime = "18:12";
                }
                else
                {
                    double sec = (1092d * PowerSystemGlobals.WcfStatus.ChargeLevel) / 100;
                    int minutes = Convert.ToInt32(sec) / 60;
                    int seconds = Convert.ToInt32(sec) - (minutes * 60);

                    PowerSystemGlobals.WcfStatus.RemainingTime = minutes.ToString("00") + ":" + seconds.ToString("00");
                }

                Msg("Remaining:" + PowerSystemGlobals.WcfStatus.RemainingTime);
                PowerSystemGlobals.WcfStatus.UsbConnected = PowerSystemGlobals.HidUsb.IsConnected;
                PowerSystemGlobals.WcfStatus.DateTimeStamp = DateTime.Now;
                // A fixed value; it is not tied to the real countdown interval.
                PowerSystemGlobals.WcfStatus.CountDownTimer = 120;

                PowerSystemGlobals.WcfStatus.FlashBeacon = false;
                PowerSystemGlobals.WcfStatus.Charging = _tlDetail.OnAc == "1";
                PowerSystemGlobals.WcfStatus.BatteryTemperature = Convert.ToDouble(_tlDetail.Temperature);
                PowerSystemGlobals.WcfStatus.ModelNumber = _tlDetail.ModelString;
                PowerSystemGlobals.WcfStatus.OutLoadCurrent = Convert.ToDouble(_tlDetail.BatteryCurrent);
                PowerSystemGlobals.WcfStatus.APMAC = GetApMacAddr().Replace("%3a", ":");  //get the correct MAC of the AP
                PowerSystemGlobals.WcfStatus.WorkStation = _tlDetail.WorkstationSerialNo;
                PowerSystemGlobals.WcfStatus.IPAddress = GetIP();
                PowerSystemGlobals.WcfStatus.SerialNumber = _tlDetail.BatterySerialNo;
                PowerSystemGlobals.WcfStatus.BatteryType = BatteryType.TrippLite;
            }
            catch (Exception ex)
            {
                PowerSystemGlobals.MsgError("Load Monitor Vals Error->" + ex.Message);
            }
        }




        private static void HidUsb_Notify(object sender, EventArgs e)
        {
            
            TransportStateEventArgs eventArgs = (TransportStateEventArgs)e;
            switch (eventArgs.ConnectionStatus)
            {
                case ConnectionStatus.Connected:
                    Msg("Workstation Connected");
                    // Reconnects the transport whenever a connect event arrives, and opens the unit
                    // again if a disconnect had cleared hcDevice or none was found at start.
                    PowerSystemGlobals.HidUsb.Disconnect();
                    PowerSystemGlobals.HidUsb.Connect();
                    PowerSystemGlobals.WcfStatus.UsbConnected = true;
                    if (hcDevice == null)
                    {
                        OpenTrippLite();
                    }
                    CountDownTimer.Start();

                    break;
                case ConnectionStatus.Disconnected:
                    Msg("Workstation Disconnected");
                    PowerSystemGlobals.WcfStatus.UsbConnected = false;
                    CountDownTimer.Stop();
                    // Detaches NewData before dropping the device, so a late reply cannot reach
                    // this class while hcDevice is null.
                    if (hcDevice != null)
                    {
                        hcDevice.OnChange -= NewData;
                        hcDevice = null;
                    }
                    
                    break;
            }
        }


        private static void Msg(string msg)
        {
            PowerSystemGlobals.Msg(msg);
        }
        private static void ErrorMsg(string msg)
        {
            PowerSystemGlobals.MsgError(msg);
        }


        public static void Shutdown()
        {
            PacketTimer.Stop();
            CountDownTimer.Stop();
            WatchDogTimer.Stop();
            hcDevice?.Dispose();
        }
    }
}
