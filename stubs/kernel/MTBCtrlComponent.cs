// Stand-in for the host kernel: the base of every driver component (identity, busy state, locking,
// monitoring clients, CAN messages through its device, and the hooks the host calls in order).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using CZCANSRVLib;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Identity of a configured part; InitFromXML compares a new configuration with it.
    /// </summary>
    public class MTBCtrlIdent
    {
        protected string m_ID = string.Empty;
        protected string m_UniqueName = string.Empty;

        public string ID
        {
            get { return m_ID; }
        }

        public string UniqueName
        {
            get { return m_UniqueName; }
        }

        public string Name
        {
            get { return m_UniqueName; }
        }
    }

    /// <summary>
    /// Busy state and the wait for it to end.
    /// </summary>
    public class MTBCtrlBase : MTBCtrlIdent
    {
        protected BusyState m_IsBusy = BusyState.Normal;
        private readonly object m_BusyLock = new object();

        public BusyState IsBusyState
        {
            get { return m_IsBusy; }
        }

        public bool IsBusy
        {
            get { return (m_IsBusy & BusyState.Busy) == BusyState.Busy; }
        }

        internal void SetBusyState(BusyState state)
        {
            lock (m_BusyLock)
            {
                m_IsBusy = state;
                Monitor.PulseAll(m_BusyLock);
            }
        }

        /// <summary>
        /// Waits until the component is no longer busy; false when the timeout runs out first.
        /// </summary>
        public bool WaitReady(int timeout)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            lock (m_BusyLock)
            {
                while (IsBusy)
                {
                    int left = (int)(end - DateTime.Now).TotalMilliseconds;
                    if (left <= 0 || !Monitor.Wait(m_BusyLock, left))
                        return !IsBusy;
                }
            }
            return true;
        }
    }

    public delegate void MTBErrorHandler(MTBExceptionCode code, string message);
    public delegate void MTBLockingChangedHandler(bool locked);

    /// <summary>
    /// A component of a device, created by the host from the configuration.
    /// </summary>
    public class MTBCtrlComponent : MTBCtrlBase, IDisposable
    {
        protected MTBCtrlDevice m_Device;
        protected int m_CanID;
        protected int m_Motorization;
        protected int m_SyncTimeout = 10000;
        protected ManualResetEvent m_SettledEvent = new ManualResetEvent(true);
        protected Dictionary<string, MTBCmdSetModes> m_AvailableCmdSetModes = new Dictionary<string, MTBCmdSetModes>();
        protected MTBComponentAccessibility m_Accessibility = MTBComponentAccessibility.Available;
        protected bool m_IsLocked;
        protected string m_LockerClientID = string.Empty;
        private readonly List<string> m_MonitoringClients = new List<string>();
        private bool m_ConfigurationHasChanged;

        public event MTBErrorHandler MTBErrorEvent;
        public event MTBLockingChangedHandler MTBLockingChangedEvent;

        public MTBCtrlComponent(MTBCtrlDevice device)
        {
            m_Device = device;
        }

        public MTBCtrlDevice Device
        {
            get { return m_Device; }
        }

        public int CanID
        {
            get { return m_CanID; }
        }

        public MTBComponentAccessibility Accessibility
        {
            get { return m_Accessibility; }
        }

        public bool ConfigurationHasChanged
        {
            get { return m_ConfigurationHasChanged; }
            set { m_ConfigurationHasChanged = value; }
        }

        public MTBClientManager MTBClientMgr
        {
            get { return m_Device.Root.ClientMgr; }
        }

        #region Hooks called by the host, in this order

        /// <summary>
        /// Reads id, unique name and CAN id from the component's configuration node.
        /// </summary>
        public virtual void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            m_ID = node.Attributes["ID"].Value;
            m_UniqueName = node.Attributes["Name"] != null ? node.Attributes["Name"].Value : m_ID;
            if (node.Attributes["CanID"] != null)
                m_CanID = int.Parse(node.Attributes["CanID"].Value);
            if (toCompare != null && toCompare.ID != m_ID)
                m_ConfigurationHasChanged = true;
        }

        public virtual void Init()
        {
        }

        public virtual bool InitFromHardware()
        {
            return true;
        }

        public virtual bool FinishInitialization()
        {
            return true;
        }

        public bool IsMonitoring
        {
            get { lock (m_MonitoringClients) return m_MonitoringClients.Count > 0; }
        }

        public virtual bool StartMonitoring(string clientID)
        {
            lock (m_MonitoringClients)
            {
                if (!m_MonitoringClients.Contains(clientID))
                    m_MonitoringClients.Add(clientID);
            }
            return true;
        }

        public virtual bool StopMonitoring(string clientID)
        {
            lock (m_MonitoringClients)
                return m_MonitoringClients.Remove(clientID);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        #endregion

        #region CAN messages

        /// <summary>
        /// Called by the device on the bus thread for every message; hands it to AnalyseMessage.
        /// </summary>
        internal void Deliver(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            OnCanMessageReceived(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
        }

        protected virtual void OnCanMessageReceived(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
        }

        protected virtual void OnCanMessageReceivedSync(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
        }

        protected virtual void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
        }

        public bool SendMessage(short cmdClass, short cmdNr, short cmdSubNr, byte[] data)
        {
            return SendMessage(cmdClass, cmdNr, cmdSubNr, 0, data);
        }

        public bool SendMessage(short cmdClass, short cmdNr, short cmdSubNr, short PID, byte[] data)
        {
            return ((MTBCtrlCanPortDevice)m_Device).SendMessage(cmdClass, cmdNr, cmdSubNr, PID, data);
        }

        /// <summary>
        /// Sends a message and waits for the stand's answer; the answer's payload comes back as byte[].
        /// </summary>
        public bool SendReadMessage(short cmdClass, short cmdNr, short cmdSubNr, byte[] data, out object response, int timeout = 0)
        {
            return ((MTBCtrlCanPortDevice)m_Device).SendReadMessage(cmdClass, cmdNr, cmdSubNr, data, out response, timeout);
        }

        /// <summary>
        /// With the Synchronous bit the caller waits until the command has settled; otherwise it returns at once.
        /// </summary>
        protected bool DoSynchronous(MTBCmdSetModes mode, int timeout)
        {
            if ((mode & MTBCmdSetModes.Synchronous) != MTBCmdSetModes.Synchronous)
                return true;
            return m_SettledEvent.WaitOne(timeout > 0 ? timeout : m_SyncTimeout);
        }

        #endregion

        #region Locking and errors

        public bool IsLocked
        {
            get { return m_IsLocked; }
            set { m_IsLocked = value; }
        }

        public string LockerClientID
        {
            get { return m_LockerClientID; }
            set
            {
                m_LockerClientID = value;
                m_IsLocked = !string.IsNullOrEmpty(value);
            }
        }

        public bool IsLockedForClient(string clientID)
        {
            return m_IsLocked && m_LockerClientID == clientID;
        }

        public bool IsLockedForOtherClient(string clientID)
        {
            return m_IsLocked && m_LockerClientID != clientID;
        }

        public virtual bool Lock(string clientID)
        {
            if (IsLockedForOtherClient(clientID))
                return false;
            LockerClientID = clientID;
            OnMTBLockingChanged(true);
            return true;
        }

        public virtual bool Unlock(string clientID)
        {
            if (!IsLockedForClient(clientID))
                return false;
            LockerClientID = string.Empty;
            OnMTBLockingChanged(false);
            return true;
        }

        /// <summary>
        /// Throws when clients may not control the component.
        /// </summary>
        internal void CheckControllable()
        {
            if ((m_Accessibility & MTBComponentAccessibility.Controllable) == MTBComponentAccessibility.None)
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"), MTBExceptionCode.DeviceIsNotControllable);
        }

        protected void OnMTBLockingChanged(bool locked)
        {
            AsyncHelper.FireAndForget(m_UniqueName, MTBLockingChangedEvent, locked);
        }

        protected void OnMTBError(MTBExceptionCode code, string message)
        {
            AsyncHelper.FireAndForget(m_UniqueName, MTBErrorEvent, code, message);
        }

        protected void TraceConfigChanged(string reason, string oldValue, string newValue)
        {
            log4net.LogManager.GetLogger(GetType()).WarnFormat("{0}: configuration changed: {1} {2} {3}", m_ID, reason, oldValue, newValue);
        }

        #endregion
    }

    /// <summary>
    /// A component that talks CAN29 to the stand through its device.
    /// </summary>
    public class MTBCtrlCan29Component : MTBCtrlComponent
    {
        public MTBCtrlCan29Component(MTBCtrlDevice device) : base(device)
        {
        }

        /// <summary>
        /// Sets up the host's own simulation of the component; a device that is not simulated has none.
        /// </summary>
        protected void InitSimulationComponent(XmlNode node, object simulationDevice, string canID, int motorization)
        {
            m_Motorization = motorization;
        }
    }

    /// <summary>
    /// The clients connected to the host; a client must be known before it can lock a component.
    /// </summary>
    public class MTBClientManager
    {
        private readonly List<string> m_Clients = new List<string>();

        public void Add(string clientID)
        {
            lock (m_Clients)
                if (!m_Clients.Contains(clientID))
                    m_Clients.Add(clientID);
        }

        public bool Contains(string clientID)
        {
            lock (m_Clients)
                return m_Clients.Contains(clientID);
        }
    }

    public delegate void ProcessIDTimeoutFunc();

    /// <summary>
    /// Process ids of pending CAN commands, each with its client, tag and timeout. A timeout first
    /// releases the id and then calls the callback.
    /// </summary>
    public class MTBCanProcIDs
    {
        private class Entry
        {
            public string Client;
            public object Tag;
            public Timer Timer;
        }

        private readonly Dictionary<short, Entry> m_Ids = new Dictionary<short, Entry>();
        private short m_Next;

        public short RequestID(int timeout, ProcessIDTimeoutFunc timeoutFunc, string clientID, object tag)
        {
            lock (m_Ids)
            {
                do
                {
                    m_Next = (short)(m_Next % 250 + 1);
                } while (m_Ids.ContainsKey(m_Next));
                short id = m_Next;
                Entry entry = new Entry { Client = clientID, Tag = tag };
                entry.Timer = new Timer(state =>
                {
                    if (ReleaseID(id) && timeoutFunc != null)
                        timeoutFunc();
                }, null, timeout, Timeout.Infinite);
                m_Ids[id] = entry;
                return id;
            }
        }

        /// <summary>
        /// True when the id was still pending.
        /// </summary>
        public bool ReleaseID(short id)
        {
            lock (m_Ids)
            {
                Entry entry;
                if (!m_Ids.TryGetValue(id, out entry))
                    return false;
                entry.Timer.Dispose();
                m_Ids.Remove(id);
                return true;
            }
        }

        public object GetTag(short id)
        {
            lock (m_Ids)
            {
                Entry entry;
                return m_Ids.TryGetValue(id, out entry) ? entry.Tag : null;
            }
        }

        public bool RequestedForClient(string clientID)
        {
            lock (m_Ids)
            {
                foreach (Entry entry in m_Ids.Values)
                    if (entry.Client == clientID)
                        return true;
                return false;
            }
        }
    }
}
