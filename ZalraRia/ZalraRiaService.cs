using System;
using System.Collections.Generic;
using System.Configuration;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using Connect;
using HidUsb.Alnevex.Transport.Usb;
using ZalraRia.MobiusPowerSystem;
using ZalraRia.TelteLioPowerSystem;
using ZalraRia.TrippLitePowerSystem;

namespace ZalraRia
{
    /// <summary>
    /// The Windows service "ZalraRia": hosts the status service and monitors the configured power
    /// system (Mobius, TelteLio, TrippLite350 or TrippLite).
    /// </summary>
    public class ZalraRiaService : ServiceBase
    {
        /// <summary>
        /// The instance is static so that Main can reach it both when run from a console and when
        /// run under the service control manager.
        /// </summary>
        private static ZalraRiaService _service;
        private ServiceHost _host;

        static void Main(string[] args)
        {
            _service = new ZalraRiaService();

            // From a console OnStart is called directly. It returns at once, and the loop then
            // keeps the process alive. OnStop is never called in this mode.
            if (Environment.UserInteractive)
            {
                _service.OnStart(args);
                Console.WriteLine("Starting interactive _service...");
                while (true)
                {
                    Thread.Sleep(100000);
                }
            }

            // Run blocks until the service control manager stops the service.
            ServiceBase.Run(_service);
        }

        public ZalraRiaService()
        {
            ServiceName = "ZalraRia";
        }

        /// <summary>
        /// The setting is null when the key is missing. Matching against Systems is case-sensitive.
        /// </summary>
        private static string PowerSystem => ConfigurationManager.AppSettings["PowerSystem"];

        /// <summary>
        /// Each power system's entry and its Shutdown, by the PowerSystem setting.
        /// </summary>
        private static readonly Dictionary<string, (Action Start, Action Stop)> Systems = new Dictionary<string, (Action, Action)>
        {
            { "Mobius", (MobiusPower.ProcessMobiusPower, MobiusPower.Shutdown) },
            { "TelteLio", (TelteLioPower.ProcessTelteLio, TelteLioPower.Shutdown) },
            { "TrippLite350", (TrippLite350Power.ProcessTripLite, TrippLite350Power.Shutdown) },
            { "TrippLite", (TrippLitePower.ProcessTripLite, TrippLitePower.Shutdown) },
        };

        protected override void OnStart(string[] args)
        {
            // The status host is opened before any power system starts, so clients can connect
            // during start-up.
            _host = new ServiceHost(typeof(StatusService));
            _host.AddServiceEndpoint(typeof(IStatusContract), new NetNamedPipeBinding(NetNamedPipeSecurityMode.None),
                "net.pipe://localhost/alnevexmedical/IPCTest");
            _host.Open();

            // The USB interface is always created with the TrippLite ids, whatever PowerSystem
            // names.
            PowerSystemGlobals.HidUsb = new UsbInterface(PowerSystemGlobals.VidTrippLite, PowerSystemGlobals.PidTrippLite);
            PowerSystemGlobals.HidUsb.Connect();
            PowerSystemGlobals.Msg("ZalraRia " + PowerSystemGlobals.GetVersion() + " monitors " + PowerSystem);

            // TryGetValue throws on a null key, hence the ?? "". An unknown name starts nothing,
            // but the pipe host and the USB interface are still opened.
            if (Systems.TryGetValue(PowerSystem ?? "", out var system))
                system.Start();
        }

        protected override void OnStop()
        {
            // The power system is stopped before the USB interface it may use is disposed and the
            // host is closed.
            if (Systems.TryGetValue(PowerSystem ?? "", out var system))
                system.Stop();
            PowerSystemGlobals.HidUsb?.Dispose();
            _host?.Close();
        }
    }
}
