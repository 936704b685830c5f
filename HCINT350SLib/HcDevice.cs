/*
 * Drives one device over a HID data source by sending fixed request frames and parsing each
 * incoming report into the typed property for its message kind. Reports arrive through the data
 * source's callback and go through HcMessageInfo.Parse to get a type and payload, then to the
 * matching parser. Afterwards OnChange gets the type and OnExchange gets the raw bytes. Every
 * write is also passed to OnExchange, so that callback sees both directions. Input-voltage and
 * range readings are scaled by the last Voltage reply, so that reply should arrive first, and
 * Refresh asks for it first.
 */
using HCINT350SLib.Datasource;
using HCINT350SLib.Messages;

namespace HCINT350SLib
{
    public class HcDevice
    {
        /// <summary>
        /// ParseData is attached only to the source created in the constructor; a source assigned
        /// later delivers nothing here unless its callback is wired again.
        /// </summary>
        public IDataSource DataSource { get; set; }

        private HidDevice Device { get; set; }
        public HcDeviceProtocol Protocol { get; private set; }
        public HcDeviceName Name { get; private set; }
        public HcDeviceInputVoltage InputVoltage { get; private set; }
        public HcDeviceRanges Ranges { get; private set; }
        public HcDeviceFirmware Firmware { get; private set; }
        public HcDevicePowerRating PowerRating { get; private set; }
        public HcDeviceStatus Status { get; private set; }
        public HcDeviceTemperature Temperature { get; private set; }
        public HcDeviceID DeviceID { get; private set; }
        /// <summary>
        /// Null until a voltage reply is parsed; until then InputVoltage and Ranges are scaled by 0
        /// and come out 0.
        /// </summary>
        public HcDeviceVoltage Voltage { get; private set; }

        public OnChange OnChange { get; set; }
        /// <summary>
        /// Runs on the data source's read thread, so OnChange handlers run there too.
        /// </summary>
        private void changed(HcMessageType type)
        {
            if (OnChange != null)
                OnChange(type);
        }

        public OnExchange OnExchange { get; set; }
        private void exchanged(ExchangeData data)
        {
            if (OnExchange != null)
                OnExchange(data);
        }

        public HcDevice(HidDevice device)
        {
            this.Device = device;

            DataSource = new HidDataSource(Device);
            DataSource.DataRecieved += ParseData;
            Name = new HcDeviceName();
        }

        /// <summary>
        /// Called on the read thread for each report; each case replaces the whole property with a
        /// new parsed object rather than updating it in place.
        /// </summary>
        private void ParseData(byte[] data)
        {
            var msg = HcMessageInfo.Parse(data);
            switch (msg.Type)
            {
                case HcMessageType.Protocol:
                    Protocol = HcDeviceProtocolInfo.Parse(msg.Data);
                    break;
                case HcMessageType.NamePart0:
                    Name.Part0 = HcDeviceNameInfo.Parse(msg.Data);
                    break;
                case HcMessageType.NamePart1:
                    Name.Part1 = HcDeviceNameInfo.Parse(msg.Data);
                    break;
                case HcMessageType.NamePart2:
                    Name.Part2 = HcDeviceNameInfo.Parse(msg.Data);
                    break;
                case HcMessageType.NamePart3:
                    Name.Part3 = HcDeviceNameInfo.Parse(msg.Data);
                    break;
                case HcMessageType.NamePart4:
                    Name.Part4 = HcDeviceNameInfo.Parse(msg.Data);
                    break;
                case HcMessageType.NamePart5:
                    Name.Part5 = HcDeviceNameInfo.Parse(msg.Data);
                    break;
                case HcMessageType.NamePart6:
                    Name.Part6 = HcDeviceNameInfo.Parse(msg.Data);
                    break;
                case HcMessageType.InputVoltage:
                    // Input is scaled by the last voltage reply's InputScaled and battery by its
                    // BatteryNominal; both fall back to 0 when no voltage reply has been parsed
                    // yet.
                    InputVoltage = HcDeviceInputVoltageInfo.Parse(msg.Data, scaledInputVoltage: Voltage?.InputScaled ?? 0d, nominalBatteryVoltage: Voltage?.BatteryNominal ?? 0d);
                    break;
                case HcMessageType.ChargeLevel:
                    HcDeviceLevelInfo.Parse(msg.Data);
                    break;
                case HcMessageType.Firmware:
                    Firmware = HcDeviceFirmwareInfo.Parse(msg.Data);
                    break;
                case HcMessageType.Ranges:
                    Ranges = HcDeviceRangesInfo.Parse(msg.Data, scaledInputVoltage: Voltage?.InputScaled ?? 0d);
                    break;
                case HcMessageType.PowerRating:
                    PowerRating = HcDevicePowerRatingInfo.Parse(msg.Data);
                    break;
                case HcMessageType.Status:
                    Status = HcDeviceStatusInfo.Parse(msg.Data);
                    break;
                case HcMessageType.Temperature:
                    Temperature = HcDeviceTemperatureInfo.Parse(msg.Data);
                    break;
                case HcMessageType.DeviceID:
                    DeviceID = HcDeviceIDInfo.Parse(msg.Data);
                    break;
                case HcMessageType.Voltage:
                    Voltage = HcDeviceVoltageInfo.Parse(msg.Data);
                    break;
            }

            // Any type other than Unknown raises OnChange, including a type with no case above;
            // the property is already updated, so handlers read the new value.
            if (msg.Type != HcMessageType.Unknown)
                changed(msg.Type);

            // Every report, Unknown ones included, goes to OnExchange; bytes holds the same array
            // the data source delivered, not a copy.
            var exch = new ExchangeData()
            {
                time = System.DateTime.Now,
                bytes = data,
                json = ""
            };
            exchanged(exch);
        }

