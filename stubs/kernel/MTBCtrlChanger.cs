// Stand-in for the host kernel: changers, servos and lamps that the stand drives as standalone
// CAN29 components (cmdNr 80, payload starting with the component's CAN id; sub 1 position,
// sub 2 maximum, +128 while locked), with the host's move sequence and hooks.
using System;
using System.Threading;
using System.Xml;
using CZCANSRVLib;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// The CAN part of a standalone component: builds its position messages and recognises the
    /// stand's completions and reports for it.
    /// </summary>
    public class MTBCtrlCan29StandAloneComponent
    {
        public const short CmdNr = 80;
        public const short SubPosition = 1;
        public const short SubMaximum = 2;
        public const short SubMove = 3;
        public const short SubStop = 4;

        private readonly MTBCtrlComponent m_Owner;
        private short m_PendingID;

        /// <summary>
        /// Whether several clients may monitor the component at once.
        /// </summary>
        public bool UseMultipleClientMonitoring;

        public MTBCtrlCan29StandAloneComponent(MTBCtrlComponent owner)
        {
            m_Owner = owner;
        }

        private MTBCanProcIDs ProcIDs
        {
            get { return ((MTBCtrlCanPortDevice)m_Owner.Device).CanProcIDs; }
        }

        private short Sub(short sub)
        {
            return (short)(m_Owner.IsLocked ? sub + 128 : sub);
        }

        /// <summary>
        /// Sends a move to a device position with a process id; completed(false, 0) runs when the
        /// stand does not complete it within the timeout.
        /// </summary>
        public bool SendPosition(int devicePosition, byte moveMode, int timeout, Action<bool, int> completed)
        {
            short id = ProcIDs.RequestID(timeout, () => completed(false, 0), m_Owner.ID, completed);
            m_PendingID = id;
            byte[] data = MTBTool.ConvertCan29Data(new object[] { (byte)m_Owner.CanID, devicePosition, moveMode });
            if (m_Owner.SendMessage(25, CmdNr, Sub(SubPosition), id, data))
                return true;
            ProcIDs.ReleaseID(id);
            return false;
        }

        public bool SendCommand(short sub, params object[] values)
        {
            object[] all = new object[values.Length + 1];
            all[0] = (byte)m_Owner.CanID;
            values.CopyTo(all, 1);
            return m_Owner.SendMessage(25, CmdNr, Sub(sub), MTBTool.ConvertCan29Data(all));
        }

        /// <summary>
        /// Reads a value of the component (position, maximum) from the stand.
        /// </summary>
        public bool ReadValue(short sub, out int value)
        {
            object response;
            value = 0;
            if (!m_Owner.SendReadMessage(24, CmdNr, sub, new byte[] { (byte)m_Owner.CanID }, out response))
                return false;
            value = MTBTool.ConvertCan29Long((byte[])response, 1);
            return true;
        }

        /// <summary>
        /// Handles the stand's messages for this component: a completion of the pending move (with
        /// the reached position) or a position report. Returns false for anything else.
        /// </summary>
        public bool Analyse(short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message, Action<int> reported)
        {
            byte[] data = message as byte[];
            if (cmdNr != CmdNr || data == null || data.Length < 5 || data[0] != m_Owner.CanID
                || sourceAddr != ((MTBCtrlCanPortDevice)m_Owner.Device).CanNodeAddress || (cmdSubNr & 0x7F) != SubPosition)
                return false;
            int position = MTBTool.ConvertCan29Long(data, 1);
            if (cmdClass == 9 && PID == m_PendingID)
            {
                Action<bool, int> completed = (Action<bool, int>)ProcIDs.GetTag(PID);
                if (completed != null && ProcIDs.ReleaseID(PID))
                    completed(data[data.Length - 1] == 0, position);
                return true;
            }
            if (cmdClass == 7)
            {
                reported(position);
                return true;
            }
            return false;
        }
    }

    public class MTBCtrlCan29StandAloneChangerComponent : MTBCtrlCan29StandAloneComponent
    {
        public enum MultipleClientMonitoringType
        {
            StopMonitoring,
            CombineMonitor,
            AcceptingExclusiveClient,
            NetConfirmDelivery
        }

        /// <summary>
        /// How a second client's monitoring request is treated.
        /// </summary>
        public MultipleClientMonitoringType MultipleClientMonitoring = MultipleClientMonitoringType.StopMonitoring;

        public MTBCtrlCan29StandAloneChangerComponent(MTBCtrlComponent owner) : base(owner)
        {
        }
    }

    public static class MTBChanger
    {
        public const short ChangerPositionNotDefined = 0;
    }

    /// <summary>
    /// The factors of the light path, shared by all changers of one stand.
    /// </summary>
    public class MagnificationParameters
    {
        public double TotalMagnification = 1.0;
        public double ObjectiveMagnification = 1.0;
        public double TubelensMagnification = 1.0;
        public double OptovarMagnification = 1.0;
        public double ObjectiveNumericalAperture = -1.0;
        public double TotalAperture = -1.0;
    }

    public delegate void MTBChangerPositionChangedHandler(int position);
    public delegate void MTBTotalMagnificationChangedHandler(MagnificationParameters parameters);

    /// <summary>
    /// A changer with positions 1..m_MaxPosition (0 = undefined) and an element per position.
    /// Move: SetPosition -> SetPositionCmd -> OnTargetPositionChanged (old position still set) ->
    /// message -> the stand's completion -> ConvertPosition to MTB -> OnPositionChanged ->
    /// OnSetPositionCompleted (busy still set) -> busy cleared.
    /// </summary>
    public class MTBCtrlChanger : MTBCtrlCan29Component
    {
        protected int m_Position;
        protected int m_TargetPosition;
        protected short m_MaxPosition;
        protected MTBCtrlChangerElement[] m_Elements = new MTBCtrlChangerElement[0];
        protected int m_SleepIfStatusByteChanged = 200;
        protected MagnificationParameters m_MagnificationParameters;
        private volatile bool m_MoveSucceeded;

        public event MTBChangerPositionChangedHandler MTBPositionChangedEvent;
        public event MTBTotalMagnificationChangedHandler MTBTotalMagnificationChangedEvent;

        public MTBCtrlChanger(MTBCtrlDevice device) : base(device)
        {
            m_MagnificationParameters = device.Root.MagnificationParameters;
        }

        public short Position
        {
            get { return (short)m_Position; }
        }

        public MagnificationParameters MagnificationParameters
        {
            get { return m_MagnificationParameters; }
        }

        protected object MagnificationParametersSynchronizer
        {
            get { return m_MagnificationParameters; }
        }

        public IMTBChangerElement GetElement(int index)
        {
            return m_Elements[index];
        }

        /// <summary>
        /// Reads MaxPosition and the Element nodes (class, position, settings) of the configuration.
        /// </summary>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            m_MaxPosition = short.Parse(node.Attributes["MaxPosition"].Value);
            m_Elements = new MTBCtrlChangerElement[m_MaxPosition];
            foreach (XmlNode element in node.SelectNodes("Element"))
            {
                short position = (short)(short.Parse(element.Attributes["Position"].Value) - 1);
                m_Elements[position] = CreateElementFromXML(position, element);
            }
        }

        /// <summary>
        /// Creates the element class named by the node's Class attribute at a zero-based position.
        /// </summary>
        protected MTBCtrlChangerElement CreateElementFromXML(short position, XmlNode node)
        {
            string name = node.Attributes["Class"].Value;
            Type type = GetType().Assembly.GetType("ZENLELIO.MTB.MicControl." + name) ?? typeof(MTBCtrlChanger).Assembly.GetType("ZENLELIO.MTB.MicControl." + name);
            MTBCtrlChangerElement element = (MTBCtrlChangerElement)Activator.CreateInstance(type, this, (int)position);
            element.InitFromXML(node);
            return element;
        }

        public virtual void OnElementChanged(MTBCtrlChangerElement elem, bool enableEvents)
        {
            m_Elements[elem.Position] = elem;
        }

        /// <summary>
        /// A position outside 1..m_MaxPosition, or a synchronous move that the stand refuses, gives false.
        /// </summary>
        public bool SetPosition(int position, MTBCmdSetModes mode, int timeout)
        {
            CheckControllable();
            if (position < 1 || position > m_MaxPosition)
                return false;
            m_MoveSucceeded = true;
            return SetPositionCmd(position, mode, timeout) && (m_MoveSucceeded || (mode & MTBCmdSetModes.Synchronous) != MTBCmdSetModes.Synchronous);
        }

        protected virtual bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            return false;
        }

        /// <summary>
        /// Device position to MTB position (toMTB) and back; the same number unless a stand counts otherwise.
        /// </summary>
        protected virtual int ConvertPosition(int position, bool toMTB)
        {
            return position;
        }

        public virtual void OnTargetPositionChanged(short targetPosition)
        {
        }

        public virtual void OnPositionChanged(int position)
        {
            if (position == m_Position)
                return;
            m_Position = position;
            AsyncHelper.FireAndForget(m_UniqueName, MTBPositionChangedEvent, position);
        }

        protected virtual void OnSetPositionCompleted(bool success)
        {
            m_MoveSucceeded = success;
            m_Device.UpdateComponentIsBusy(m_ID, BusyState.Normal);
            m_SettledEvent.Set();
        }

        /// <summary>
        /// The end of the magnification chain: reports the new factors.
        /// </summary>
        public virtual void UpdateTotalMagnification(MagnificationParameters magnParams)
        {
            AsyncHelper.FireAndForget(m_UniqueName, MTBTotalMagnificationChangedEvent, magnParams);
        }
    }

    public class MTBCtrlCan29StandAloneChanger : MTBCtrlChanger
    {
        protected MTBCtrlCan29StandAloneChangerComponent m_BaseCan29StandAloneComponent;

        public MTBCtrlCan29StandAloneChanger(MTBCtrlDevice device) : base(device)
        {
            m_BaseCan29StandAloneComponent = new MTBCtrlCan29StandAloneChangerComponent(this);
        }

        /// <summary>
        /// Reads the device position; it must lie within m_MaxPosition.
        /// </summary>
        public override bool InitFromHardware()
        {
            int devicePosition;
            if (!m_BaseCan29StandAloneComponent.ReadValue(MTBCtrlCan29StandAloneComponent.SubPosition, out devicePosition)
                || devicePosition < 0 || devicePosition > m_MaxPosition)
                return false;
            OnPositionChanged(ConvertPosition(devicePosition, true));
            return true;
        }

        protected override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            if (position < 1 || position > m_Elements.Length)
                return false;
            m_Device.UpdateComponentIsBusy(m_ID, BusyState.Busy);
            m_SettledEvent.Reset();
            m_TargetPosition = position;
            OnTargetPositionChanged((short)position);
            if (!m_BaseCan29StandAloneComponent.SendPosition(ConvertPosition(position, false), 0, timeout > 0 ? timeout : m_SyncTimeout, OnMoveCompleted))
            {
                OnSetPositionCompleted(false);
                return false;
            }
            return DoSynchronous(mode, timeout);
        }

        /// <summary>
        /// The stand's completion (on the bus thread): the position at once, so the report that
        /// follows finds it unchanged; the completion hook on a thread of its own, because it may
        /// wait for other commands whose answers come on the bus thread (and would starve the pool).
        /// </summary>
        private void OnMoveCompleted(bool success, int devicePosition)
        {
            if (success)
                OnPositionChanged(ConvertPosition(devicePosition, true));
            Thread completion = new Thread(() => OnSetPositionCompleted(success));
            completion.IsBackground = true;
            completion.Name = m_ID + " completion";
            completion.Start();
        }

        protected override void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            m_BaseCan29StandAloneComponent.Analyse(sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message,
                devicePosition => OnPositionChanged(ConvertPosition(devicePosition, true)));
        }
    }

    /// <summary>
    /// A servo: a position between 0 and its maximum AD value, read from the stand.
    /// </summary>
    public class MTBCtrlCan29StandAloneServo : MTBCtrlCan29Component
    {
        protected MTBCtrlCan29StandAloneComponent m_BaseCan29StandAloneComponent;
        protected int m_Position;
        protected int m_TargetPosition;
        protected int m_MaxPositionADValue;

        public MTBCtrlCan29StandAloneServo(MTBCtrlDevice device) : base(device)
        {
            m_BaseCan29StandAloneComponent = new MTBCtrlCan29StandAloneComponent(this);
        }

        public int Position
        {
            get { return m_Position; }
        }

        public int MaxPosition
        {
            get { return m_MaxPositionADValue; }
        }

        public override bool InitFromHardware()
        {
            return m_BaseCan29StandAloneComponent.ReadValue(MTBCtrlCan29StandAloneComponent.SubMaximum, out m_MaxPositionADValue)
                && m_BaseCan29StandAloneComponent.ReadValue(MTBCtrlCan29StandAloneComponent.SubPosition, out m_Position);
        }

        public bool SetPosition(int position, MTBCmdSetModes mode, int timeout)
        {
            return SetPositionCmd(position, mode, timeout);
        }

        protected virtual bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            if (position < 0 || position > m_MaxPositionADValue)
                return false;
            m_Device.UpdateComponentIsBusy(m_ID, BusyState.Busy);
            m_SettledEvent.Reset();
            m_TargetPosition = position;
            if (!m_BaseCan29StandAloneComponent.SendPosition(position, 0, timeout > 0 ? timeout : m_SyncTimeout, OnMoveCompleted))
            {
                OnMoveCompleted(false, 0);
                return false;
            }
            return DoSynchronous(mode, timeout);
        }

        private void OnMoveCompleted(bool success, int position)
        {
            if (success)
                m_Position = position;
            m_Device.UpdateComponentIsBusy(m_ID, BusyState.Normal);
            m_SettledEvent.Set();
        }

        protected override void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            m_BaseCan29StandAloneComponent.Analyse(sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message, position => m_Position = position);
        }
    }

    /// <summary>
    /// A lamp of the stand: its kind and capabilities, and its intensity as a servo value.
    /// </summary>
    public class MTBCtrlCan29StandAloneLamp : MTBCtrlCan29StandAloneServo
    {
        protected MTBLampType m_LampType;
        protected MTBLightPathLocations m_LightPathLocation;
        protected bool m_Has3200K;
        protected bool m_HasOnOff;
        protected bool m_HasRemote;
        protected bool m_IsActive;

        public MTBCtrlCan29StandAloneLamp(MTBCtrlDevice device) : base(device)
        {
        }
    }
}
