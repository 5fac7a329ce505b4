// Stand-in for the host's worker registry (MTBThreadPool): a registered worker is started with a
// parameter on a thread of its own (workers wait for the stand, which would starve the .NET pool).
using System.Collections.Generic;
using System.Threading;

namespace ZENLELIO.MTB.MicControl
{
    public static class MTBThreadPool
    {
        private static readonly object s_Lock = new object();
        private static readonly Dictionary<int, WaitCallback> s_Workers = new Dictionary<int, WaitCallback>();
        private static int s_NextID = 1;

        /// <summary>
        /// Registers the worker; returns its id for StartThread.
        /// </summary>
        public static int RequestThread(WaitCallback worker)
        {
            lock (s_Lock)
            {
                int id = s_NextID++;
                s_Workers[id] = worker;
                return id;
            }
        }

        /// <summary>
        /// Runs the worker with param on a background thread of its own.
        /// </summary>
        public static void StartThread(int id, object param)
        {
            WaitCallback worker;
            lock (s_Lock)
            {
                worker = s_Workers[id];
            }
            Thread thread = new Thread(() => worker(param));
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
