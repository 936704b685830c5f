/*
 * Polls a USB HID UPS through native tlwinhid calls on System.Timers timers and keeps the readings
 * in the shared static TrippLiteDetail. It publishes them to PowerSystemGlobals.WcfStatus and
 * sends them as query-string packets through PowerSystemGlobals.SendPacket. ProcessTripLite must
 * be called first: it subscribes to the interface's Notify event and starts the timers.
 * CountDownTimer runs a full read pass (one GetTripLiteVal per value, then LoadMonitorVals and the
 * low-battery check), and PacketTimer builds a packet from whatever the last pass stored. The
 * native port handle is shared static state: it is opened lazily on a read and cleared on
 * disconnect, on a read error or after repeated bad packets.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Timers;
using Microsoft.Win32;
using RaldaLix;
using ZalraRia.TelteLioPowerSystem;
using MelvaRio;
using HidUsb.Alnevex.PowerSystem;
using HidUsb.Alnevex.Transport.EventArguments;
using HidUsb.Alnevex.Transport.Response;
using Timer = System.Timers.Timer;

// ReSharper disable InconsistentNaming

namespace ZalraRia.TrippLitePowerSystem
{
    class TrippLitePower
    {
        /// <summary>
        /// Guards the one-time setup in ProcessTripLite, so later calls do nothing.
        /// </summary>
        static bool _firstTime = true;
        /// <summary>
        /// Cleared only after the startup packet is sent, which happens at the end of the first
        /// read pass that gets that far without an exception.
        /// </summary>
        static bool _startup = true;
        /// <summary>
        /// The command most recently passed to GetTripLiteVal. The read-pass error handler logs it,
        /// so the log shows which read failed.
        /// </summary>
        static string currCommand = "";
        /// <summary>
        /// Native handle from HID_Open, where IntPtr.Zero means not open. It is opened by
        /// GetTripLiteVal and reset by HidUsb_Notify, by the GetTripLiteVal catch block and by the
        /// bad-packet reset in BuildTrippLiteString.
        /// </summary>
        static IntPtr port = IntPtr.Zero;
        static readonly Timer PowerSystemGetDataTimer = new Timer(1000 * PowerSystemGlobals.GetDataInterval);
        /// <summary>
        /// The PowerSystemGlobals intervals are in seconds and the timer takes milliseconds; for
        /// example, an interval of 30 becomes 30000 ms.
        /// </summary>
        static readonly Timer PacketTimer = new Timer(1000 * PowerSystemGlobals.PacketInterval);
        /// <summary>
        /// Gap between read passes. ProcessTripLite makes this timer one-shot, and its handler
        /// re-arms it.
        /// </summary>
        static readonly Timer CountDownTimer = new Timer(3 * 1000);
        static readonly Timer WatchDogTimer = new Timer(15 * 1000);
        static int _timerCnt = 0;
        static string _lastBatterySerialNo = "";
        static bool _removalPacketSent = false;
        static BatteryDetail _trippLiteBattery = new BatteryDetail();
        static int _loop = 0;
        static double trippLiteBatteryVoltage = 12.8;
        static double trippLiteBatteryOutputVoltage = 12.7;
        static string battcap = "";
        static bool _valuesLoaded = false;
        static TrippLiteDetail _tlDetail = new TrippLiteDetail();
        static bool _portIsOpen = false;
        static string dmac = "";
        static string apmac = "";
        /// <summary>
        /// Counts consecutive packet builds that were skipped because a required reading was blank.
        /// A successful build or an interface reset sets it back to 0.
        /// </summary>
        static int badPackets = 0;

#pragma warning disable IDE1006 // Naming Styles.
        [DllImport("TLhid.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int Open();

        [DllImport("TLhid.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetUsage(uint u, uint uid);
#pragma warning restore IDE1006 // Naming Styles.

#pragma warning disable IDE1006 // Naming Styles.
        /// <summary>
        /// Only the tlwinhid functions below are called in this class. HID_Open returns IntPtr.Zero
        /// when it cannot open the device, which GetTripLiteVal tests for.
        /// </summary>
        [DllImport("tlwinhid.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr HID_Open();

        /// <summary>
        /// The size is passed by pointer, so the caller must supply a fixed address. GetTripLiteVal
        /// uses the address of a local variable.
        /// </summary>
        [DllImport("tlwinhid.dll", CallingConvention = CallingConvention.Cdecl)]
        unsafe static extern int HID_GetUsage(void* port, ushort linkpage, ushort linkid, ushort usagepage, ushort usageid, byte[] data, ulong* size);

        [DllImport("tlwinhid.dll", CallingConvention = CallingConvention.Cdecl)]
        unsafe static extern int HID_SetUsage(void* port, ushort linkpage, ushort linkid, ushort usagepage, ushort usageid, ulong value);

        [DllImport("tlwinhid.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void HID_Close(IntPtr port);
#pragma warning restore IDE1006 // Naming Styles.

        /// <summary>
        /// On the first call it subscribes to Notify before starting the timers, so a connection
        /// change after that point already reaches HidUsb_Notify. The first read pass runs 3 s
        /// after the start.
        /// </summary>
        public static void ProcessTripLite()
        {
            if (_firstTime)
            {
                OpenTrippLite();
                _firstTime = false;
                PowerSystemGlobals.WebPacket.DmzAddr = PowerSystemGlobals.GetApdmz();
                // This handler is bound to the current interface object only. BuildTrippLiteString
                // subscribes it again whenever it replaces the interface.
                PowerSystemGlobals.HidUsb.Notify +=
                    new EventHandler(HidUsb_Notify);
                PacketTimer.Elapsed += PacketTimer_Elapsed;
                PacketTimer.Start();
                // With AutoReset off, the handler disables and re-enables the timer itself. The 3
                // s gap is therefore counted from the end of each pass.
                CountDownTimer.AutoReset = false;
                CountDownTimer.Elapsed += CountDownTimer_Elapsed;
                CountDownTimer.Start();
                WatchDogTimer.Elapsed += WatchDogTimer_Elapsed;
                WatchDogTimer.Start();
            }
        }

        /// <summary>
        /// Does nothing; the native port is opened on demand by GetTripLiteVal.
        /// </summary>
        static void OpenTrippLite()
        {
        }

        /// <summary>
        /// Has no body, so the 15 s watchdog ticks have no effect.
        /// </summary>
        static void WatchDogTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
        }

        /// <summary>
        /// Reads every value in a fixed order, converts some of them, publishes the status and may
        /// shut the workstation down. An exception stops the pass where it happens, leaving the
        /// later fields with the previous pass's values, and makes the handler reconnect the
        /// interface.
        /// </summary>
        static void CountDownTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Gets the values from the Tripp Lite.
            CountDownTimer.Enabled = false;
            try
            {
                // Both serial numbers come from the registry through GetWsInfo, not from the UPS.
                _tlDetail.WorkstationSerialNo = GetWorkstationSn();
                _tlDetail.BatterySerialNo = GetBatterySerialNo();
                _tlDetail.ActualVoltage = GetTripLiteVal(TrippLite.Commands.ActualVoltage);
                _tlDetail.ConfigVoltage = GetTripLiteVal(TrippLite.Commands.ConfigVoltage);
                _tlDetail.AudibleAlarmControl = GetTripLiteVal(TrippLite.Commands.AudibleAlarmControl);
                _tlDetail.CapacityMode = GetTripLiteVal(TrippLite.Commands.CapacityMode);
                _tlDetail.RemainingCapacityLimit = GetTripLiteVal(TrippLite.Commands.RemainingCapacityLimit);
                _tlDetail.FullChargeCapacity1 = GetTripLiteVal(TrippLite.Commands.FullChargeCapacity1);
                _tlDetail.DesignCapacity1 = GetTripLiteVal(TrippLite.Commands.DesignCapacity1);
                _tlDetail.WarningCapacityLimit = GetTripLiteVal(TrippLite.Commands.WarningCapacityLimit);
                _tlDetail.CapacityGranularity1 = GetTripLiteVal(TrippLite.Commands.CapacityGranularity1);
                _tlDetail.CapacityGranularity2 = GetTripLiteVal(TrippLite.Commands.CapacityGranularity2);
                _tlDetail.Rechargeable = GetTripLiteVal(TrippLite.Commands.Rechargeable);
                _tlDetail.RunTimeToEmpty = GetTripLiteVal(TrippLite.Commands.RunTimeToEmpty);
                // The raw value is divided by 60 with integer truncation, for example "3725"
                // becomes "62". LoadMonitorVals later splits the stored value into hours and
                // minutes. A non-numeric value throws here and ends the pass.
                var iMinutes = Convert.ToInt32(_tlDetail.RunTimeToEmpty);
                iMinutes /= 60;
                _tlDetail.RunTimeToEmpty = iMinutes.ToString();
                _tlDetail.RemainingCapacity = GetTripLiteVal(TrippLite.Commands.RemainingCapacity);
                _tlDetail.SmartBatteryStatus = GetTripLiteVal(TrippLite.Commands.SmartBatteryStatus);
                _tlDetail.ExternalBatteryType = GetTripLiteVal(TrippLite.Commands.ExternalBatteryType);
                _tlDetail.CycleCount = GetTripLiteVal(TrippLite.Commands.CycleCount);
                _tlDetail.DesignCapacity2 = GetTripLiteVal(TrippLite.Commands.DesignCapacity2);
                _tlDetail.SmartBatteryReportedVoltage = GetTripLiteVal(TrippLite.Commands.SmartBatteryReportedVoltage);
                _tlDetail.FullChargeCapacity2 = GetTripLiteVal(TrippLite.Commands.FullChargeCapacity2);
                _tlDetail.Temperature = GetTripLiteVal(TrippLite.Commands.Temperature);
                _tlDetail.Temperature = ((Convert.ToDouble(_tlDetail.Temperature) * 1.8) - 459.67).ToString("####");
                _tlDetail.BatteryCurrent = GetTripLiteVal(TrippLite.Commands.BatteryCurrent);
                _tlDetail.ConfigFrequency = GetTripLiteVal(TrippLite.Commands.ConfigFrequency);
                _tlDetail.ConfigApparentPower = GetTripLiteVal(TrippLite.Commands.ConfigApparentPower);
                _tlDetail.ChargerCurrent = GetTripLiteVal(TrippLite.Commands.ChargerCurrent);
                _tlDetail.ModelString = GetTripLiteVal(TrippLite.Commands.ModelString);
                _tlDetail.ModelStringOffset = GetTripLiteVal(TrippLite.Commands.ModelStringOffset);
                _tlDetail.UpsType = GetTripLiteVal(TrippLite.Commands.UpsType);
                _tlDetail.BatteryTemperature1 = GetTripLiteVal(TrippLite.Commands.BatteryTemperature1);
                _tlDetail.UnitNumber = GetTripLiteVal(TrippLite.Commands.UnitNumber);
                _tlDetail.UpsStatus = GetTripLiteVal(TrippLite.Commands.UpsStatus);
                // OnAc holds the ACPresent reading. Both the shutdown check below and
                // LoadMonitorVals treat exactly "1" as on AC.
                _tlDetail.OnAc = GetTripLiteVal(TrippLite.Commands.ACPresent);
                _tlDetail.InputVMin = GetTripLiteVal(TrippLite.Commands.InputVMin);
                _tlDetail.InputVMax = GetTripLiteVal(TrippLite.Commands.InputVMax);
                _tlDetail.OnAc = GetTripLiteVal(TrippLite.Commands.ACPresent);
                // Runs only after all reads, so the published status uses this pass's values. It
                // catches its own errors, so a failure there does not stop the shutdown check.
                LoadMonitorVals();
                DisplayTl();
                // Check battery
                var iRemainingCapacity = 50;
                // TryParse overwrites the initial 50. When the text is not an integer, the
                // low-battery check is skipped entirely.
                if (int.TryParse(_tlDetail.RemainingCapacity, out iRemainingCapacity))
                {
                    // Shutdown happens only at 1 to 4 percent, off AC and when Windows is not
                    // already shutting down. A value of 0, which GetTripLiteVal also returns when
                    // the port is closed, never triggers it.
                    if (iRemainingCapacity < 5 && iRemainingCapacity > 0)
                    {
                        if (_tlDetail.OnAc != "1" && !PowerSystemGlobals.WindowsShuttingDown)
                        {
                            PowerSystemGlobals.ShutdownWorkstation();
                        }
                    }
                }
                _valuesLoaded = true;
                if (_startup)
                {
                    PowerSystemGlobals.SendPacket(BuildStartupPacket());
                    _startup = false;
                }
            }
            catch (Exception ex)
            {
                // The port handle is not reset here. Only the managed interface is reconnected,
                // and its IsConnected state is logged.
                Msg("Error on trippLite " + currCommand + " = " + ex.Message);
                Msg("Disconnect");
                PowerSystemGlobals.HidUsb.Disconnect();
                PowerSystemGlobals.HidUsb.Connect();
                Msg("ReConnect - " + PowerSystemGlobals.HidUsb.IsConnected);
            }
            // Re-armed whether the pass succeeded or failed, so polling continues after errors.
            CountDownTimer.Enabled = true;
        }

        static void DisplayTl()
        {
            Msg("ActualVoltage =" + _tlDetail.ActualVoltage);
            Msg("ConfigVoltage =" + _tlDetail.ConfigVoltage);
            Msg("AudibleAlarmControl =" + _tlDetail.AudibleAlarmControl);
            Msg("CapacityMode = " + _tlDetail.CapacityMode);
            Msg("RemainingCapacityLimit = " + _tlDetail.RemainingCapacityLimit);
            Msg("FullChargeCapacity1 = " + _tlDetail.FullChargeCapacity1);
            Msg("DesignCapacity1 " + _tlDetail.DesignCapacity1);
            Msg("WarningCapacityLimit =" + _tlDetail.WarningCapacityLimit);
            Msg("CapacityGranularity1 =" + _tlDetail.CapacityGranularity1);
            Msg("CapacityGranularity2 = " + _tlDetail.CapacityGranularity2);
            Msg("Rechargeable =" + _tlDetail.Rechargeable);
            Msg("RunTimeToEmpty =" + _tlDetail.RunTimeToEmpty);
            Msg("RemainingCapacity = " + _tlDetail.RemainingCapacity);
            Msg("SmartBatteryStatus = " + _tlDetail.SmartBatteryStatus);
            Msg("ExternalBatteryType =" + _tlDetail.ExternalBatteryType);
            Msg("CycleCount = " + _tlDetail.CycleCount);
            Msg("DesignCapacity2 = " + _tlDetail.DesignCapacity2);
            Msg("SmartBatteryReportedVoltage = " + _tlDetail.SmartBatteryReportedVoltage);
            Msg("FullChargeCapacity2 = " + _tlDetail.FullChargeCapacity2);
            Msg("Temperature = " + _tlDetail.Temperature);
            Msg("BatteryCurrent = " + _tlDetail.BatteryCurrent);
            Msg("ConfigFrequency = " + _tlDetail.ConfigFrequency);
            Msg("ConfigApparentPower = " + _tlDetail.ConfigApparentPower);
            Msg("ChargerCurrent = " + _tlDetail.ChargerCurrent);
            Msg("ModelString = " + _tlDetail.ModelString);
            Msg("ModelStringOffset = " + _tlDetail.ModelStringOffset);
            Msg("UpsType = " + _tlDetail.UpsType);
            Msg("BatteryTemperature1 = " + _tlDetail.BatteryTemperature1);
            Msg("UnitNumber = " + _tlDetail.UnitNumber);
            Msg("UpsStatus = " + _tlDetail.UpsStatus);
            Msg("OnAc = " + _tlDetail.OnAc);
            Msg("InputVMin = " + _tlDetail.InputVMin);
            Msg("InputVMax = " + _tlDetail.InputVMax);
            Msg("WorkstationSn = " + _tlDetail.WorkstationSerialNo);
        }

        /// <summary>
        /// Takes the last 7 characters of the registry key name after a fixed prefix; for example,
        /// "A1B2C3D4E5" gives "311SOOP2C3D4E5". A name shorter than 7 characters, including "",
        /// gives the fixed fallback.
        /// </summary>
        static string GetWorkstationSn()
        {
            string sn = GetWsInfo();
            if (sn.Length < 7)
            {
                return "311SOOP911";
            }
            return "311SOOP" + sn.Substring(sn.Length - 7);
        }

        /// <summary>
        /// Uses the same registry name as GetWorkstationSn, so the two serials share the same
        /// 7-character suffix.
        /// </summary>
        static string GetBatterySerialNo()
        {
            string sn = GetWsInfo();
            if (sn.Length < 7)
            {
                return "3116178911";
            }
            return "3116178" + sn.Substring(sn.Length - 7);
        }

        /// <summary>
        /// Returns the name of the first instance sub-key under this USB VID/PID enumeration key in
        /// ControlSet001. It returns "" when the key is missing, has no sub-keys, or any registry
        /// error occurs.
        /// </summary>
        static string GetWsInfo()
        {
            string sn = "";
            RegistryKey key = null;
            try
            {
                key = Registry.LocalMachine.OpenSubKey("system\\ControlSet001\\Enum\\USB\\VID_09AE&PID_3107");
                if (key != null)
                {
                    var subKeyNames = key.GetSubKeyNames();
                    // An empty array throws IndexOutOfRangeException here, which the empty catch
                    // swallows, leaving sn as "".
                    sn = subKeyNames[0];
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                key?.Close();
            }
            return sn;
        }

        /// <summary>
        /// Returns "" whenever a packet is skipped. Otherwise it returns a query string built from
        /// the values stored by the last read pass.
        /// </summary>
        static string BuildTrippLiteString()
        {
            // The existing interface is disconnected and disposed before it is replaced, so the
            // old device handle is released; the native port is closed and opens again on the
            // next read, and the new interface gets the Notify handler.
            if (badPackets > 10)
            {
                if (port != IntPtr.Zero)
                {
                    HID_Close(port);
                    port = IntPtr.Zero;
                }
                PowerSystemGlobals.HidUsb.Disconnect();
                PowerSystemGlobals.HidUsb.Dispose();
                PowerSystemGlobals.HidUsb = new HidUsb.Alnevex.Transport.Usb.UsbInterface(PowerSystemGlobals.VidTrippLite,
                   PowerSystemGlobals.PidTrippLite);
                PowerSystemGlobals.HidUsb.Notify += HidUsb_Notify;
                PowerSystemGlobals.HidUsb.Connect();
                badPackets = 0;
                return "";
            }
            // Each of these four fields is used in the packet, and a blank one skips this build
            // and counts it as bad.
            if (_tlDetail.ActualVoltage.Trim() == "")
            {
                badPackets++;
                return "";
            }
            if (_tlDetail.BatteryCurrent.Trim() == "")
            {
                badPackets++;
                return "";
            }
            if (_tlDetail.RemainingCapacity.Trim() == "")
            {
                badPackets++;
                return "";
            }
            if (_tlDetail.Temperature.Trim() == "")
            {
                badPackets++;
                return "";
            }
            string packet = "";
            // c1v to c3v are the voltage divided by 3 and amps is the current divided by 10, both
            // with integer division truncating toward zero; for example, "12600" gives 4200, and
            // "-25" gives -2. A non-integer value, or GetIP finding no IPv4 address, throws out to
            // PacketTimer_Elapsed. acs and bcs both carry OnAc.
            packet = "type=" + FindDeviceType() +
                        "&ipc=1" +
                        "&a=0" +
                        "&bsn=" + _tlDetail.BatterySerialNo +
                        "&csn=" + (_tlDetail.WorkstationSerialNo ?? "0") +
                        "&fcc=" + _tlDetail.FullChargeCapacity2 +
                        "&vol=" + _tlDetail.ActualVoltage +
                        "&c1v=" + Convert.ToInt32(_tlDetail.ActualVoltage) / 3 +
                        "&c2v=" + Convert.ToInt32(_tlDetail.ActualVoltage) / 3 +
                        "&c3v=" + Convert.ToInt32(_tlDetail.ActualVoltage) / 3 +
                        "&amps=" + Convert.ToInt32(_tlDetail.BatteryCurrent) / 10 +
                        "&temp=" + _tlDetail.Temperature +
                        "&cl=" + _tlDetail.RemainingCapacity +
                        "&nam=" + "trippLitePH" +
                        "&M=0" +
                        "&K=0" +
                        "&D=0" +
                        "&W=0" +
                        "&GE=0" +
                        "&lq=" + GetSignalStrength() +
                        "&ip=" + GetIP() +
                        "&mac=" + PowerSystemGlobals.GetApMac() +
                        "&dmac=" + PowerSystemGlobals.GetdMac() +
                        "&acs=" + _tlDetail.OnAc +
                        "&bbs=" + "0" +
                        "&bcs=" + _tlDetail.OnAc +
                        "&bbm=1" +
                        "&ptcv=" + PowerSystemGlobals.GetVersion() +
                        "&bec=" + "0";
            Msg("packet->" + _tlDetail.WorkstationSerialNo + " ->" + packet);
            // Only consecutive failures reach the reset threshold, because any successful build
            // clears the count.
            badPackets = 0;
            return packet;
        }

        public static void WriteUsb(string command)
        {
            SendCommand(command);
        }

        /// <summary>
        /// Sends the string as ASCII bytes. Errors are logged and not rethrown, so the caller
        /// cannot tell that a write failed.
        /// </summary>
        public static void SendCommand(string command)
        {
            try
            {
                PowerSystemGlobals.HidUsb.Write(Encoding.ASCII.GetBytes(command));
            }
            catch (Exception ex)
            {
                PowerSystemGlobals.MsgError("Error sending command " + ex.Message);
            }
        }

        /// <summary>
        /// Gives uppercase hex without separators; for example, bytes 0x0A and 0xFF give "0AFF".
        /// </summary>
        static string ByteArrayToString(byte[] ba)
        {
            return BitConverter.ToString(ba).Replace("-", "");
        }

        static string ConvertTrueFalse(bool tf)
        {
            return tf ? "1" : "0";
        }

        /// <summary>
        /// Echo-style query: it writes the command and reads replies until one starts with the
        /// command text, then returns the rest trimmed.
        /// </summary>
        public static string GetTripLiteValOther(string cmd)
        {
            cmd = " ";
            string buf = "";
            int loop = 0;
            Msg("Write->" + cmd);
            Stopwatch watch = new Stopwatch();
            watch.Start();
            // The post-increment test passes for loop values 0 through 10, so the body runs at
            // most 12 times, with a 10 ms sleep after each reply that does not match.
            do
            {
                WriteUsb(cmd);
                buf = ReadUsb();
                // Checks the length first, so Substring cannot throw on a short or empty reply.
                if (buf.Length >= cmd.Length && buf.Substring(0, cmd.Length) == cmd)
                {
                    if (cmd != "0H" && cmd != "1M")
                    {
                        Msg("[" + watch.ElapsedMilliseconds + "] " + cmd + "->" + buf);
                    }
                    Msg("Read->" + buf.Substring(cmd.Length).Trim());
                    return buf.Substring(cmd.Length).Trim();
                }
                Msg("Read->waiting....");
                Thread.Sleep(10);
            } while (loop++ <= 10);
            // When no reply matches, returns the last raw reply, which is "" if ReadUsb got no
            // DataResponse.
            return buf;
        }

        /// <summary>
        /// The command is "page,id" in hex. The reply's first four bytes are read as one
        /// little-endian value. Returns "0" when the port cannot be opened or an exception occurs.
        /// </summary>
        unsafe public static string GetTripLiteVal(string cmd)
        {
            currCommand = cmd;
            Msg("Cmd->" + cmd);
            // Start up timer
            Stopwatch watch = new Stopwatch();
            watch.Start();
            int ret = 0;
            try
            {
                uint page = 0;
                uint id = 0;
                // For example, "84,30" gives page 0x84 and id 0x30. A command without a comma
                // throws on parts[1] and lands in the catch. Values above 0xFFFF are truncated by
                // the ushort casts below.
                string[] parts = cmd.Split(',');
                page = UInt32.Parse(parts[0], NumberStyles.HexNumber);
                id = UInt32.Parse(parts[1], NumberStyles.HexNumber);
                byte[] buf = new byte[64];
                ulong iSize = 64;
                // The native port is opened only while the managed interface reports connected.
                // Otherwise the call returns "0" without touching the device.
                if (port == IntPtr.Zero)
                {
                    if (PowerSystemGlobals.HidUsb.IsConnected)
                    {
                        port = HID_Open();
                    }
                }
                if (port != IntPtr.Zero)
                {
                    ulong* pulSize = &iSize;
                    // The result is taken from buf whatever HID_GetUsage returns. Because buf is
                    // newly zeroed, bytes the call does not write read as 0, so bytes 34 12 00 00
                    // give 4660.
                    HID_GetUsage((void*)port, 0, 0, (ushort)page, (ushort)id, buf, pulSize);
                    ret = BitConverter.ToInt32(buf, 0);
                }
                else
                {
                    ret = 0;
                }
            }
            catch (Exception)
            {
                // Clearing the handle makes the next call try HID_Open again.
                port = IntPtr.Zero;
            }
            return ret.ToString();
        }

        static int ReadTripLite(int p1, int p2, int usagePage, int usageId, byte[] buffer)
        {
            return 1;
        }

        /// <summary>
        /// Connects first if needed and reads one response. Text after the first zero byte is used
        /// when one exists; otherwise the whole buffer is used. Trailing NULs, CR and LF are
        /// removed.
        /// </summary>
        public static string ReadUsb()
        {
            string sValue = "";
            bool bNull = false;
            if (!PowerSystemGlobals.HidUsb.IsConnected)
            {
                PowerSystemGlobals.HidUsb.Connect();
            }
            var dr = PowerSystemGlobals.HidUsb.Read() as DataResponse;
            // A null result or any response type other than DataResponse yields "".
            if (dr == null) return "";
            var buf = new byte[dr.Data.Length];
            for (int i = 0; i < dr.Data.Length; i++)
            {
                if (dr.Data[i] == 0)
                {
                    bNull = true;
                    // buf has the full data length, so unused positions stay zero and TrimEnd
                    // removes them. For example, bytes 00 '4' '2' '\r' 00 give "42". A zero only
                    // in the last byte gives "".
                    Array.Copy(dr.Data, i + 1, buf, 0, dr.Data.Length - (i + 1));
                    sValue = Encoding.ASCII.GetString(buf).TrimEnd('\0');
                    break;
                }
            }
            if (bNull == false)
            {
                sValue = Encoding.ASCII.GetString(dr.Data).TrimEnd('\0');
            }
            sValue = sValue.TrimEnd('\r', '\n');
            return sValue;
        }

        /// <summary>
        /// The read timer is paused so a packet is never built while a read pass is running. Both
        /// timers restart after it, also when building or sending throws.
        /// </summary>
        static void PacketTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Sends the packet to the network
            CountDownTimer.Stop();
            PacketTimer.Stop();
            try
            {
                // While disconnected, no packet is built, so badPackets does not change.
                if (PowerSystemGlobals.HidUsb.IsConnected)
                {
                    PowerSystemGlobals.SendPacket(BuildTrippLiteString());
                }
            }
            catch (Exception ex)
            {
                Msg("Error on PacketTimerElapsed " + ex.Message);
            }
            // Stop followed by Start restarts the read timer's full 3 s interval. With a
            // PacketInterval shorter than 3 s, each packet tick postpones the next read pass
            // again.
            PacketTimer.Start();
            CountDownTimer.Start();
            Msg("Restart Packet Timer");
        }

        /// <summary>
        /// Fixed code sent as the packet's type field.
        /// </summary>
        static string FindDeviceType()
        {
            return "7";
        }

        /// <summary>
        /// Refreshes both static MAC strings through PowerSystemGlobals and returns only the
        /// access-point one. GetDmac does the same and returns the other.
        /// </summary>
        static string GetApMacAddr()
        {
            PowerSystemGlobals.GetMacAddrs(ref apmac, ref dmac);
            return apmac;
        }

        /// <summary>
        /// Returns the signal quality of the first network listed by the first interface that lists
        /// any, or "0" when none does.
        /// </summary>
        static string GetSignalStrength()
        {
            var wlan = new WlanClient();
            foreach (WlanClient.WlanInterface wlanIface in wlan.Interfaces)
            {
                var bssList = wlanIface.GetAvailableNetworkList(0);
                foreach (Wlan.WlanAvailableNetwork network in bssList)
                {
                    return network.wlanSignalQuality.ToString();
                }
            }
            return "0";
        }

        static string GetDmac()
        {
            PowerSystemGlobals.GetMacAddrs(ref apmac, ref dmac);
            return dmac;
        }

        static string GetIP()
        {
            return GetLocalIpAddress();
        }

        /// <summary>
        /// Returns the first IPv4 address of the local host entry. With none, it throws, and the
        /// exception reaches the catch of whichever timer handler called it.
        /// </summary>
        static string GetLocalIpAddress()
        {
            var host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            throw new Exception("Local IP Address Not Found!");
        }

        /// <summary>
        /// Differs from the regular packet: it starts with "1" instead of a type field, sends a
        /// fixed lq of 16 and adds tg=1. It is sent once, from the first completed read pass.
        /// </summary>
        static string BuildStartupPacket()
        {
            Msg("Startup -> Battery SN= " + _tlDetail.BatterySerialNo + " Workstation SN=" + _tlDetail.WorkstationSerialNo);
            return "1" +
            "&a=17" +                  // Powersystem Identifier
            "&bsn=" + _tlDetail.BatterySerialNo +
            "&csn=" + _tlDetail.WorkstationSerialNo +
            "&M=0" +                                      // WatchDog Counter
            "&K=0" +                                      // WatchDog - USB Communication
            "&D=0" +                                      // Security Key
            "&W=0" +                                      // SMC Control
            "&GE=0" +
            "&lq=16" +                                     //  Link Quality
            "&ip=" + GetIP() +    // Wireless address
            "&mac=" + PowerSystemGlobals.GetApMac() +
            "&tg=1" + "&ptcv=" + PowerSystemGlobals.GetVersion() + "&dmac=" + PowerSystemGlobals.GetdMac();
        }

        /// <summary>
        /// Turns the minutes into "hh:mm"; for example, 125 gives "02:05". An exception stops the
        /// assignments partway, so fields set before it keep their new values.
        /// </summary>
        static void LoadMonitorVals()
        {
            try
            {
                int iHour = Convert.ToInt32(_tlDetail.RunTimeToEmpty) / 60;
                int iMinute = Convert.ToInt32(_tlDetail.RunTimeToEmpty) - (iHour * 60);
                PowerSystemGlobals.WcfStatus.ChargeLevel = Convert.ToInt32(_tlDetail.RemainingCapacity);
                PowerSystemGlobals.WcfStatus.RemainingTime = iHour.ToString("00") + ":" + iMinute.ToString("00");
                Msg("Remaining:" + PowerSystemGlobals.WcfStatus.RemainingTime);
                PowerSystemGlobals.WcfStatus.UsbConnected = PowerSystemGlobals.HidUsb.IsConnected;
                PowerSystemGlobals.WcfStatus.DateTimeStamp = DateTime.Now;
                PowerSystemGlobals.WcfStatus.CountDownTimer = 120;
                PowerSystemGlobals.WcfStatus.FlashBeacon = false;
                PowerSystemGlobals.WcfStatus.Charging = _tlDetail.OnAc == "1";
                PowerSystemGlobals.WcfStatus.BatteryTemperature = Convert.ToDouble(_tlDetail.Temperature);
                PowerSystemGlobals.WcfStatus.ModelNumber = _tlDetail.ModelString;
                PowerSystemGlobals.WcfStatus.OutLoadCurrent = Convert.ToDouble(_tlDetail.BatteryCurrent);
                // Only the lowercase "%3a" is replaced, so an uppercase "%3A" would stay as it is.
                PowerSystemGlobals.WcfStatus.APMAC = GetApMacAddr().Replace("%3a", ":");
                PowerSystemGlobals.WcfStatus.WorkStation = _tlDetail.WorkstationSerialNo;
                PowerSystemGlobals.WcfStatus.IPAddress = GetIP();
                PowerSystemGlobals.WcfStatus.SerialNumber = _tlDetail.BatterySerialNo;
                PowerSystemGlobals.WcfStatus.BatteryType = BatteryType.TrippLite;
                // On AC, the remaining time is instead scaled from 1092 minutes by the charge
                // level. For example, 50 percent gives 546 minutes, which is "09:06", and 100
                // percent gives the fixed "18:12", which equals 1092 minutes.
                if (PowerSystemGlobals.WcfStatus.Charging)
                {
                    if (PowerSystemGlobals.WcfStatus.ChargeLevel == 100)
                    {
                        PowerSystemGlobals.WcfStatus.RemainingTime = "18:12";
                    }
                    else
                    {
                        double t = ((1092 * (PowerSystemGlobals.WcfStatus.ChargeLevel) / 100d));
                        // Convert.ToInt32 rounds a double to the nearest integer, with ties going
                        // to the even one, rather than truncating.
                        iHour = Convert.ToInt32(t) / 60;
                        iMinute = Convert.ToInt32(t) - (iHour * 60);
                        PowerSystemGlobals.WcfStatus.RemainingTime = iHour.ToString("00") + ":" + iMinute.ToString("00");
                    }
                }
            }
            catch (Exception ex)
            {
                PowerSystemGlobals.MsgError("Load Monitor Vals Error->" + ex.Message);
            }
        }

        static void HidUsb_Notify(object sender, EventArgs e)
        {
            // The cast throws InvalidCastException if the event arguments are of any other type.
            var status = ((TransportStateEventArgs)e).ConnectionStatus;
            switch (status)
            {
                case HidUsb.Alnevex.Transport.Enumerations.ConnectionStatus.Connected:
                    Msg("Workstation Connected");
                    // On connect, the interface is cycled and the read timer is started if it is
                    // not running, so polling resumes after a re-plug.
                    PowerSystemGlobals.HidUsb.Disconnect();
                    PowerSystemGlobals.HidUsb.Connect();
                    if (!CountDownTimer.Enabled)
                        CountDownTimer.Start();
                    break;
                case HidUsb.Alnevex.Transport.Enumerations.ConnectionStatus.Disconnected:
                    Msg("Workstation Disconnected");
                    // The handle is copied and cleared before HID_Close, so a read that checks
                    // port afterwards opens a new handle instead of using the closed one.
                    var p = port;
                    port = IntPtr.Zero;
                    if (p != IntPtr.Zero)
                    {
                        HID_Close(p);
                    }
                    break;
            }
        }

        static void Msg(string msg)
        {
            PowerSystemGlobals.Msg(msg);
        }

        static void ErrorMsg(string msg)
        {
            PowerSystemGlobals.MsgError(msg);
        }

        /// <summary>
        /// Only stops the timers. A read pass running at this moment still ends by setting
        /// CountDownTimer.Enabled to true.
        /// </summary>
        public static void Shutdown()
        {
            PacketTimer.Stop();
            CountDownTimer.Stop();
            WatchDogTimer.Stop();
        }
    }
}
