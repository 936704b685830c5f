using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using Connect;
using HidUsb.Alnevex.Transport.Usb;
using MelvaRio;

namespace ZalraRia
{
    /// <summary>
    /// What the power systems share: the settings, the USB transport, the status that the status
    /// service returns, the packet to the server and its sending, and logging.
    /// </summary>
    public static class PowerSystemGlobals
    {
        /// <summary>
        /// Seconds between data reads and between packets, from the settings.
        /// </summary>
        public static int GetDataInterval => int.Parse(ConfigurationManager.AppSettings["GetDataInterval"]);
        public static int PacketInterval => int.Parse(ConfigurationManager.AppSettings["PacketInterval"]);

        /// <summary>
        /// The configured device's vendor and product id (hex in the settings).
        /// </summary>
        public static int VidTrippLite => int.Parse(ConfigurationManager.AppSettings["Vid"], NumberStyles.HexNumber);
        public static int PidTrippLite => int.Parse(ConfigurationManager.AppSettings["Pid"], NumberStyles.HexNumber);

        public static UsbInterface HidUsb { get; set; }
        public static WebPacket WebPacket { get; } = new WebPacket();
        public static Status WcfStatus { get; } = new Status();
        public static bool FlashBeacon { get; set; }
        public static bool WindowsShuttingDown { get; set; }

        public static void Msg(string msg)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + msg);
        }

        public static void MsgError(string msg)
        {
            Msg(msg);
            try
            {
                EventLog.WriteEntry("ZalraRia", msg, EventLogEntryType.Error);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The server's address, from the settings.
        /// </summary>
        public static string GetApdmz() => ConfigurationManager.AppSettings["Apdmz"];

        /// <summary>
        /// Sends the packet as the query string of a request to WebPacket.DmzAddr; an empty packet
        /// is not sent.
        /// </summary>
        public static void SendPacket(string packet)
        {
            if (string.IsNullOrEmpty(packet)) return;
            try
            {
                using (var client = new WebDownload())
                    client.DownloadString(WebPacket.DmzAddr + "?" + packet);
                Msg("Packet sent");
            }
            catch (Exception ex)
            {
                MsgError("Error sending packet " + ex.Message);
            }
        }

        /// <summary>
        /// Writes a Mobius command's text as one report.
        /// </summary>
        public static void WriteUsb(string command)
        {
            HidUsb.Write(System.Text.Encoding.ASCII.GetBytes(command));
        }

        /// <summary>
        /// Writes a Mobius query and returns the text of its reply: the report after its first zero
        /// byte (the whole report when it has none), less trailing NULs, CR and LF.
        /// </summary>
        public static string GetMobiusVal(string command)
        {
            WriteUsb(command);
            if (!HidUsb.IsConnected)
                HidUsb.Connect();
            var response = HidUsb.Read();
            if (response == null) return "";
            var start = Array.IndexOf(response.Data, (byte)0) + 1;
            var value = System.Text.Encoding.ASCII.GetString(response.Data, start, response.Data.Length - start).TrimEnd('\0').TrimEnd('\r', '\n');
            Msg(command + "->" + value);
            return value;
        }

        /// <summary>
        /// The Mobius data packet, in the key=value form of the other power systems' packets.
        /// </summary>
        public static string Buildstring(WebPacket p)
        {
            return $"type=7&ipc={p.Ipc}&a=0&bsn={p.BatterySerialNo}&csn={p.WorkstationSerialNumber}&fcc={p.BattCapacityFcc}&vol={p.BatteryVoltage}" +
                   $"&c1v={p.BattCell1}&c2v={p.BattCell2}&c3v={p.BattCell3}&amps={p.BattCurrent}&temp={p.BattTemp}&cl={p.BattChargeLevel}" +
                   $"&cc={p.CycleCount}&nam={p.BatteryName}&M=0&K=0&D=0&W=0&GE=0&lq={p.LinkQuality}&ip={p.IpAddr}&rt={p.RemainingBattTime}" +
                   $"&cdt={p.CountDownTimer}&mac={GetApMac()}&dmac={GetdMac()}&acs={p.AcConnected}&bbs={p.BatteryStatus}&bcs={p.ChargingStatus}" +
                   $"&bbm=1&ptcv={GetVersion()}&bec={p.BatteryErrors}";
        }

        /// <summary>
        /// Sent once when the count-down falls below 120 (a=18), and when a battery is back in
        /// (a=19), in the form of the startup packet.
        /// </summary>
        public static string BuildRemovalPacket(WebPacket p) => BuildBatteryPacket(p, 18);

        public static string BuildInsertionPacket(WebPacket p) => BuildBatteryPacket(p, 19);

        static string BuildBatteryPacket(WebPacket p, int action)
        {
            return $"type=1&a={action}&ipc=1&bsn={p.BatterySerialNo}&csn={p.WorkstationSerialNumber}&cdt={p.CountDownTimer}" +
                   $"&ip={p.IpAddr}&mac={GetApMac()}&ptcv={GetVersion()}&dmac={GetdMac()}";
        }

        /// <summary>
        /// The access point's MAC (the default gateway's, from the ARP table) and this machine's,
        /// each with "%3a" between its bytes; "" where the machine does not know one.
        /// </summary>
        public static void GetMacAddrs(ref string apMac, ref string dMac)
        {
            var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetPhysicalAddress().GetAddressBytes().Length == 6);
            if (nic == null) return;
            dMac = string.Join("%3a", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2")));
            var gateways = nic.GetIPProperties().GatewayAddresses.Select(g => g.Address.ToString()).ToList();
            if (!File.Exists("/proc/net/arp")) return;
            foreach (var line in File.ReadAllLines("/proc/net/arp").Skip(1))
            {
                var fields = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length > 3 && gateways.Contains(fields[0]))
                    apMac = fields[3].Replace(":", "%3a");
            }
        }

        public static string GetApMac()
        {
            string apMac = "", dMac = "";
            GetMacAddrs(ref apMac, ref dMac);
            return apMac;
        }

        public static string GetdMac()
        {
            string apMac = "", dMac = "";
            GetMacAddrs(ref apMac, ref dMac);
            return dMac;
        }

        public static string GetVersion() => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        public static void ShutdownWorkstation()
        {
            Msg("Shutting down the workstation");
            Process.Start("ShutDown", "/s /f /t 1");
            WindowsShuttingDown = true;
        }
    }
}
