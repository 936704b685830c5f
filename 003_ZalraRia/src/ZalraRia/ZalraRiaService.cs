using System;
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
        private static ZalraRiaService _service;
        private ServiceHost _host;

        static void Main(string[] args)
        {
            _service = new ZalraRiaService();

            if (Environment.UserInteractive)
            {
                _service.OnStart(args);
                Console.WriteLine("Starting interactive _service...");
                while (true)
                {
                    Thread.Sleep(100000);
                }
            }

            ServiceBase.Run(_service);
        }

        public ZalraRiaService()
        {
            ServiceName = "ZalraRia";
        }

        private static string PowerSystem => ConfigurationManager.AppSettings["PowerSystem"];

        protected override void OnStart(string[] args)
        {
            _host = new ServiceHost(typeof(StatusService));
            _host.AddServiceEndpoint(typeof(IStatusContract), new NetNamedPipeBinding(NetNamedPipeSecurityMode.None),
                "net.pipe://localhost/alnevexmedical/IPCTest");
            _host.Open();

            PowerSystemGlobals.HidUsb = new UsbInterface(PowerSystemGlobals.VidTrippLite, PowerSystemGlobals.PidTrippLite);
            PowerSystemGlobals.HidUsb.Connect();
            PowerSystemGlobals.Msg("ZalraRia " + PowerSystemGlobals.GetVersion() + " monitors " + PowerSystem);

            switch (PowerSystem)
            {
                case "Mobius":
                    MobiusPower.ProcessMobiusPower();
                    break;
                case "TelteLio":
                    TelteLioPower.ProcessTelteLio();
                    break;
                case "TrippLite350":
                    TrippLite350Power.ProcessTripLite();
                    break;
                case "TrippLite":
                    TrippLitePower.ProcessTripLite();
                    break;
            }
        }

        protected override void OnStop()
        {
            switch (PowerSystem)
            {
                case "Mobius":
                    MobiusPower.Shutdown();
                    break;
                case "TelteLio":
                    TelteLioPower.Shutdown();
                    break;
                case "TrippLite350":
                    TrippLite350Power.Shutdown();
                    break;
                case "TrippLite":
                    TrippLitePower.Shutdown();
                    break;
            }
            PowerSystemGlobals.HidUsb?.Dispose();
            _host?.Close();
        }
    }
}