        /// <summary>
        /// Each Get method only sends a request; the answer arrives later through ParseData and
        /// updates the matching property.
        /// </summary>
        public void GetProtocol() => Write(HcDeviceProtocolInfo.Request);
        public void GetNamePart0() => Write(HcDeviceNameInfo.Request0);
        public void GetNamePart1() => Write(HcDeviceNameInfo.Request1);
        public void GetNamePart2() => Write(HcDeviceNameInfo.Request2);
        public void GetNamePart3() => Write(HcDeviceNameInfo.Request3);
        public void GetNamePart4() => Write(HcDeviceNameInfo.Request4);
        public void GetNamePart5() => Write(HcDeviceNameInfo.Request5);
        public void GetNamePart6() => Write(HcDeviceNameInfo.Request6);
        public void GetInputVoltage() => Write(HcDeviceInputVoltageInfo.Request);
        public void GetChargeLevel() => Write(HcDeviceLevelInfo.Request);
        public void GetFirmware() => Write(HcDeviceFirmwareInfo.Request);
        public void GetRanges() => Write(HcDeviceRangesInfo.Request);
        public void GetPowerRating() => Write(HcDevicePowerRatingInfo.Request);
        public void GetStatus() => Write(HcDeviceStatusInfo.Request);
        public void GetTemperature() => Write(HcDeviceTemperatureInfo.Request);
        public void GetDeviceID() => Write(HcDeviceIDInfo.Request);
        public void GetVoltage() => Write(HcDeviceVoltageInfo.Request);

        /// <summary>
        /// Returns at once and sends all 18 requests on a task, each followed by a 100 ms pause,
        /// for about 1.8 s in all. Voltage goes first so the later input-voltage and range replies
        /// can be scaled by it, provided its reply is parsed within that time.
        /// </summary>
        public void Refresh()
        {
            var sleepTimeMs = 100;
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                GetVoltage();
                System.Threading.Thread.Sleep(sleepTimeMs);
                GetProtocol();
                System.Threading.Thread.Sleep(sleepTimeMs);
                GetNamePart0();
                System.Threading.Thread.Sleep(sleepTimeMs);
                GetNamePart1();
                System.Threading.Thread.Sleep(sleepTimeMs);
                GetNamePart2();
                System.Threading.Thread.Sleep(sleepTimeMs);
                GetNamePart3();
                System.Threading.Thread.Sleep(sleepTimeMs);
                GetNamePart4();
                System.Threading.Thread.Sleep(sleepTimeMs);
                GetNamePart5();
                System.Threading.Thread.Sleep(sleepTimeMs);
                GetNamePart6();
                System.Threading.Thread.Sleep(sleepTimeMs);
                GetInputVoltage();
                System.Threading.Thread.Sleep(sleepTimeMs);
                GetChargeLevel();
                System.Threading.Thread.Sleep(sleepTimeMs); 
                GetFirmware();
                System.Threading.Thread.Sleep(sleepTimeMs);
                GetRanges();
                System.Threading.Thread.Sleep(sleepTimeMs);
                GetPowerRating();
                System.Threading.Thread.Sleep(sleepTimeMs);
                GetStatus();
                System.Threading.Thread.Sleep(sleepTimeMs);
                GetTemperature();
                System.Threading.Thread.Sleep(sleepTimeMs);
                GetDeviceID();
                System.Threading.Thread.Sleep(sleepTimeMs);
            });
        }

        public void Write(byte[] bytes)
        {
            // OnExchange is raised afterwards on the caller's thread, whether or not the source
            // actually sent the bytes; HidDataSource drops them silently when its write handle is
            // not open.
            DataSource.Write(bytes);

            var exch = new ExchangeData()
            {
                time = System.DateTime.Now,
                bytes = bytes,
                json = ""
            };
            exchanged(exch);
        }

        public void Dispose()
        {
            // Disposing the source stops its read thread and closes its handles; DataSource can be
            // null only if a caller set it so.
            if (DataSource != null)
                DataSource.Dispose();
        }
    }
}
