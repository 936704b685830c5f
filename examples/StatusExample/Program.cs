using System;
using MelvaRio;

namespace StatusExample
{
    /// <summary>
    /// Asks ZalraRia's status service for the power status and prints it.
    /// </summary>
    static class Program
    {
        static int Main()
        {
            var status = Status.Get();
            // Get returns null when ZalraRia sent no status, for instance when its service is not
            // running.
            if (status == null)
            {
                Console.WriteLine("No status came from ZalraRia");
                return 1;
            }

            Console.WriteLine("{0} {1}% remaining {2} charging {3} temperature {4} current {5} serial {6} workstation {7}",
                status.BatteryType, status.ChargeLevel, status.RemainingTime, status.Charging, status.BatteryTemperature,
                status.OutLoadCurrent, status.SerialNumber, status.WorkStation);
            return 0;
        }
    }
}
