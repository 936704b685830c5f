using System;
using System.Linq;
using System.Threading;
using HCINT350SLib.Datasource;
using HidUsb.Alnevex.Common.Interfaces;
using HidUsb.Alnevex.Transport.Enumerations;
using HidUsb.Alnevex.Transport.EventArguments;
using HidUsb.Alnevex.Transport.Response;

namespace HidUsb.Alnevex.Common.Interfaces
{
    /// <summary>
    /// Disposed is set before Dispose(bool) runs, so the override runs at most once and already
    /// sees Disposed as true.
    /// </summary>
    public abstract class Disposable : IDisposable
    {
        public bool Disposed { get; private set; }

        public void Dispose()
        {
            if (Disposed) return;
            Disposed = true;
            Dispose(true);
        }

        protected abstract void Dispose(bool disposing);
    }
}

namespace HidUsb.Alnevex.Transport.Enumerations
{
    public enum ConnectionStatus
    {
        Disconnected,
        Connected,
    }
}

namespace HidUsb.Alnevex.Transport.EventArguments
{
    public class TransportStateEventArgs : EventArgs
    {
        public TransportStateEventArgs(ConnectionStatus connectionStatus)
        {
            ConnectionStatus = connectionStatus;
        }

        public ConnectionStatus ConnectionStatus { get; }
    }
}

namespace HidUsb.Alnevex.Transport.Response
{
    public class DataResponse
    {
        public DataResponse(byte[] data)
        {
            Data = data;
        }

        /// <summary>
        /// One whole report, report id first.
        /// </summary>
        public byte[] Data { get; }
    }
}

namespace HidUsb.Alnevex.Transport.Usb
{
    /// <summary>
    /// The USB transport to one HID device of a vendor and product id. Notify reports the device
    /// arriving (Connected) and going (Disconnected); Connect and Disconnect never raise it.
    /// </summary>
    public class UsbInterface : Disposable
    {
        readonly int _vendorId;
        readonly int _productId;
        readonly Thread _watch;
        HidDevice _device;

        public event EventHandler Notify;

        /// <summary>
        /// The watch thread starts here and polls until Dispose. It is a background thread, so it
        /// never keeps the process alive.
        /// </summary>
        public UsbInterface(int vendorId, int productId)
        {
            _vendorId = vendorId;
            _productId = productId;
            _watch = new Thread(Watch) { IsBackground = true };
            _watch.Start();
        }

        bool Present => HidDevices.Enumerate(_vendorId, _productId).Any();

        /// <summary>
        /// This polls every 500 ms and raises Notify only when presence changes, on this thread.
        /// The state at start is never reported.
        /// </summary>
        void Watch()
        {
            var present = Present;
            while (!Disposed)
            {
                Thread.Sleep(500);
                if (Disposed || present == Present) continue;
                present = !present;
                Notify?.Invoke(this, new TransportStateEventArgs(present ? ConnectionStatus.Connected : ConnectionStatus.Disconnected));
            }
        }

        public bool IsConnected => _device != null && _device.IsOpen && _device.IsConnected;

        /// <summary>
        /// If the device is already open, this returns. Otherwise it drops any stale handle and
        /// opens the first matching device. If none is present, _device stays null.
        /// </summary>
        public void Connect()
        {
            if (IsConnected) return;
            Disconnect();
            _device = HidDevices.Enumerate(_vendorId, _productId).FirstOrDefault();
            _device?.OpenDevice();
        }

        public void Disconnect()
        {
            _device?.CloseDevice();
            _device = null;
        }

        /// <summary>
        /// Blocks until one report comes; null when not connected or the read failed.
        /// </summary>
        public DataResponse Read()
        {
            // The local copy keeps a concurrent Disconnect from clearing the handle mid-read.
            var device = _device;
            if (device == null) return null;
            var data = device.Read();
            return data.Status == HidDeviceData.ReadStatus.Success ? new DataResponse(data.Data) : null;
        }

        public void Write(byte[] data)
        {
            // With no device, the data is dropped without error.
            var device = _device;
            if (device == null) return;
            var report = device.CreateReport();
            report.Data = data;
            device.WriteReport(report);
        }

        protected override void Dispose(bool disposing)
        {
            Disconnect();
        }
    }
}
