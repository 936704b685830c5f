// Stand-in for the HidLibrary package (HidReport, HidDeviceData), which no registry here serves.
namespace HCINT350SLib.Datasource
{
    public class HidReport
    {
        public HidReport(int dataLength)
        {
            Data = new byte[dataLength];
        }

        public byte ReportId { get; set; }
        public byte[] Data { get; set; }
    }

    public class HidDeviceData
    {
        /// <summary>
        /// HidLibrary's ReadStatus also has WaitTimedOut, WaitFail and NoDataRead.
        /// </summary>
        public enum ReadStatus
        {
            Success,
            NotConnected,
            ReadError,
        }

        public HidDeviceData(ReadStatus status) : this(new byte[0], status)
        {
        }

        public HidDeviceData(byte[] data, ReadStatus status)
        {
            Data = data;
            Status = status;
        }

        public byte[] Data { get; }
        public ReadStatus Status { get; }
    }
}
