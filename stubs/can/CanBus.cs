// Stands in for the CAN-bus server (CZCANSRVLib): an in-process bus between the host's devices
// and the simulated stand. The stand's messages are delivered on the bus's own thread.
using System;
using System.Collections.Generic;
using System.Threading;

namespace CZCANSRVLib
{
    /// <summary>The port the devices send through (the project casts CanPort to it).</summary>
    public interface IPort
    {
        bool SendMessage(CZCom_MessageType msgType, short dest, short src, short cmdClass, short cmdNr, short cmdSubNr, short PID, object data);

        bool SendReadCan29Msg(short dest, short src, short cmdClass, short cmdNr, short cmdSubNr, object data, out object reply, short PID, int timeout = 0);
    }

    /// <summary>One CAN29 message. Data is never null (it may be empty).</summary>
    public class CanMessage
    {
        public short Dest;
        public short Source;
        public short Class;
        public short CmdNr;
        public short SubNr;
        public short PID;
        public byte[] Data = new byte[0];

        public CanMessage(short dest, short source, short cls, short cmdNr, short subNr, short pid, byte[] data)
        {
            Dest = dest;
            Source = source;
            Class = cls;
            CmdNr = cmdNr;
            SubNr = subNr;
            PID = pid;
            Data = data ?? new byte[0];
        }

        public override string ToString()
        {
            return string.Format("{0}->{1} {2}/{3}/{4} pid {5} [{6}]", Source, Dest, Class, CmdNr, SubNr, PID, BitConverter.ToString(Data));
        }
    }

    /// <summary>Gets every message the stand sends (the devices).</summary>
    public interface ICanListener
    {
        void OnCanMessage(CanMessage msg);
    }

    /// <summary>The stand: gets every message the host sends; request is null for SendMessage.</summary>
    public interface ICanNode
    {
        void Receive(CanBus bus, CanMessage msg, CanRequest request);
    }

    /// <summary>A read waiting for its answers.</summary>
    public class CanRequest
    {
        private readonly ManualResetEvent m_Done = new ManualResetEvent(false);
        private readonly List<CanMessage> m_Answers = new List<CanMessage>();
        private int m_Completed;

        /// <summary>The answers it completed with (empty before).</summary>
        public IList<CanMessage> Answers
        {
            get
            {
                lock (m_Answers)
                {
                    return m_Answers.ToArray();
                }
            }
        }

        internal void Complete(CanMessage[] answers)
        {
            if (Interlocked.Exchange(ref m_Completed, 1) != 0)
                return;
            lock (m_Answers)
            {
                m_Answers.AddRange(answers);
            }
            m_Done.Set();
        }

        internal bool Wait(int timeout)
        {
            return m_Done.WaitOne(timeout);
        }
    }

    /// <summary>
    /// The bus. The host sends with SendMessage / SendReadCan29Msg / SendReadMultipleCan29Msg; the
    /// stand's Receive runs on the caller's thread and only queues replies with Post / Answer. The
    /// bus's thread delivers them in order to every listener, then completes the request of an Answer.
    /// </summary>
    public class CanBus : IPort, IDisposable
    {
        private class Item
        {
            public CanMessage Message;
            public CanRequest Request;
            public CanMessage[] Answers;
        }

        /// <summary>Wait of a read in ms when the caller gives no timeout.</summary>
        private const int ReadTimeout = 2000;

        private readonly ICanNode m_Stand;
        private readonly List<ICanListener> m_Listeners = new List<ICanListener>();
        private readonly Queue<Item> m_Queue = new Queue<Item>();
        private readonly Thread m_Thread;
        private bool m_Stopping;

        public CanBus(ICanNode stand)
        {
            m_Stand = stand;
            m_Thread = new Thread(Run);
            m_Thread.IsBackground = true;
            m_Thread.Name = "CanBus delivery";
            m_Thread.Start();
        }

        public void AddListener(ICanListener listener)
        {
            lock (m_Listeners)
            {
                m_Listeners.Add(listener);
            }
        }

        public void RemoveListener(ICanListener listener)
        {
            lock (m_Listeners)
            {
                m_Listeners.Remove(listener);
            }
        }

        /// <summary>Queues an unsolicited message (notification, completion).</summary>
        public void Post(CanMessage msg)
        {
            Enqueue(new Item { Message = msg });
        }

