// Stand-in for RaldaLix, the Wi-Fi API wrapper (WlanClient, Wlan), with the members that ZalraRia
// calls. It reads Linux's /proc/net/wireless: one interface per line there, and one available
// network per interface whose signal quality is the line's link quality.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace RaldaLix
{
    public static class Wlan
    {
        public struct WlanAvailableNetwork
        {
            public uint wlanSignalQuality;
        }
    }

    public class WlanClient
    {
        public class WlanInterface
        {
            readonly uint _linkQuality;

            internal WlanInterface(uint linkQuality)
            {
                _linkQuality = linkQuality;
            }

            public Wlan.WlanAvailableNetwork[] GetAvailableNetworkList(uint flags)
            {
                return new[] { new Wlan.WlanAvailableNetwork { wlanSignalQuality = _linkQuality } };
            }
        }

        /// <summary>
        /// Lines of /proc/net/wireless after its two headings: "wlan0: 0000   70.  -40.  -256 ...".
        /// </summary>
        public WlanInterface[] Interfaces
        {
            get
            {
                if (!File.Exists("/proc/net/wireless")) return new WlanInterface[0];
                var interfaces = new List<WlanInterface>();
                foreach (var line in File.ReadAllLines("/proc/net/wireless").Skip(2))
                {
                    var fields = line.Split(new[] { ' ', ':' }, System.StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length > 2)
                        interfaces.Add(new WlanInterface((uint)double.Parse(fields[2].TrimEnd('.'), CultureInfo.InvariantCulture)));
                }
                return interfaces.ToArray();
            }
        }
    }
}
