// Stand-in for the host kernel: the base of a focus stabiliser (periodic and single stabilising,
// period, signal quality, operation mode, stop) with the focus drive it works on.
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// A focus stabiliser. The stand's class does the work in the hooks and passes the stand's
    /// reports to the OnMTB*Changed raisers, which raise the events when a value differs from the
    /// one kept (the caller stores the new value afterwards).
    /// Public entries: StabilizeNow, StabilizePeriodically, Period (get/set),
    /// GetStabilizePeriodicallyOnOff, SignalQuality, SetOperationMode, GetOperationMode, Stop (four
    /// overloads), the three events. Getters read through the Read* hooks while the component is
    /// not monitoring, else they give the values the stand's reports keep. Every command throws
    /// when clients may not control the component, the plain overloads when it is locked, the
    /// overloads with a client id when another client has locked it.
    /// </summary>
    public abstract class MTBCtrlFocusStabilizer2Base : MTBCtrlCan29Component
    {
        protected MTBFocusStabilizer2ResultType m_Reason = MTBFocusStabilizer2ResultType.afterSwitchOn;
        protected MTBOnOff m_OnOff = MTBOnOff.Off;
        protected uint m_Period;
        protected byte m_SignalQuality;
        protected MTBFocusStabilizer2OperationMode m_OperationMode;

        /// <summary>
        /// The focus drive ("MTBFocus"), set in Init; null when the stand has none.
        /// </summary>
        protected MTBCtrlContinual m_Focus;

        public event MTBFocusStabilizer2PeriodicallyOnOffChangedHandler MTBPeriodicallyOnOffChangedEvent;
        public event MTBFocusStabilizer2OperationModeChangedHandler MTBOperationModeChangedEvent;
        public event MTBFocusStabilizer2PeriodChangedHandler MTBPeriodChangedEvent;

        protected MTBCtrlFocusStabilizer2Base(MTBCtrlDevice device) : base(device)
        {
        }

        public override void Init()
        {
            base.Init();
            m_Focus = m_Device.Root.GetComponentFullConfig("MTBFocus") as MTBCtrlContinual;
        }

        #region Checks

        private void CheckNotLocked()
        {
            CheckControllable();
            if (IsLocked)
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), MTBExceptionCode.DeviceIsLocked);
        }

        private void CheckNotLockedForOther(string clientID)
        {
            CheckControllable();
            if (IsLockedForOtherClient(clientID))
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), MTBExceptionCode.CorruptedLockingID);
        }

        #endregion

        #region Stabilising

        /// <summary>
        /// One stabilising cycle; with the Synchronous bit it returns when the cycle is done
        /// (timeout in ms, 0 or less: the component's default).
        /// </summary>
        public bool StabilizeNow(MTBCmdSetModes mode, int timeout)
        {
            CheckNotLocked();
            return StabilizeNowCmd(mode, timeout);
        }

        public bool StabilizeNow(string clientID, MTBCmdSetModes mode, int timeout)
        {
            CheckNotLockedForOther(clientID);
            return StabilizeNowCmd(mode, timeout);
        }

        /// <summary>
        /// Switches periodic stabilising on or off, every period (the stand's unit).
        /// </summary>
        public bool StabilizePeriodically(MTBOnOff onOff, uint period)
        {
            CheckNotLocked();
            return StabilizePeriodicallyCmd(onOff, period);
        }

        public bool StabilizePeriodically(string clientID, MTBOnOff onOff, uint period)
        {
            CheckNotLockedForOther(clientID);
            return StabilizePeriodicallyCmd(onOff, period);
        }

        /// <summary>
        /// Whether periodic stabilising is on, and why it last changed.
        /// </summary>
        public MTBOnOff GetStabilizePeriodicallyOnOff(out MTBFocusStabilizer2ResultType reason)
        {
            if (!IsMonitoring)
            {
                m_OnOff = ReadStabilizePeriodically(out m_Reason);
            }
            reason = m_Reason;
            return m_OnOff;
        }

        /// <summary>
        /// The period of periodic stabilising. Setting it sends it to the stand (an
        /// MTBException when that fails); the stand's report follows.
        /// </summary>
        public uint Period
        {
            get
            {
                if (!IsMonitoring)
                    m_Period = ReadPeriod();
                return m_Period;
            }
            set
            {
                CheckNotLocked();
                if (!SetPeriodCmd(value))
                    throw new MTBException(string.Format(MTBResource.Instance.GetResString("errCan29"), "SetPeriod"), MTBExceptionCode.Can29Failed);
            }
        }

        /// <summary>
        /// Sets the period for a client that may hold the lock; false when sending fails.
        /// </summary>
        public bool SetPeriod(string clientID, uint period)
        {
            CheckNotLockedForOther(clientID);
            return SetPeriodCmd(period);
        }

        /// <summary>
        /// The signal quality, always read from the stand (monitoring does not report it).
        /// </summary>
        public byte SignalQuality
        {
            get
            {
                m_SignalQuality = ReadSignalQuality();
                return m_SignalQuality;
            }
        }

        protected abstract bool StabilizeNowCmd(MTBCmdSetModes mode, int timeout);

        protected abstract bool StabilizePeriodicallyCmd(MTBOnOff onOff, uint period);

        protected abstract MTBOnOff ReadStabilizePeriodically(out MTBFocusStabilizer2ResultType reason);

        protected abstract uint ReadPeriod();

        protected abstract bool SetPeriodCmd(uint period);

        protected abstract byte ReadSignalQuality();

        #endregion

        #region Operation mode

        public bool SetOperationMode(MTBFocusStabilizer2OperationMode mode)
        {
            CheckNotLocked();
            return SetOperationModeCmd(mode);
        }

        public bool SetOperationMode(string clientID, MTBFocusStabilizer2OperationMode mode)
        {
            CheckNotLockedForOther(clientID);
            return SetOperationModeCmd(mode);
        }

        public MTBFocusStabilizer2OperationMode GetOperationMode()
        {
            if (!IsMonitoring)
                m_OperationMode = ReadOperationMode();
            return m_OperationMode;
        }

        protected abstract MTBFocusStabilizer2OperationMode ReadOperationMode();

        protected abstract bool SetOperationModeCmd(MTBFocusStabilizer2OperationMode mode);

        #endregion

        #region Stop

        /// <summary>
        /// Stops what the stabiliser is doing; with the Synchronous bit it waits for the stand's
        /// completion (the component's default timeout).
        /// </summary>
        public bool Stop(MTBCmdSetModes mode)
        {
            return Stop(mode, -1);
        }

        public bool Stop(MTBCmdSetModes mode, int timeout)
        {
            CheckNotLocked();
            return StopCmd(mode, timeout);
        }

        public bool Stop(string clientID, MTBCmdSetModes mode)
        {
            return Stop(clientID, mode, -1);
        }

        public bool Stop(string clientID, MTBCmdSetModes mode, int timeout)
        {
            CheckNotLockedForOther(clientID);
            return StopCmd(mode, timeout);
        }

        public abstract bool StopCmd(MTBCmdSetModes mode, int timeout);

        #endregion

        #region Events

        protected void OnMTBPeriodicallyOnOffChanged(MTBOnOff onOff, MTBFocusStabilizer2ResultType reason)
        {
            if (onOff == m_OnOff && reason == m_Reason)
                return;
            AsyncHelper.FireAndForget(m_UniqueName, MTBPeriodicallyOnOffChangedEvent, onOff, reason);
        }

        protected void OnMTBPeriodChanged(uint period)
        {
            if (period == m_Period)
                return;
            AsyncHelper.FireAndForget(m_UniqueName, MTBPeriodChangedEvent, period);
        }

        protected void OnMTBOperationModeChanged(MTBFocusStabilizer2OperationMode mode)
        {
            if (mode == m_OperationMode)
                return;
            AsyncHelper.FireAndForget(m_UniqueName, MTBOperationModeChangedEvent, mode);
        }

        #endregion
    }
}
