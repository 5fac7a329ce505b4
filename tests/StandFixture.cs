// Test helper: the Castor stand started as the example starts it (config/, simulated stand, bus).
using System;
using System.IO;
using System.Threading;
using CZCANSRVLib;
using ZENLELIO.MTB.MicControl;
using ZENLELIO.MTB.MicControl.Simulation;

namespace MTBCastorTests
{
    public sealed class StandFixture : IDisposable
    {
        public readonly SimulatedStand Stand = new SimulatedStand();
        public readonly CanBus Bus;
        public readonly MTBCtrlRoot Root;

        public StandFixture() : this(null)
        {
        }

        /// <summary>
        /// prepare runs on the stand before the host starts it (e.g. older firmware).
        /// </summary>
        internal StandFixture(Action<SimulatedStand> prepare)
        {
            if (prepare != null)
                prepare(Stand);
            Bus = new CanBus(Stand);
            Stand.Bus = Bus;
            Root = new MTBCtrlRoot(Path.Combine(AppContext.BaseDirectory, "config"), Bus);
            Root.Start("MTBServer");
        }

        public T Get<T>(string id) where T : class
        {
            return (T)Root.GetComponentFullConfig(id);
        }

        /// <summary>
        /// Waits until the condition holds (the bus delivers on its own thread).
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int timeout = 2000)
        {
            return SpinWait.SpinUntil(condition, timeout);
        }

        public void Dispose()
        {
            Root.Dispose();
            Bus.Dispose();
        }
    }
}
