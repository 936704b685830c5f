/*
 * Records one exchange with the device: the time, the raw bytes, and a json field that HcDevice
 * sets to an empty string in both places it builds one.
 */
using System;

namespace HCINT350SLib
{
    public class ExchangeData
    {
        public DateTime time { get; set; }

        public byte[] bytes { get; set; }

        public string json { get; set; }
    }
}
