using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using HCINT350SLib;
using HCINT350SLib.Datasource;
using HCINT350SLib.Messages;
using Xunit;

namespace Tests
{
    public class HcDeviceTests
    {
        const string Replies = @":V\xa9\r V2\x002\x00\x00\r
:\x00\xff\r \x00\x01\x0a\x00\x00\x00\r
:0\r 0SMART\r
:1\xce\r 1350\r
:D\xbb\r D78B4\x00\x00\r
:F\xb9\r F12AB\r
:M\xb2\r M5A8C\x00\r
:P\xaf\r P00350\r
:S\xac\r S\x00\x000\x00\x05\r
:T\xab\r T641F41\r
:U\xaa\r U\x12\x34\x00\x00\r
";

        static HcDevice Refreshed(DeviceStandIn unit)
        {
            System.Environment.SetEnvironmentVariable("HID_DEVICES", "09AE:3016:9:" + unit.Link);
            var device = new HcDevice(HidDevices.Enumerate(0x09AE).Single());
            var done = new ManualResetEventSlim();
            device.OnChange += type => { if (type == HcMessageType.DeviceID) done.Set(); };
            device.Refresh();
            Assert.True(done.Wait(10000));
            // The refresh pauses once more after the last query.
            Thread.Sleep(200);
            return device;
        }

        [Fact]
        public void RefreshDecodesEachReplyOfTheUnit()
        {
            using (var unit = new DeviceStandIn("hid", Replies, 9))
            {
                var device = Refreshed(unit);
                // The device is disposed before the asserts. The decoded values stay readable
                // afterwards.
                device.Dispose();

                Assert.Equal(230, device.Voltage.InputScaled);
                Assert.Equal(12, device.Voltage.BatteryNominal);
                Assert.Equal("010A", device.Protocol.Version);
                // The name joins parts 1 to 6 with single spaces and adds Part0, trimmed, in
                // parentheses. With five empty parts, "350" is followed by six spaces.
                Assert.Equal("350      (SMART)", device.Name.ToString());
                Assert.Equal(230, device.InputVoltage.Input);
                Assert.Equal(18, device.InputVoltage.Battery);
                Assert.Equal("12", device.Firmware.Version);
                Assert.Equal("AB", device.Firmware.Revision);
                Assert.Equal(172.5, device.Ranges.MinVoltage);
                Assert.Equal(350, device.PowerRating.VA);
                Assert.Equal("Battery OK", device.Status.Battery);
                Assert.Equal("OFF", device.Status.General);
                Assert.Equal(5, device.Status.RemainingCapacity);
                // TemperatureCelsius is compared to 6 decimal places.
                Assert.Equal(15.36, device.Temperature.TemperatureCelsius, 6);
                Assert.Equal(60, device.Temperature.NominalFrequency);
                // The U reply's bytes 0x12 and 0x34 give 0x12 × 256 + 0x34 = 4660.
                Assert.Equal(4660, device.DeviceID.Value);
            }
        }

