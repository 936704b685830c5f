// Stand-in for the HidLibrary package (HidDevice), which no registry here serves. A device is a
// Linux device file (a hidraw node or a device stand-in's pty); each report is read and written
// whole, report id first, at the device's report length.
using System;
using System.IO;
using System.Threading;

namespace HCINT350SLib.Datasource
{
    public class HidDevice
    {
        FileStream _stream;
        Thread _monitor;

        public HidDevice(string devicePath, int vendorId, int productId, int reportLength)
        {
            DevicePath = devicePath;
            VendorId = vendorId;
            ProductId = productId;
            ReportLength = reportLength;
        }

        public string DevicePath { get; }
        public int VendorId { get; }
        public int ProductId { get; }
        public int ReportLength { get; }

        public bool IsOpen => _stream != null;
        public bool IsConnected => File.Exists(DevicePath);

        public event Action Inserted;
        public event Action Removed;

        public void OpenDevice()
        {
            try
            {
                _stream = new FileStream(DevicePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            }
            catch (IOException)
            {
                _stream = null;
            }
        }

        public void CloseDevice()
        {
            var stream = _stream;
            _stream = null;
            stream?.Dispose();
        }

        /// <summary>
        /// Setting it to true starts a watch on the path that raises Inserted when it appears and
        /// Removed when it goes.
        /// </summary>
        public bool MonitorDeviceEvents
        {
            get { return _monitor != null; }
            set
            {
                if (!value || _monitor != null) return;
                _monitor = new Thread(() =>
                {
                    var connected = IsConnected;
                    while (true)
                    {
                        Thread.Sleep(500);
                        if (connected == IsConnected) continue;
                        connected = !connected;
                        if (connected) Inserted?.Invoke();
                        else Removed?.Invoke();
                    }
                }) { IsBackground = true };
                _monitor.Start();
            }
        }

        /// <summary>
        /// Blocks until one whole report has come.
        /// </summary>
        public HidDeviceData Read()
        {
            var stream = _stream;
            if (stream == null)
                return new HidDeviceData(HidDeviceData.ReadStatus.NotConnected);
            var report = new byte[ReportLength];
            try
            {
                for (int n = 0, got; n < report.Length; n += got)
                {
                    got = stream.Read(report, n, report.Length - n);
                    if (got == 0) throw new IOException("end of device file");
                }
                return new HidDeviceData(report, HidDeviceData.ReadStatus.Success);
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                // A device that went away fails at once: wait before the caller reads again.
                Thread.Sleep(100);
                return new HidDeviceData(HidDeviceData.ReadStatus.ReadError);
            }
        }

        public HidReport CreateReport()
        {
            return new HidReport(ReportLength - 1);
        }

        /// <summary>
        /// Writes the report id, then the data cut or padded with zeros to the report length.
        /// </summary>
        public bool WriteReport(HidReport report)
        {
            var stream = _stream;
            if (stream == null) return false;
            var buffer = new byte[ReportLength];
            buffer[0] = report.ReportId;
            Array.Copy(report.Data, 0, buffer, 1, Math.Min(report.Data.Length, ReportLength - 1));
            try
            {
                stream.Write(buffer, 0, buffer.Length);
                stream.Flush();
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
