using System;
using System.Configuration;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Threading;
using Connect;
using MelvaRio;
using Xunit;
using ZalraRia;
using ZalraRia.MobiusPowerSystem;
using ZalraRia.TelteLioPowerSystem;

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
                new ExeConfigurationFileMap { ExeConfigFilename = typeof(ZalraRiaStart).Assembly.Location + ".config" },
                ConfigurationUserLevel.None);
            for (var i = 0; i < settings.Length; i += 2)
            {
                config.AppSettings.Settings.Remove(settings[i]);
                config.AppSettings.Settings.Add(settings[i], settings[i + 1]);
            }
            config.Save();
            // The tests run in the test host's domain, whose configuration is the host's: Mono's
            // ConfigurationManager is given this file's instead.
            var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
            system?.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(system, config);
        }

        public static ZalraRiaService Start(params string[] settings)
        {
            Settings(settings);
            PowerSystemGlobals.WindowsShuttingDown = false;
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
        static string ShutDownLog(string folder)
        {
            var log = Path.Combine(folder, "shutdown.log");
            Environment.SetEnvironmentVariable("PATH", DeviceStandIn.Repo("stubs/shutdown") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("SHUTDOWN_LOG", log);
            return log;
        }

        /// <summary>
        /// Plays the unit on the device stand-in and the server in a folder, starts ZalraRia for
        /// them and runs the job, which gets the server, the unit and the ShutDown log.
        /// </summary>
        public static void Monitor(string system, string vid, string pid, int reportLength, string replies, int packetInterval,
            Action<HttpFolder, DeviceStandIn, string> job, bool plugInAfterStart = false)
        {
            using (var server = new HttpFolder())
            using (var unit = new DeviceStandIn("hid", replies, reportLength))
            {
                var path = plugInAfterStart ? unit.Link + "-plugged" : unit.Link;
                Environment.SetEnvironmentVariable("HID_DEVICES", $"{vid}:{pid}:{reportLength}:{path}");
                var shutDownLog = ShutDownLog(unit.Folder);
                var service = Start("PowerSystem", system, "Vid", vid, "Pid", pid, "Apdmz", server.Url,
                    "GetDataInterval", "1", "PacketInterval", packetInterval.ToString());
                if (plugInAfterStart)
                    System.Diagnostics.Process.Start("ln", $"-s \"{unit.Link}\" \"{path}\"").WaitForExit();
                try
                {
                    job(server, unit, shutDownLog);
                }
                finally
                {
                    Stop(service);
                    // Mono's closed named-pipe listener still waits for a connection: give it one, so
                    // that no wait is left running when the test host ends.
                    using (var pipe = new NamedPipeClientStream(".", @"alnevexmedical\IPCTest"))
                        pipe.Connect(1000);
                    // A timer handler that was running restarts its timer as it ends: stop that too.
                    Thread.Sleep(2000);
                    Stop(service);
                }
            }
        }

        /// <summary>
        /// Lists the unit (65-byte reports) in HID_DEVICES and connects the power systems' transport to it.
        /// </summary>
        public static void Connect(DeviceStandIn unit, int vid, int pid)
        {
            Environment.SetEnvironmentVariable("HID_DEVICES", $"{vid:X4}:{pid:X4}:65:{unit.Link}");
            PowerSystemGlobals.HidUsb = new HidUsb.Alnevex.Transport.Usb.UsbInterface(vid, pid);
            PowerSystemGlobals.HidUsb.Connect();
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
            // The unit is plugged in after the start. Each packet tick restarts the 10 s refresh,
            // so refreshes come every 11 s.
            ZalraRiaStart.Monitor("TrippLite350", "09AE", "3016", 9, Unit, 11, (server, unit, shutDownLog) =>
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
            }, plugInAfterStart: true);
        }

        // A power system's timers keep the packet interval of their first use: that of its job.
        [Theory]
        [InlineData("TrippLite350Power", "11")]
        [InlineData("TrippLitePower", "4")]
        public void TrippLitePacketIsEmptyWhileAValueIsMissingAndTheTransportIsRenewedAfterTen(string system, string packetInterval)
        {
            ZalraRiaStart.Settings("Vid", "09AE", "Pid", "3016", "PacketInterval", packetInterval);
            var power = typeof(ZalraRiaService).Assembly.GetType("ZalraRia.TrippLitePowerSystem." + system);
            var flags = BindingFlags.NonPublic | BindingFlags.Static;
            power.GetField("_tlDetail", flags).SetValue(null, new ZalraRia.TrippLitePowerSystem.TrippLiteDetail { ActualVoltage = "12", BatteryCurrent = "3", RemainingCapacity = "" });
            power.GetField("badPackets", flags).SetValue(null, 0);
            var transport = PowerSystemGlobals.HidUsb = new HidUsb.Alnevex.Transport.Usb.UsbInterface(0x09AE, 0x3016);
            var build = power.GetMethod("BuildTrippLiteString", flags);

            for (var i = 0; i < 11; i++)
                Assert.Equal("", build.Invoke(null, null));
            Assert.Same(transport, PowerSystemGlobals.HidUsb);

            Assert.Equal("", build.Invoke(null, null));
            Assert.NotSame(transport, PowerSystemGlobals.HidUsb);
            Assert.True(transport.Disposed);
            // The new transport reports to the power system, as the first one did.
            Assert.NotNull(typeof(HidUsb.Alnevex.Transport.Usb.UsbInterface).GetField("Notify", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(PowerSystemGlobals.HidUsb));
            PowerSystemGlobals.HidUsb.Dispose();
        }

        [Fact]
        public void PacketTimersRestartWhenAPacketFails()
        {
            var flags = BindingFlags.NonPublic | BindingFlags.Static;
            var assembly = typeof(ZalraRiaService).Assembly;
            using (var unit = new DeviceStandIn("hid", ""))
            {
                ZalraRiaStart.Settings("GetDataInterval", "1", "PacketInterval", "4");
                ZalraRiaStart.Connect(unit, 0x1111, 0x0001);
                // A TelteLio voltage with a fraction of a millivolt, and a Tripp Lite unit before
                // its first read pass.
                var telteLio = Activator.CreateInstance(assembly.GetType("ZalraRia.TelteLioPowerSystem.BatteryDetail"), true);
                foreach (var (name, text) in new[] { ("BattSerial", "1"), ("WorkstationSerialNo", "1"), ("BatteryVoltage", "12805.5"),
                             ("OutLoadCurrent", "1500"), ("UnitTemperature", "77"), ("BattChargeLevel", "80") })
                    telteLio.GetType().GetProperty(name).SetValue(telteLio, text);
                foreach (var (system, field, detail) in new[] { ("TelteLioPowerSystem.TelteLioPower", "_telteLioBattery", telteLio),
                             ("TrippLitePowerSystem.TrippLitePower", "_tlDetail", new ZalraRia.TrippLitePowerSystem.TrippLiteDetail()) })
                {
                    var power = assembly.GetType("ZalraRia." + system);
                    power.GetField(field, flags).SetValue(null, detail);
                    power.GetMethod("PacketTimer_Elapsed", flags).Invoke(null, new object[] { null, null });
                    Assert.True(((System.Timers.Timer)power.GetField("PacketTimer", flags).GetValue(null)).Enabled);
                    power.GetMethod("Shutdown").Invoke(null, null);
                }
                PowerSystemGlobals.HidUsb.Dispose();
            }
        }

        static string Example(string name) => File.ReadAllText(DeviceStandIn.Repo("examples/ZalraRia/" + name));

        [Fact]
        public void TelteLioUnitIsMonitored()
        {
            // On mains at 3 %; QPI is answered "(ACK" first.
            var replies = Example("telteLio.replies").Replace(" 80 25", " 3 25") + "QPI\\r\\r\\x8f\\x030 (ACK\n";
            replies = replies.Replace("QPI\\r\\r\\x8f\\x030 (PI00\n", "") + "QPI\\r\\r\\x8f\\x030 (PI00\n";
            ZalraRiaStart.Monitor("TelteLio", "1111", "0001", 65, replies, 4, (server, unit, shutDownLog) =>
            {
                ZalraRiaStart.WaitFor(() => server.Log.Contains("GET /?1&a=17&bsn=3116178123456&csn=311SOOP123456&"), 15);
                ZalraRiaStart.WaitFor(() => server.Log.Contains("GET /?type=7&ipc=1&a=0&bsn=3116178123456&csn=311SOOP123456&fcc=23438&vol=12800&da1v=12800&c1v=4266&c2v=4266&c3v=4266&amps=1500&da1c=1500&temp=77&cl=3&nam=TelteLioTLB&"), 15);
                var status = PowerSystemGlobals.WcfStatus;
                Assert.Equal(BatteryType.TelteLio, status.BatteryType);
                Assert.Equal(3, status.ChargeLevel);
                Assert.True(status.Charging);
                Assert.Equal("02:05", status.RemainingTime);
                Assert.Equal(77, status.BatteryTemperature);
                Assert.Equal(1500, status.OutLoadCurrent);
                Assert.Equal("3116178123456", status.ModelNumber);
                Assert.Equal("311SOOP123456", status.WorkStation);
                Assert.Equal("12#34#56", status.SerialNumber);

                // "(NAK" leaves the unit on mains; off mains at 3 % it is shut down, once.
                File.WriteAllText(unit.ReplyFile, replies.Replace("QMOD\\r\\x8f\\x030 (L", "QMOD\\r\\x8f\\x030 (NAK"));
                Thread.Sleep(8000);
                Assert.True(status.Charging);
                Assert.False(File.Exists(shutDownLog));
                File.WriteAllText(unit.ReplyFile, replies.Replace("QMOD\\r\\x8f\\x030 (L", "QMOD\\r\\x8f\\x030 (B"));
                ZalraRiaStart.WaitFor(() => File.Exists(shutDownLog), 10);
                Thread.Sleep(8000);
                Assert.Single(File.ReadAllLines(shutDownLog));
            });
        }

        [Fact]
        public void MobiusUnitIsMonitoredAndCountsDown()
        {
            var replies = Example("mobius.replies");
            ZalraRiaStart.Monitor("Mobius", "2222", "0001", 65, replies, 2, (server, unit, shutDownLog) =>
            {
                ZalraRiaStart.WaitFor(() => server.Log.Contains("GET /?type=1&a=17&ipc=1&bsn=3116178000777&csn=311SOOP000777&"), 10);
                ZalraRiaStart.WaitFor(() => server.Log.Contains("GET /?type=7&ipc=1&a=0&bsn=3116178000777&csn=311SOOP000777&fcc=23438&vol=12800&c1v=4266&c2v=4267&c3v=4267&amps=1500&temp=25&cl=80&"), 10);
                var status = PowerSystemGlobals.WcfStatus;
                Assert.Equal(BatteryType.Mobius, status.BatteryType);
                Assert.Equal(80, status.ChargeLevel);
                Assert.Equal("02:05", status.RemainingTime);
                Assert.True(status.Charging);
                Assert.Equal(150, status.CountDownTimer);
                Assert.Equal(1500, status.OutLoadCurrent);
                Assert.Equal("3116178000777", status.SerialNumber);

                // A count-down that is not a number reads as 150; below 120 the battery is out,
                // back over 120 it is in again.
                Func<string, string> countDown = value => replies.Replace("MCB:CountDownTimer 150", "MCB:CountDownTimer " + value);
                File.WriteAllText(unit.ReplyFile, countDown("--"));
                Thread.Sleep(2500);
                Assert.Equal(150, status.CountDownTimer);
                File.WriteAllText(unit.ReplyFile, countDown("100"));
                ZalraRiaStart.WaitFor(() => server.Log.Contains("GET /?type=1&a=18&ipc=1&bsn=3116178000777&csn=311SOOP000777&cdt=100&"), 5);
                File.WriteAllText(unit.ReplyFile, countDown("150"));
                ZalraRiaStart.WaitFor(() => server.Log.Contains("GET /?type=1&a=19&"), 5);
                Assert.Single(System.Text.RegularExpressions.Regex.Matches(server.Log, "a=18&"));

                // Below 31 the workstation is shut down, once; below 3 the unit is told to shut
                // down and the transport is closed.
                File.WriteAllText(unit.ReplyFile, countDown("25"));
                ZalraRiaStart.WaitFor(() => File.Exists(shutDownLog), 5);
                Thread.Sleep(2500);
                Assert.Single(File.ReadAllLines(shutDownLog));
                File.WriteAllText(unit.ReplyFile, countDown("2"));
                ZalraRiaStart.WaitFor(() => PowerSystemGlobals.HidUsb.Disposed, 5);
            });
        }

        [Fact]
        public void TrippLiteUnitIsReadThroughTlwinhid()
        {
            var usages = Example("trippLite.usages");
            ZalraRiaStart.Monitor("TrippLite", "09AE", "3107", 65, "", 4, (server, unit, shutDownLog) =>
            {
                var usageFile = Path.Combine(unit.Folder, "usages.txt");
                File.WriteAllText(usageFile, usages);
                Environment.SetEnvironmentVariable("TLWINHID_USAGES", usageFile);
                ZalraRiaStart.WaitFor(() => server.Log.Contains("GET /?1&a=17&bsn=3116178911&csn=311SOOP911&"), 10);
                ZalraRiaStart.WaitFor(() => server.Log.Contains("GET /?type=7&ipc=1&a=0&bsn=3116178911&csn=311SOOP911&fcc=200&vol=13&c1v=4&c2v=4&c3v=4&amps=15&temp=77&cl=50&"), 10);
                var status = PowerSystemGlobals.WcfStatus;
                Assert.Equal(BatteryType.TrippLite, status.BatteryType);
                Assert.Equal(50, status.ChargeLevel);
                Assert.True(status.Charging);
                // On mains the time is 1092 minutes scaled by the charge; 298 K, more than a
                // byte holds, is 77 °F.
                Assert.Equal("09:06", status.RemainingTime);
                Assert.Equal(77, status.BatteryTemperature);
                Assert.Equal("7", status.ModelNumber);
                Assert.False(File.Exists(shutDownLog));

                // Off mains the device's run time (240 s) is shown, and at 3 % the workstation
                // is shut down, once.
                File.WriteAllText(usageFile, usages.Replace("85,66 50", "85,66 3").Replace("85,D0 1", "85,D0 0"));
                ZalraRiaStart.WaitFor(() => File.Exists(shutDownLog), 10);
                Assert.Equal("00:04", status.RemainingTime);
                Thread.Sleep(7000);
                Assert.Single(File.ReadAllLines(shutDownLog));
            });
        }

        [Fact]
        public void TelteLioRepliesAndPacketFollowTheirRules()
        {
            var power = typeof(ZalraRiaService).Assembly.GetType("ZalraRia.TelteLioPowerSystem.TelteLioPower");
            var flags = BindingFlags.NonPublic | BindingFlags.Static;
            var replies = Example("telteLio.replies");
            using (var unit = new DeviceStandIn("hid", replies))
            {
                ZalraRiaStart.Settings("GetDataInterval", "1", "PacketInterval", "4");
                ZalraRiaStart.Connect(unit, 0x1111, 0x0001);
                var detail = Activator.CreateInstance(power.Assembly.GetType("ZalraRia.TelteLioPowerSystem.BatteryDetail"), true);
                power.GetField("_telteLioBattery", flags).SetValue(null, detail);
                Func<string, object> value = name => detail.GetType().GetProperty(name).GetValue(detail);
                Action<string, string> reply = (command, text) =>
                {
                    File.WriteAllText(unit.ReplyFile, System.Text.RegularExpressions.Regex.Replace(replies, "(?m)^(" + command + "\\S*) .*$", "$1 " + text));
                    TelteLioPower.GetTelteLioVal(command);
                };

                // QMOD: only S and L are on mains.
                reply("QMOD", "(S");
                Assert.Equal(true, value("OnAc"));
                reply("QMOD", "(P");
                Assert.Equal(false, value("OnAc"));
                Assert.Equal("0", value("ChargingStatus"));

                // BGT: only sealed lead acid and the two lithium types are read.
                reply("BGT", "NI 300 XX999999 20240101 OTH 20 90 98");
                Assert.Null(value("BattSerial"));
                reply("BGT", "SE 300 XX999999 20240101 SLA 20 90 98");
                Assert.Equal("3116178999999", value("BattSerial"));

                // QGS: with a charger voltage, as with "---.-", the capacity is Wh over the volts;
                // °C to °F truncates.
                reply("QAV", "(230.0 12.70 12.80 000 000 1.500");
                reply("QGS", "(230.0 000.0 50.0 -1.500 025 13.6 21.4 000 000");
                Assert.Equal("23438", value("BatteryCapacity"));
                Assert.Equal("69", value("UnitTemperature"));
                Assert.Equal("1500", value("OutLoadCurrent"));
            }

            // The packet's values are capped, negatives are 0, and what does not parse stays.
            var capped = Activator.CreateInstance(power.Assembly.GetType("ZalraRia.TelteLioPowerSystem.BatteryDetail"), true);
            power.GetField("_telteLioBattery", flags).SetValue(null, capped);
            Action<string, object> set = (name, v) => capped.GetType().GetProperty(name).SetValue(capped, v);
            set("BatteryCapacity", "40000");
            set("BatteryVoltage", "-5");
            set("SocPct", "x");
            power.GetMethod("ValidatePacket", flags).Invoke(null, null);
            Assert.Equal("38400", capped.GetType().GetProperty("BatteryCapacity").GetValue(capped));
            Assert.Equal("0", capped.GetType().GetProperty("BatteryVoltage").GetValue(capped));
            Assert.Equal("x", capped.GetType().GetProperty("SocPct").GetValue(capped));
        }

        [Fact]
        public void MobiusCountDownAndRemainingTimeFollowTheirRules()
        {
            ZalraRiaStart.Settings("GetDataInterval", "1", "PacketInterval", "4");
            Assert.Equal("150", MobiusPower.ConvertCountDown("--"));
            Assert.Equal("150", MobiusPower.ConvertCountDown("40000"));
            Assert.Equal("25", MobiusPower.ConvertCountDown("25"));

            var minutes = typeof(MobiusPower).GetMethod("RemainingTimeMinutes", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal("00:45", minutes.Invoke(null, new object[] { "45" }));
            Assert.Equal("02:05", minutes.Invoke(null, new object[] { "125" }));
            Assert.Equal("24:00", minutes.Invoke(null, new object[] { "2000" }));

            // A second block that failed on a remaining time that is not a number is read again.
            var replies = Example("mobius.replies");
            using (var unit = new DeviceStandIn("hid", replies.Replace("HOL:RemainingTime 125", "HOL:RemainingTime --")))
            {
                ZalraRiaStart.Connect(unit, 0x2222, 0x0001);
                var loop = typeof(MobiusPower).GetField("_loop", BindingFlags.NonPublic | BindingFlags.Static);
                var current = typeof(MobiusPower).GetMethod("GetCurrentInfo", BindingFlags.NonPublic | BindingFlags.Static);
                loop.SetValue(null, 1);
                current.Invoke(null, new object[] { false });
                File.WriteAllText(unit.ReplyFile, replies.Replace("HOL:ChargeLevel 80", "HOL:ChargeLevel 60"));
                current.Invoke(null, new object[] { false });
                Assert.Equal("60", PowerSystemGlobals.WebPacket.BattChargeLevel);
                Assert.Equal(0, loop.GetValue(null));
                PowerSystemGlobals.HidUsb.Dispose();
            }
        }

        [Fact]
        public void Encryption64RoundTripNeedsTheKey()
        {
            var des = new Encryption64();
            var secret = des.Encrypt("type=7&cl=50", "12345678");

            Assert.NotEqual("type=7&cl=50", secret);
            Assert.Equal("type=7&cl=50", des.Decrypt(secret, "12345678"));
            // A failure gives no text in the place of the result.
            Assert.Null(des.Decrypt(secret, "87654321"));
            Assert.Null(des.Encrypt("type=7&cl=50", "1234"));
        }
    }
}
