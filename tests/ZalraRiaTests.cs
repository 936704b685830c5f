using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Threading;
using Connect;
using MelvaRio;
using Xunit;
using ZalraRia;

namespace Tests
{
    /// <summary>
    /// Starts ZalraRia in this process, as its service host does, with the settings given.
    /// </summary>
    static class ZalraRiaStart
    {
        public static void Settings(params string[] settings)
        {
            var config = ConfigurationManager.OpenMappedExeConfiguration(
                new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile },
                ConfigurationUserLevel.None);
            for (var i = 0; i < settings.Length; i += 2)
            {
                config.AppSettings.Settings.Remove(settings[i]);
                config.AppSettings.Settings.Add(settings[i], settings[i + 1]);
            }
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
            // Mono's RefreshSection keeps the loaded configuration: drop it so the file is read again.
            var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
            system?.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(system, null);
        }

        public static ZalraRiaService Start(params string[] settings)
        {
            Settings(settings);
            var service = new ZalraRiaService();
            Call(service, "OnStart", new object[] { new string[0] });
            return service;
        }

        public static void Stop(ZalraRiaService service) => Call(service, "OnStop", new object[0]);

        static void Call(ZalraRiaService service, string name, object[] args) =>
            typeof(ZalraRiaService).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);

        /// <summary>
        /// Puts stubs/shutdown first on PATH; the returned file gets one line per ShutDown call.
        /// </summary>
        public static string ShutDownLog(string folder)
        {
            var log = Path.Combine(folder, "shutdown.log");
            Environment.SetEnvironmentVariable("PATH", DeviceStandIn.Repo("stubs/shutdown") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("SHUTDOWN_LOG", log);
            return log;
        }

        public static void WaitFor(Func<bool> condition, int seconds)
        {
            for (var i = 0; i < seconds * 10 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }
    }

    public class ZalraRiaTests
    {
        // A 350 VA unit on mains (input "78") at 3 % charge; the Status reply is added later.
        const string Unit = @":V\xa9\r V1\x002\x00\x00\r
:\x00\xff\r \x00\x01\x0a\x00\x00\x00\r
:0\r 0SMART\r
:1\xce\r 1350\r
:2\xcd\r 2\r
:3\xcc\r 3\r
:4\xcb\r 4\r
:5\xca\r 5\r
:6\xc9\r 6\r
:D\xbb\r D78B4\x00\x00\r
:L\xb3\r L3C50\r
:F\xb9\r F12AB\r
:M\xb2\r M5A8C\x00\r
:P\xaf\r P00350\r
:T\xab\r T641F40\r
:U\xaa\r U\x12\x34\x00\x00\r
";
        const string Status = ":S\\xac\\r S\\x00\\x000\\x00\\x03\\r\n";

        [Fact]
        public void TrippLite350UnitIsMonitoredThroughHcDevice()
        {
            using (var server = new HttpFolder())
            using (var unit = new DeviceStandIn("hid", Unit, 9))
            {
                Environment.SetEnvironmentVariable("HID_DEVICES", "09AE:3016:9:" + unit.Link);
                var shutDownLog = ZalraRiaStart.ShutDownLog(unit.Folder);
                // Each packet tick restarts the 10 s refresh, so refreshes come every 11 s.
                var service = ZalraRiaStart.Start("PowerSystem", "TrippLite350", "Vid", "09AE", "Pid", "3016",
                    "Apdmz", server.Url, "GetDataInterval", "1", "PacketInterval", "11");
                try
                {
                    // Without a Status reply no refresh completes and no packet is sent.
                    Thread.Sleep(13000);
                    Assert.DoesNotContain("GET", server.Log);

                    File.AppendAllText(unit.ReplyFile, Status);
                    ZalraRiaStart.WaitFor(() => server.Log.Contains("GET /?1&a=17&bsn=3116178911&csn=311SOOP911"), 15);
                    ZalraRiaStart.WaitFor(() => server.Log.Contains("GET /?type=7&ipc=1&a=0&bsn=3116178911&csn=311SOOP911&fcc=19444&vol=18&c1v=6&c2v=6&c3v=6&amps=19&temp=60&cl=3&"), 15);

                    var status = new StatusService().GetStatus();
                    Assert.Same(PowerSystemGlobals.WcfStatus, status);
                    ZalraRiaStart.WaitFor(() => status.ChargeLevel == 3, 15);
                    Assert.Equal(BatteryType.TrippLite, status.BatteryType);
                    Assert.Equal("00:33", status.RemainingTime);
                    Assert.True(status.Charging);
                    Assert.Equal(59.6, status.BatteryTemperature);
                    Assert.Equal("{\"Version\":\"010A\"}", status.ModelNumber);
                    Assert.Equal(19, status.OutLoadCurrent);
                    Assert.Equal("3116178911", status.SerialNumber);
                    Assert.Equal("311SOOP911", status.WorkStation);
                    Assert.True(status.UsbConnected);
                    // On mains a low charge shuts nothing down; off mains it does, once.
                    Assert.False(File.Exists(shutDownLog));

                    File.WriteAllText(unit.ReplyFile, Unit.Replace("D78B4", "D00B4") + Status);
                    ZalraRiaStart.WaitFor(() => File.Exists(shutDownLog), 15);
                    Assert.False(PowerSystemGlobals.WcfStatus.Charging);
                    Thread.Sleep(12000);
                    Assert.Equal(new[] { "/s /f /t 1" }, Array.ConvertAll(File.ReadAllLines(shutDownLog), l => l.Substring(20)));
                }
                finally
                {
                    ZalraRiaStart.Stop(service);
                }
            }
        }

        [Fact]
        public void TrippLite350PacketIsEmptyWhileAValueIsMissingAndTheTransportIsRenewedAfterTen()
        {
            var power = typeof(ZalraRiaService).Assembly.GetType("ZalraRia.TrippLitePowerSystem.TrippLite350Power");
            var flags = BindingFlags.NonPublic | BindingFlags.Static;
            power.GetField("_tlDetail", flags).SetValue(null, new ZalraRia.TrippLitePowerSystem.TrippLiteDetail { ActualVoltage = "12", BatteryCurrent = "3" });
            power.GetField("badPackets", flags).SetValue(null, 0);
            ZalraRiaStart.Settings("Vid", "09AE", "Pid", "3016");
            var transport = PowerSystemGlobals.HidUsb = new HidUsb.Alnevex.Transport.Usb.UsbInterface(0x09AE, 0x3016);
            var build = power.GetMethod("BuildTrippLiteString", flags);

            for (var i = 0; i < 11; i++)
                Assert.Equal("", build.Invoke(null, null));
            Assert.Same(transport, PowerSystemGlobals.HidUsb);

            Assert.Equal("", build.Invoke(null, null));
            Assert.NotSame(transport, PowerSystemGlobals.HidUsb);
            Assert.True(transport.Disposed);
        }

        [Fact]
        public void Encryption64RoundTripNeedsTheKey()
        {
            var des = new Encryption64();
            var secret = des.Encrypt("type=7&cl=50", "12345678");

            Assert.NotEqual("type=7&cl=50", secret);
            Assert.Equal("type=7&cl=50", des.Decrypt(secret, "12345678"));
            Assert.NotEqual("type=7&cl=50", des.Decrypt(secret, "87654321"));
        }
    }
}
