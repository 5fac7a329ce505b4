// Stand-in for the host kernel: continual axes (focus and stage axes), the stage, and the focus
// mapping. An axis moves as a standalone CAN29 component (cmdNr 80); its user positions are the
// stand's positions less the calibration and correction offsets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using CZCANSRVLib;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    public delegate void MTBPositionChangedHandler(int position);
    public delegate void MTBSWLimitChangedHandler(bool upper, int limit);
    public delegate void MTBCalibrationChangedHandler(MTBCalibrationModes mode);

    /// <summary>
    /// One unit of an axis: how many AD steps (stand units) make one unit.
    /// </summary>
    public class MTBPositionScale
    {
        private readonly double m_ADPerUnit;

        public MTBPositionScale(double adPerUnit)
        {
            m_ADPerUnit = adPerUnit;
        }

        public int GetADValue(double value)
        {
            return (int)Math.Round(value * m_ADPerUnit);
        }

        public double GetValue(int adValue)
        {
            return adValue / m_ADPerUnit;
        }
    }

    public class MTBCtrlContinual : MTBCtrlCan29Component
    {
        /// <summary>
        /// Direction of UseOffset: Absolute turns a user position into the stand's, FromHardware back.
        /// </summary>
        public enum UseOffsetReturn
        {
            Absolute,
            FromHardware
        }

        protected MTBCtrlCan29StandAloneComponent m_BaseCan29StandAloneComponent;
        protected int m_Position;
        protected int m_TargetPosition;
        protected int m_PositionOffset;
        protected int m_CorrectionOffset;
        protected int m_Calibrating;
        protected int m_MinPositionADValue;
        protected int m_MaxPositionADValue;
        protected int m_DeviceLowerHWLimitOffset;
        protected MTBCalibrationModes m_CalibrationModes;
        protected MTBCalibrationModes m_CalibrationMode;
        protected bool m_HasOnOff;
        protected MTBOnOff m_OnOff;
        protected bool m_HasLoadWork;
        protected MTBLoadWorkPosition m_LoadWorkType;
        protected MTBLimits m_HasSWLimit;
        protected MTBLimits m_IsOnSWLimit;
        protected int m_UpperSWLimit;
        protected int m_LowerSWLimit;
        protected bool m_IsUpperSWLimitEnabled;
        protected bool m_IsLowerSWLimitEnabled;
        protected int m_MeasurementOrigin;
        protected MTBDirection m_CoordinateDirection;
        protected int m_InvertDirectionSimulated;
        protected bool m_HasContinualAcceleration;
        protected bool m_HasSWLimitEvent;
        private readonly Dictionary<string, MTBPositionScale> m_PositionScales = new Dictionary<string, MTBPositionScale>();

        public event MTBPositionChangedHandler MTBPositionChangedEvent;
        public event MTBSWLimitChangedHandler MTBSWLimitChangedEvent;
        public event MTBCalibrationChangedHandler MTBCalibrationChangedEvent;

        public MTBCtrlContinual(MTBCtrlDevice device) : base(device)
        {
            m_BaseCan29StandAloneComponent = new MTBCtrlCan29StandAloneComponent(this);
        }

        public int Position
        {
            get { return m_Position; }
        }

        public int CorrectionOffset
        {
            get { return m_CorrectionOffset; }
        }

        public int DeviceLowerHWLimitOffset
        {
            get { return m_DeviceLowerHWLimitOffset; }
        }

        public int LowerSWLimit
        {
            get { return m_LowerSWLimit; }
        }

        public int UpperSWLimit
        {
            get { return m_UpperSWLimit; }
        }

        public IDictionary<string, MTBPositionScale> PositionScales
        {
            get { return m_PositionScales; }
        }

        /// <summary>
        /// Reads the units (Scale nodes: Unit, ADPerUnit) and the device's lower hardware limit offset.
        /// </summary>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            if (node.Attributes["DeviceLowerHWLimitOffset"] != null)
                m_DeviceLowerHWLimitOffset = int.Parse(node.Attributes["DeviceLowerHWLimitOffset"].Value);
            foreach (XmlNode scale in node.SelectNodes("Scale"))
                m_PositionScales[scale.Attributes["Unit"].Value] = new MTBPositionScale(double.Parse(scale.Attributes["ADPerUnit"].Value, System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The position in every configured unit.
        /// </summary>
        public Hashtable GetScaledPositions(int adValue)
        {
            Hashtable positions = new Hashtable();
            foreach (KeyValuePair<string, MTBPositionScale> scale in m_PositionScales)
                positions[scale.Key] = scale.Value.GetValue(adValue);
            return positions;
        }

        /// <summary>
        /// Reads position, range and (where the axis has them) software limits from the stand.
        /// </summary>
        public override bool InitFromHardware()
        {
            int position;
            if (!m_BaseCan29StandAloneComponent.ReadValue(MTBCtrlCan29StandAloneComponent.SubMaximum, out m_MaxPositionADValue)
                || !m_BaseCan29StandAloneComponent.ReadValue(MTBCtrlCan29StandAloneComponent.SubPosition, out position))
                return false;
            m_Position = UseOffset(position, UseOffsetReturn.FromHardware);
            m_TargetPosition = m_Position;
            if (m_HasSWLimit != MTBLimits.NONE)
            {
                m_LowerSWLimit = ReadSWLimit(false);
                m_UpperSWLimit = ReadSWLimit(true);
            }
            return true;
        }

        public virtual int UseOffset(int originalValue, UseOffsetReturn returnType)
        {
            int offset = m_PositionOffset + m_CorrectionOffset;
            return returnType == UseOffsetReturn.Absolute ? originalValue + offset : originalValue - offset;
        }

        /// <summary>
        /// A user position as the stand counts it.
        /// </summary>
        public int UseOffset(int originalValue)
        {
            return UseOffset(originalValue, UseOffsetReturn.Absolute);
        }

        /// <summary>
        /// Shifts every stored position by -delta (a new zero); with raiseEvents the listeners hear of it.
        /// </summary>
        protected void UpdateAllPositions(int delta, bool raiseEvents)
        {
            m_Position -= delta;
            m_TargetPosition -= delta;
            m_LowerSWLimit -= delta;
            m_UpperSWLimit -= delta;
            if (raiseEvents)
            {
                OnPositionChanged(m_Position);
                OnSWLimitChanged(false, m_LowerSWLimit);
                OnSWLimitChanged(true, m_UpperSWLimit);
            }
        }

        /// <summary>
        /// The correction (parfocal/parcentral) now applied to the axis; the previous one when known.
        /// The stand does not move: the positions shift by the change of the correction.
        /// </summary>
        public void SetNewCorrectionOffset(int correctionOffset, int? lastCorrectionOffset)
        {
            if (correctionOffset != m_CorrectionOffset)
                UpdateAllPositions(correctionOffset - m_CorrectionOffset, true);
            m_CorrectionOffset = correctionOffset;
        }

        protected void OnPositionChanged(int position)
        {
            m_Position = position;
            AsyncHelper.FireAndForget(m_UniqueName, MTBPositionChangedEvent, position);
        }

        protected void OnSWLimitChanged(bool upper, int limit)
        {
            AsyncHelper.FireAndForget(m_UniqueName, MTBSWLimitChangedEvent, upper, limit);
        }

        protected void OnCalibrationChanged(MTBCalibrationModes mode)
        {
            AsyncHelper.FireAndForget(m_UniqueName, MTBCalibrationChangedEvent, mode);
        }

        #region Soft limits

        public bool SetSWLimit(bool upper, int limit)
        {
            return SetSWLimitCmd(upper, limit);
        }

        public bool EnableSWLimit(bool upper, bool enable)
        {
            return EnableSWLimitCmd(upper, enable);
        }

        protected virtual bool SetSWLimitCmd(bool upper, int limit)
        {
            return false;
        }

        protected virtual bool EnableSWLimitCmd(bool upper, bool enable)
        {
            return false;
        }

        /// <summary>
        /// Reads a software limit from the stand; an axis without its own read has none beyond its range.
        /// </summary>
        protected virtual int ReadSWLimit(bool upper)
        {
            return upper ? m_MaxPositionADValue : m_MinPositionADValue;
        }

        #endregion

        #region Moves

        public bool SetPosition(int position, MTBCmdSetModes mode, int timeout)
        {
            return SetPositionCmd(position, mode, timeout);
        }

        /// <summary>
        /// Relative: position is a distance. The stand's completion echoes the request, so it gives
        /// the reached position of an absolute move; a relative one reaches the target.
        /// </summary>
        protected virtual bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            bool relative = (mode & MTBCmdSetModes.Relative) == MTBCmdSetModes.Relative;
            m_Device.UpdateComponentIsBusy(m_ID, BusyState.Busy);
            m_SettledEvent.Reset();
            m_TargetPosition = relative ? m_Position + position : position;
            OnTargetPositionChanged(m_TargetPosition);
            int device = relative ? position : UseOffset(position, UseOffsetReturn.Absolute);
            Action<bool, int> completed = (success, echoed) => OnMoveCompleted(success, relative ? m_TargetPosition : UseOffset(echoed, UseOffsetReturn.FromHardware));
            if (!m_BaseCan29StandAloneComponent.SendPosition(device, GetPositionMoveMode(mode), timeout > 0 ? timeout : m_SyncTimeout, completed))
            {
                OnMoveCompleted(false, 0);
                return false;
            }
            return DoSynchronous(mode, timeout);
        }

        private void OnMoveCompleted(bool success, int position)
        {
            if (success)
                OnPositionChanged(position);
            m_Device.UpdateComponentIsBusy(m_ID, BusyState.Normal);
            m_SettledEvent.Set();
        }

        protected virtual byte GetPositionMoveMode(MTBCmdSetModes mode)
        {
            return (byte)((mode & MTBCmdSetModes.Relative) == MTBCmdSetModes.Relative ? 1 : 0);
        }

        public virtual void OnTargetPositionChanged(int targetPosition)
        {
        }

        public bool Move(int speed)
        {
            return MoveCmd(speed);
        }

        public bool Stop(bool synchronous)
        {
            return StopCmd(synchronous);
        }

        public virtual bool MoveCmd(int speed)
        {
            return m_BaseCan29StandAloneComponent.SendCommand(MTBCtrlCan29StandAloneComponent.SubMove, speed);
        }

        /// <summary>
        /// A speed in the stand's own steps, not scaled.
        /// </summary>
        public virtual bool MoveCmdRaw(int speed)
        {
            return m_BaseCan29StandAloneComponent.SendCommand(MTBCtrlCan29StandAloneComponent.SubMove, speed);
        }

        public virtual bool StopCmd(bool synchronous)
        {
            return m_BaseCan29StandAloneComponent.SendCommand(MTBCtrlCan29StandAloneComponent.SubStop);
        }

        #endregion

        protected override void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            m_BaseCan29StandAloneComponent.Analyse(sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message,
                devicePosition => OnPositionChanged(UseOffset(devicePosition, UseOffsetReturn.FromHardware)));
        }

        /// <summary>
        /// An axis still moving is stopped when it is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && IsBusy)
                StopCmd(false);
        }
    }

    public class MTBCtrlAxis : MTBCtrlContinual
    {
        public MTBCtrlAxis(MTBCtrlDevice device) : base(device)
        {
        }
    }

    public class MTBCtrlCan29StandAloneAxis : MTBCtrlAxis
    {
        public MTBCtrlCan29StandAloneAxis(MTBCtrlDevice device) : base(device)
        {
        }
    }

    /// <summary>
    /// A stage of two axes, configured as its XAxis and YAxis child nodes.
    /// </summary>
    public class MTBCtrlStage : MTBCtrlCan29Component
    {
        protected MTBCtrlAxis m_XAxis;
        protected MTBCtrlAxis m_YAxis;

        public MTBCtrlStage(MTBCtrlDevice device) : base(device)
        {
        }

        public MTBCtrlAxis XAxis
        {
            get { return m_XAxis; }
        }

        public MTBCtrlAxis YAxis
        {
            get { return m_YAxis; }
        }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            XmlNode x = node.SelectSingleNode("XAxis");
            XmlNode y = node.SelectSingleNode("YAxis");
            if (x != null)
                m_XAxis = (MTBCtrlAxis)m_Device.Root.CreateComponent(m_Device, x);
            if (y != null)
                m_YAxis = (MTBCtrlAxis)m_Device.Root.CreateComponent(m_Device, y);
        }
    }

    public class MTBCtrlStageTango : MTBCtrlStage
    {
        public MTBCtrlStageTango(MTBCtrlDevice device) : base(device)
        {
        }
    }
}

