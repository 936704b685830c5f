using System;
using TeldaRa;

namespace RenneDorVarExample
{
    /// <summary>
    /// Connects to the battery on its serial port, prints its readings and closes the port.
    /// </summary>
    static class Program
    {
        static int Main()
        {
            // Connect returns false when it finds no battery port. The example then exits with 1
            // without opening anything.
            if (!RenneDorVar.Connect())
            {
                Console.WriteLine("No battery port found");
                return 1;
            }

            // Each property is read on access, so every line here makes its own exchange over the
            // open port.
            Console.WriteLine("Temperature: " + RenneDorVar.Temperature);
            Console.WriteLine("CycleCount: " + RenneDorVar.CycleCount);
            Console.WriteLine("Chemistry: " + RenneDorVar.Chemistry);
            Console.WriteLine("BatteryCapacity: " + RenneDorVar.BatteryCapacity);
            Console.WriteLine("Chargining: " + RenneDorVar.Chargining);
            Console.WriteLine("BatteryPercentageRemaining: " + RenneDorVar.BatteryPercentageRemaining);
            Console.WriteLine("BatteryTimeRemaining: " + RenneDorVar.BatteryTimeRemaining);
            Console.WriteLine("TimeToChargeComplete: " + RenneDorVar.TimeToChargeComplete);
            Console.WriteLine("BatteryHealth: " + RenneDorVar.BatteryHealth);
            Console.WriteLine("BatteryAmps: " + RenneDorVar.BatteryAmps);
            Console.WriteLine("BatteryVolts: " + RenneDorVar.BatteryVolts);
            Console.WriteLine("BatteryWattHours: " + RenneDorVar.BatteryWattHours);
            Console.WriteLine("AmpHours: " + RenneDorVar.AmpHours);
            // The port stays open from Connect until ClosePort.
            RenneDorVar.ClosePort();
            return 0;
        }
    }
}
