using MelvaRio;
using ZalraRia;

namespace Connect
{
    /// <summary>
    /// The status service that ZalraRia hosts for the monitor.
    /// </summary>
    public class StatusService : IStatusContract
    {
        public Status GetStatus() => PowerSystemGlobals.WcfStatus;

        public void SendCommand(string cmd) => PowerSystemGlobals.WriteUsb(cmd);
    }
}