namespace MTBKernelPollux
{
    using CZCANSRVLib;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.MicControl;

    public class MTBCtrlStageAxisTango : MTBCtrlAxis
    {
        public MTBCtrlStageAxisTango(MTBCtrlDevice device) : base(device)
        {
        }
    }

    /// <summary>
    /// Focus mapping: Z follows a map over the stage's X and Y. The stand keeps the map; the host
    /// knows whether it is switched on.
    /// </summary>
    public class MTBFocusMapping : IMTBFocusMapping
    {
        protected readonly MTBCtrlAxis m_Focus;

        public MTBFocusMapping(MTBCtrlAxis focus, MTBCtrlAxis xAxis, MTBCtrlAxis yAxis)
        {
            m_Focus = focus;
        }

        public bool Enabled { get; protected set; }

        public bool IsMonitoring { get; private set; }

        public virtual bool InitFromHardware()
        {
            return true;
        }

        public bool StartMonitoring()
        {
            IsMonitoring = true;
            return true;
        }
    }

    /// <summary>
    /// The focus mapping of a CAN29 stand: state read with 24/0xA0/sub, reported as 7/0xA0/sub [on].
    /// </summary>
    public class MTBCan29FocusMapping : MTBFocusMapping
    {
        private readonly short m_SubNr;

        public MTBCan29FocusMapping(MTBCtrlAxis focus, MTBCtrlAxis xAxis, MTBCtrlAxis yAxis, int subNr) : base(focus, xAxis, yAxis)
        {
            m_SubNr = (short)subNr;
        }

        public override bool InitFromHardware()
        {
            object response;
            if (!m_Focus.SendReadMessage(24, 0xA0, m_SubNr, null, out response))
                return false;
            Enabled = ((byte[])response)[0] != 0;
            return true;
        }

        public void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            byte[] data = message as byte[];
            if (cmdClass == 7 && cmdSubNr == m_SubNr && data != null && data.Length > 0)
                Enabled = data[0] != 0;
        }
    }
}