        [Fact]
        public void TheReadThreadEndsWhenTheUnitIsUnplugged()
        {
            HidDataSource source;
            using (var unit = new DeviceStandIn("hid", Replies, 9))
                source = (HidDataSource)Refreshed(unit).DataSource;
            // ReadThread is read by reflection, so renaming that non-public property breaks this
            // test.
            var thread = (Thread)typeof(HidDataSource).GetProperty("ReadThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(source);
            Assert.True(thread.Join(5000));
        }

        [Fact]
        public void AReplyOfAnUnknownTypeChangesNoValue()
        {
            using (var unit = new DeviceStandIn("hid", Replies, 9))
            {
                var device = Refreshed(unit);
                // Rewriting the reply file makes the next V query get a reply whose type is Z.
                System.IO.File.WriteAllText(unit.ReplyFile, @":V\xa9\r Z1\x002\x00\x00\r");
                var seen = new ManualResetEventSlim();
                device.OnChange += type => seen.Set();
                device.GetVoltage();
                // OnChange must still fire, but Voltage must keep the earlier 230.
                Assert.True(seen.Wait(5000));
                device.Dispose();

                Assert.Equal(230, device.Voltage.InputScaled);
            }
        }

        static byte[] Bytes(string s) => Encoding.GetEncoding("iso-8859-1").GetBytes(s);

        [Fact]
        public void MessageInfoSkipsLeadingZerosAndNeedsFiveBytes()
        {
            // The three leading zeros are skipped. Data holds the five bytes after the type, and
            // the carriage return and the trailing zero are dropped.
            var msg = HcMessageInfo.Parse(Bytes("\0\0\0V1\u00002\0\0\r\0"));
            Assert.Equal(HcMessageType.Voltage, msg.Type);
            Assert.Equal(Bytes("1\u00002\0\0"), msg.Data);

            // Zeros are skipped only while more than 8 bytes remain, so the ninth-last is the type.
            Assert.Equal(HcMessageType.Protocol, HcMessageInfo.Parse(Bytes("\0\0\0\0\0\0\0\0\0")).Type);

            // Fewer than five bytes after the type leave Data null.
            var shortReport = HcMessageInfo.Parse(Bytes("V12\r"));
            Assert.Null(shortReport.Data);
        }

        [Fact]
        public void VoltageScalesInputVoltageAndRanges()
        {
            var voltage = HcDeviceVoltageInfo.Parse(Bytes("3\u00004\0\0"));
            Assert.Equal(208, voltage.InputNominal);
            Assert.Equal(230, voltage.InputScaled);
            Assert.Equal(24, voltage.BatteryNominal);

            // The battery reading scales with BatteryNominal: 24 gives 36 here, and 12 gave 18 in
            // the refresh.
            var input = HcDeviceInputVoltageInfo.Parse(Bytes("78B4"), voltage.InputScaled, voltage.BatteryNominal);
            Assert.Equal(230, input.Input);
            Assert.Equal(36, input.Battery);

            // Before any Voltage reply the scale is 0.
            Assert.Equal(0, HcDeviceRangesInfo.Parse(Bytes("5A8C")).MaxVoltage);
            Assert.Equal(0, HcDeviceInputVoltageInfo.Parse(Bytes("78B4")).Input);
        }

        [Fact]
        public void StatusFlagsOfTheFifthByteReplaceGeneral()
        {
            // A fifth byte sets General: 5 gives OFF, 1 gives OB and 2 gives OL. The refresh test
            // shows a fifth byte of 5 also giving RemainingCapacity 5.
            Assert.Equal("OFF", HcDeviceStatusInfo.Parse(Bytes("\0\u00000\0\u0005")).General);
            Assert.Equal("OB", HcDeviceStatusInfo.Parse(Bytes("\0\u00000\0\u0001")).General);
            Assert.Equal("OL", HcDeviceStatusInfo.Parse(Bytes("\0\u00000\0\u0002")).General);

            // Without a fifth byte, General follows the third byte and RemainingCapacity stays 0.
            var fourBytes = HcDeviceStatusInfo.Parse(Bytes("\0\u00003\0"));
            Assert.Equal("Overcurrent", fourBytes.Battery);
            Assert.Equal("OVER", fourBytes.General);
            Assert.Equal(0, fourBytes.RemainingCapacity);

            // An unmapped third byte puts the same text into both Battery and General.
            var unknown = HcDeviceStatusInfo.Parse(Bytes("\0\u00009"));
            Assert.Equal("Unknown value for 39", unknown.Battery);
            Assert.Equal("Unknown value for 39", unknown.General);
        }

        [Fact]
        public void TemperatureNominalFrequencyIsFiftySixtyOrZero()
        {
            var fifty = HcDeviceTemperatureInfo.Parse(Bytes("641F40"));
            Assert.Equal(50, fifty.NominalFrequency);
            Assert.Equal(50.0, fifty.InputFrequency);
            // 15.36 °C × 1.8 + 32 = 59.648 °F.
            Assert.Equal(59.648, fifty.TemperatureFahrenheit, 6);
            // Only a last character of 0 or 1 gives 50 or 60. Any other gives 0, and a
            // five-character reply leaves the temperature at 0.
            Assert.Equal(0, HcDeviceTemperatureInfo.Parse(Bytes("641F42")).NominalFrequency);
            Assert.Equal(0, HcDeviceTemperatureInfo.Parse(Bytes("641F4")).TemperatureCelsius);
        }

        [Fact]
        public void FirmwareAndNameKeepTheirCharacters()
        {
            var firmware = HcDeviceFirmwareInfo.Parse(Bytes("1.2-b\r"));
            Assert.Equal("12", firmware.Version);
            Assert.Equal("b", firmware.Revision);
            Assert.Null(HcDeviceFirmwareInfo.Parse(Bytes("--")).Version);

            // The name ends at the first carriage return, so "\0~" is dropped.
            Assert.Equal("AB 12", HcDeviceNameInfo.Parse(Bytes("AB 12\r\0~")));
            var name = new HcDeviceName { Part0 = " X ", Part1 = "A", Part6 = "F" };
            Assert.Equal("A     F (X)", name.ToString());
        }
    }
}
