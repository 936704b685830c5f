using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using TeldaRa;
using Xunit;

namespace Tests
{
    public class RenneDorVarTests
    {
        const string Port = "/dev/ttyUSB41";

        /// <summary>
        /// A reply file line for the bytes of a command up to its first carriage return.
        /// </summary>
        static string Line(string command, string reply) =>
            string.Concat(RenneDorVar.FromHex(command).TakeWhile(b => b != 0x0d).Select(b => $"\\x{b:x2}")) + " " + reply + "\n";

        /// <summary>
        /// Plays the battery on the registered port, connects to it, runs the job and closes the port.
        /// </summary>
        static void Connected(string replies, Action<DeviceStandIn> job)
        {
            // Connect finds the battery through this key's PortName value.
            Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Enum\USB\VID_0451&PID_3410\test\Device Parameters")
                .SetValue("PortName", Port);
            // An instance without Device Parameters has no port.
            Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Enum\USB\VID_0451&PID_3410\bare");
            // The two lines ahead of the test's replies answer the exchanges Connect makes. The
            // BatteryCurrentCommand reply is why BatteryAmps reads 1.5.
            using (var battery = new DeviceStandIn("serial", "Z-1 Z-1 OK\n" + Line(RenneDorVar.BatteryCurrentCommand, "G2=1.5") + replies, link: Port))
            {
                try
                {
                    Assert.True(RenneDorVar.Connect());
                    job(battery);
                }
                finally
                {
                    // The port is closed in finally because RenneDorVar is static and a failed
                    // assert would otherwise leave it open for the next test.
                    RenneDorVar.ClosePort();
                }
            }
        }

        [Fact]
        public void ConnectThenReadTheBattery()
        {
            var replies = Line(RenneDorVar.TemperatureCommand, "G47=31.456")
                          + Line(RenneDorVar.TotalDischargesCommand, "G66=200")
                          + Line(RenneDorVar.AverageDischargeLevelCommand, "G68=40")
                          + Line(RenneDorVar.BatteryCapacityCommand, "G63=80")
                          + Line(RenneDorVar.TopChargeTimeCommand, "G30=1800")
                          + Line(RenneDorVar.ChargeStateCommand, "G32=7")
                          + Line(RenneDorVar.ChargeFlagCommand, "G69=1")
                          + Line(RenneDorVar.AHRatingCommand, "G10=10")
                          + Line(RenneDorVar.BatteryQualityCommand, "G64=0.9")
                          + Line(RenneDorVar.AmpHoursCommand, "G61=6")
                          + Line(RenneDorVar.BatteryLoadCorrectedCurrentCommand, "G65=2")
                          + Line(RenneDorVar.BatteryVoltageCommand, "G1=12.6")
                          + Line(RenneDorVar.BatteryLoadPowerWatts, "G44=18.9");
            // The replies' decimal point holds under a culture that writes a comma.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
            Connected(replies, battery =>
            {
                // 31.456 is rounded to two places.
                Assert.Equal(31.46, RenneDorVar.Temperature);
                Assert.Equal(120, RenneDorVar.CycleCount);
                Assert.Equal(80, RenneDorVar.BatteryCapacity);
                Assert.True(RenneDorVar.Chargining);
                Assert.Equal(80, RenneDorVar.BatteryPercentageRemaining);
                Assert.Equal(180, RenneDorVar.BatteryTimeRemaining);
                Assert.Equal(90, RenneDorVar.TimeToChargeComplete, 6);
                // A quality of 0.9 reads as 90 percent.
                Assert.Equal(90, RenneDorVar.BatteryHealth);
                Assert.Equal(1.5, RenneDorVar.BatteryAmps);
                Assert.Equal(12.6, RenneDorVar.BatteryVolts);
                Assert.Equal(18.9, RenneDorVar.BatteryWattHours);
                Assert.Equal(6, RenneDorVar.AmpHours);
            });
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            }
        }

        [Fact]
        public void ReadingsKeepTheirFloorsCapsAndPrefixes()
        {
            var replies = Line(RenneDorVar.TemperatureCommand, "G66=25")
                          + Line(RenneDorVar.BatteryCapacityCommand, "G47=80")
                          + Line(RenneDorVar.BatteryQualityCommand, "G64=1.2?")
                          + Line(RenneDorVar.AmpHoursCommand, "G61=5.5")
                          + Line(RenneDorVar.BatteryLoadCorrectedCurrentCommand, "G65=-0.1")
                          + Line(RenneDorVar.AHRatingCommand, "G10=10")
                          + Line(RenneDorVar.ChargeStateCommand, "G32=6")
                          + Line(RenneDorVar.TopChargeTimeCommand, "G30=0");
            Connected(replies, battery =>
            {
                // Another id's prefix: TryParse reads 0, Double.Parse throws.
                Assert.Equal(0, RenneDorVar.Temperature);
                // Double.Parse, like TryParse, runs on the current culture, so this culture shows
                // whether a reply's decimal point survives.
                Assert.Throws<FormatException>(() => RenneDorVar.BatteryCapacity);
                // The quality 1.2 has its trailing "?" dropped and is capped at 100.
                Assert.Equal(100, RenneDorVar.BatteryHealth);
                // 1500 is the cap on BatteryTimeRemaining.
                Assert.Equal(1500, RenneDorVar.BatteryTimeRemaining, 6);

                // Each property queries anew, so rewriting the file changes later reads.
                System.IO.File.WriteAllText(battery.ReplyFile, replies.Replace("G61=5.5", "G61=-3").Replace("G47=80", "G63=50"));
                // A negative amp-hour reading floors the time at 0.
                Assert.Equal(0, RenneDorVar.BatteryTimeRemaining);
                // Below charge state 7 no time to full charge is estimated.
                Assert.Equal(0, RenneDorVar.TimeToChargeComplete);
            });
        }

        [Fact]
        public void FromHexAndFormatData()
        {
            Assert.Equal(new byte[] { 0x5a, 0x2d, 0x31, 0x0d }, RenneDorVar.FromHex("5a-2d-31-0d"));
            // A trailing odd digit is ignored.
            Assert.Equal(new byte[] { 0x47, 0x34 }, RenneDorVar.FromHex("47 34 3"));
            Assert.Equal("25.5", RenneDorVar.FormatData("G47=25.5?", 47));
            // FormatData strips only the prefix of the given id and a trailing "?". A reply for
            // another id is returned whole.
            Assert.Equal("G4=25.5", RenneDorVar.FormatData("G4=25.5", 47));
        }
    }
}
