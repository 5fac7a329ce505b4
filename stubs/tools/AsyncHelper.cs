// Stand-in for the host's event helper (AsyncHelper): runs event handlers on the thread pool
// and traces the exceptions of handlers.
using System;
using System.Threading;
using log4net;

namespace ZENLELIO.MTB.MicControl
{
    public static class AsyncHelper
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(AsyncHelper));

        /// <summary>
        /// Calls the handler with args on a thread-pool thread; name (the sender) is used in the
        /// trace of an exception. An event without handlers (null) raises nothing.
        /// </summary>
        public static void FireAndForget(string name, Delegate handler, params object[] args)
        {
            if (handler == null)
                return;
            ThreadPool.QueueUserWorkItem(delegate(object state)
            {
                try
                {
                    handler.DynamicInvoke(args);
                }
                catch (Exception ex)
                {
                    log.Error("Event handler of " + name + " failed", ex.InnerException ?? ex);
                }
            });
        }

        /// <summary>
        /// Calls the handler with args on a thread-pool thread.
        /// </summary>
        public static void FireAndForgetRaw(Delegate handler, params object[] args)
        {
            FireAndForget(string.Empty, handler, args);
        }

        /// <summary>
        /// Traces an exception thrown while raising an event.
        /// </summary>
        public static void TraceEventException(Exception ex, Delegate eventHandlers)
        {
            string handlers = eventHandlers == null ? "no handlers left" : eventHandlers.GetInvocationList().Length + " handlers left";
            log.Error("Raising an event failed (" + handlers + ")", ex);
        }
    }
}