        /// <summary>Queues the answers like Post; after them the request completes with them.</summary>
        public void Answer(CanRequest request, params CanMessage[] answers)
        {
            if (answers == null)
                answers = new CanMessage[0];
            foreach (CanMessage answer in answers)
                Enqueue(new Item { Message = answer });
            // A read sent from inside a delivery would wait for the thread it blocks: complete it now.
            if (Thread.CurrentThread == m_Thread)
                request.Complete(answers);
            else
                Enqueue(new Item { Request = request, Answers = answers });
        }

        public bool SendMessage(CZCom_MessageType msgType, short dest, short src, short cmdClass, short cmdNr, short cmdSubNr, short PID, object data)
        {
            CanMessage msg = new CanMessage(dest, src, cmdClass, cmdNr, cmdSubNr, PID, ToBytes(data));
            return Send(msg, null);
        }

        public bool SendReadCan29Msg(short dest, short src, short cmdClass, short cmdNr, short cmdSubNr, object data, out object reply, short PID, int timeout = 0)
        {
            reply = null;
            CanRequest request = Read(dest, src, cmdClass, cmdNr, cmdSubNr, data, PID, timeout);
            if (request == null || request.Answers.Count == 0)
                return false;
            reply = request.Answers[0].Data;
            return true;
        }

        /// <summary>A read with several answers: reply is an object[] of each answer's byte[].</summary>
        public bool SendReadMultipleCan29Msg(short dest, short src, short cmdClass, short cmdNr, short cmdSubNr, object data, out object reply, short PID, int timeout = 0)
        {
            reply = null;
            CanRequest request = Read(dest, src, cmdClass, cmdNr, cmdSubNr, data, PID, timeout);
            if (request == null)
                return false;
            IList<CanMessage> answers = request.Answers;
            object[] result = new object[answers.Count];
            for (int i = 0; i < answers.Count; i++)
                result[i] = answers[i].Data;
            reply = result;
            return true;
        }

        public void Dispose()
        {
            lock (m_Queue)
            {
                m_Stopping = true;
                Monitor.PulseAll(m_Queue);
            }
            if (Thread.CurrentThread != m_Thread)
                m_Thread.Join(2000);
        }

        private CanRequest Read(short dest, short src, short cmdClass, short cmdNr, short cmdSubNr, object data, short PID, int timeout)
        {
            CanMessage msg = new CanMessage(dest, src, cmdClass, cmdNr, cmdSubNr, PID, ToBytes(data));
            CanRequest request = new CanRequest();
            if (!Send(msg, request))
                return null;
            if (!request.Wait(timeout > 0 ? timeout : ReadTimeout))
                return null;
            return request;
        }

        private bool Send(CanMessage msg, CanRequest request)
        {
            lock (m_Queue)
            {
                if (m_Stopping)
                    return false;
            }
            try
            {
                m_Stand.Receive(this, msg, request);
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("CanBus: the stand failed on " + msg + ": " + ex);
                return false;
            }
        }

        private void Enqueue(Item item)
        {
            lock (m_Queue)
            {
                m_Queue.Enqueue(item);
                Monitor.Pulse(m_Queue);
            }
        }

        private void Run()
        {
            while (true)
            {
                Item item;
                lock (m_Queue)
                {
                    while (m_Queue.Count == 0 && !m_Stopping)
                        Monitor.Wait(m_Queue);
                    if (m_Stopping)
                        return;
                    item = m_Queue.Dequeue();
                }
                if (item.Message != null)
                    Deliver(item.Message);
                if (item.Request != null)
                    item.Request.Complete(item.Answers);
            }
        }

        private void Deliver(CanMessage msg)
        {
            ICanListener[] listeners;
            lock (m_Listeners)
            {
                listeners = m_Listeners.ToArray();
            }
            foreach (ICanListener listener in listeners)
            {
                try
                {
                    listener.OnCanMessage(msg);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("CanBus: listener " + listener.GetType().Name + " failed on " + msg + ": " + ex);
                }
            }
        }

        private static byte[] ToBytes(object data)
        {
            if (data == null || data is DBNull)
                return new byte[0];
            byte[] bytes = data as byte[];
            if (bytes == null)
                throw new ArgumentException("CAN data must be a byte[], not " + data.GetType().Name);
            return (byte[])bytes.Clone();
        }
    }
}
