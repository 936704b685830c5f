/*
 * Holds a firmware reply split into its digit characters and its letter characters.
 */
using System;

namespace HCINT350SLib.Messages
{
    public class HcDeviceFirmware
    {
        public string Version { get; set; }
        public string Revision { get; set; }
    }
}
