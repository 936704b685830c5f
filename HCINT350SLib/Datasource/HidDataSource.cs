/*
 * Wraps one HID device path in two separately opened HidDevice objects: a background thread reads
 * from one, and writes go through the other. Each successfully read report is forwarded to the
 * DataRecieved callback. The constructor creates both objects from the device path and opens them,
 * and opening the read object starts the read thread. Write reopens the write object first if it
 * is closed, and Dispose stops the reader and closes both. HidAsyncState only holds the two
 * delegate objects given to its constructor.
 */
using System;
using System.Threading;

namespace HCINT350SLib.Datasource
{
    public class HidAsyncState
    {
        #region - ATTRIBUTE -
        readonly object _callerDelegate;
        readonly object _callbackDelegate;
        #endregion
        #region - PROPERTY -
        public object CallerDelegate
        {
            get { return _callerDelegate; }
        }
        public object CallbackDelegate
        {
            get { return _callbackDelegate; }
        }
        #endregion
        #region - CONSTRUCTOR -
        public HidAsyncState(object callerDelegate, object callbackDelegate)
        {
            _callerDelegate = callerDelegate;
            _callbackDelegate = callbackDelegate;
        }
        #endregion
    }

    /// <summary>
    /// DataRecieved should be set before reports arrive; it is invoked on the read thread, not on
    /// the thread that created this object.
    /// </summary>
    public class HidDataSource : IDataSource, IDisposable
    {
        /// <summary>
        /// Device only supplies the path; all I/O goes through ReadDevice and WriteDevice.
        /// </summary>
        public HidDevice Device { get; private set; }
        HidDevice ReadDevice { get; set; }
        HidDevice WriteDevice { get; set; }
        Thread ReadThread { get; set; }
        
        /// <summary>
        /// A null callback makes each received report a no-op through the null-conditional invoke.
        /// </summary>
        public DataReceived DataRecieved { get; set; }

        public HidDataSource(HidDevice device)
        {
            Device = device;
            // Creation must come before opening, because OpenDevices skips any handle that is null
            // or already open.
            CreateDevices();
            OpenDevices();
        }

        void CreateDevices()
        {
            CreateReadDevice();
            CreateWriteDevice();
        }

        void CreateReadDevice()
        {
            // Closing first stops any running read thread and handle, so a recreated reader does
            // not run beside an old one.
            CloseReadDevice();
            // Reads and writes each get their own HidDevice object for the same path, so the read
            // thread's blocking Read and the Write calls use different handles.
            ReadDevice = HidDevices.GetDevice(Device.DevicePath);
        }

        void CloseReadDevice()
        {
            if (ReadThread != null && ReadThread.IsAlive)
                ReadThread.Abort();

            if (ReadDevice != null && ReadDevice.IsOpen)
                ReadDevice.CloseDevice();
        }

        void CreateWriteDevice()
        {
            CloseWriteDevice();
            WriteDevice = HidDevices.GetDevice(Device.DevicePath);
        }

        void CloseWriteDevice()
        {
            if (WriteDevice != null && WriteDevice.IsOpen)
                WriteDevice.CloseDevice();
        }

        void OpenDevices()
        {
            OpenReadDevice();
            OpenWriteDevice();
        }

        void OpenReadDevice()
        {
            if (ReadDevice != null && ReadDevice.IsOpen == false)
            {
                ReadDevice.OpenDevice();
                // Insert and remove events are watched only through the read handle.
                ReadDevice.MonitorDeviceEvents = true;
                ReadDevice.Inserted += DeviceInserted;
                ReadDevice.Removed += DeviceRemoved;

                // ReadDevice is read when the thread body starts, and that object is used for the
                // whole loop.
                ReadThread = new Thread(() => ReadStart(ReadDevice));
                ReadThread.Start();
            }
        }

        void OpenWriteDevice()
        {
            if (WriteDevice != null && WriteDevice.IsOpen == false)
            {
                WriteDevice.OpenDevice();
            }
        }

        void DeviceRemoved()
        {
        }

        void DeviceInserted()
        {
        }

        /// <summary>
        /// Loops while the device is open and connected, or until the thread is aborted; each read
        /// blocks until a report comes, and failed reads are dropped without notice.
        /// </summary>
        void ReadStart(HidDevice threadDevice)
        {
            while (threadDevice.IsOpen && threadDevice.IsConnected)
            {
                var reportData = threadDevice.Read();
                if (reportData.Status == HidDeviceData.ReadStatus.Success)
                {
                    DataRecieved?.Invoke(reportData.Data);
                }
            }
        }

        void CloseDevices()
        {
            CloseReadDevice();
            CloseWriteDevice();
        }

        public void Write(byte[] data)
        {
            // Reopens the write handle if it was closed; if it is null or still not open
            // afterwards, the data is dropped without an error.
            OpenWriteDevice();
            if (WriteDevice != null && WriteDevice.IsOpen)
            {
                var report = WriteDevice.CreateReport();
                // The caller's array replaces the report's data whole.
                report.Data = data;
                WriteDevice.WriteReport(report);
            }
        }

        public void Dispose()
        {
            // The reader is closed first, which stops the read thread before its handle is closed.
            CloseDevices();
        }
    }
}
