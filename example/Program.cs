// The start: does the host program's part and no more. Builds the Castor stand from config/ on the
// simulated CAN bus, runs the hooks, starts monitoring, prints each component with its state, and
// exits 0 (1 with the reason when a hook fails).
using System;
using System.IO;
using CZCANSRVLib;
using ZENLELIO.MTB.MicControl;
using ZENLELIO.MTB.MicControl.Simulation;

namespace MTBCastorExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The first command-line argument, when given, names the configuration directory;
            // otherwise the config folder beside the executable is used.
            string config = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "config");
            SimulatedStand stand = new SimulatedStand();
            using (CanBus bus = new CanBus(stand))
            {
                // The bus is built around the stand, so the stand can only be handed its bus
                // afterwards.
                stand.Bus = bus;
                try
                {
                    // The root is nested inside the bus's using block, so it is disposed before
                    // the bus stops its delivery thread.
                    using (MTBCtrlRoot root = new MTBCtrlRoot(config, bus))
                    {
                        root.Start("MTBServer");
                        foreach (MTBCtrlDevice device in root.Devices)
                        {
                            Console.WriteLine("{0} ({1}, {2})", device.ID, device.GetType().Name, device.ApplicationName);
                            foreach (MTBCtrlComponent component in device.Components)
                                Console.WriteLine("  {0,-40} {1,-50} {2}", component.ID, component.GetType().Name, State(component));
                        }
                        // Monitoring is stopped under the same client id that was passed to Start.
                        root.StopMonitoring("MTBServer");
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Start failed: " + ex);
                    // Returning here still leaves the using block, so the bus is disposed on
                    // failure too.
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Picks a state text by the component's concrete type; the checks run top to bottom and
        /// the first match wins, so a type matching several of them gets the first text.
        /// </summary>
        private static string State(MTBCtrlComponent component)
        {
            if (component is MTBCtrlChanger)
            {
                MTBCtrlChanger changer = (MTBCtrlChanger)component;
                // Position counts from 1 while GetElement takes a zero-based index, so position 3
                // reads element 2; position 0 or less shows no name.
                MTBCtrlChangerElement element = changer.Position > 0 ? (MTBCtrlChangerElement)changer.GetElement(changer.Position - 1) : null;
                return "position " + changer.Position + (element != null ? " (" + element.Name + ")" : "");
            }
            if (component is MTBCtrlContinual)
                return "position " + ((MTBCtrlContinual)component).Position;
            if (component is MTBCtrlCan29StandAloneServo)
                return "position " + ((MTBCtrlCan29StandAloneServo)component).Position + " of " + ((MTBCtrlCan29StandAloneServo)component).MaxPosition;
            if (component is MTBCtrlIncubationTemperatureChannelME)
                return "temperature " + ((MTBCtrlIncubationTemperatureChannelME)component).Position;
            if (component is MTBCtrlLiveCellScannerCastor)
                return "stage " + ((MTBCtrlLiveCellScannerCastor)component).StagePosition + ", focus " + ((MTBCtrlLiveCellScannerCastor)component).FocusPosition;
            if (component is MTBCtrlMicroscopeManagerCastor)
                return "parfocal " + ((MTBCtrlMicroscopeManagerCastor)component).ParfocalCorrection;
            // Every other component type shows only whether it is monitoring.
            return component.IsMonitoring ? "monitoring" : "idle";
        }
    }
}
