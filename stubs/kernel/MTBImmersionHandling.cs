// Stand-in for the host kernel: the microscope manager's immersion handling (creating and
// removing the immersion, whether it is there, what the stand is doing with it, auto immersion).
using log4net;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// The immersion handling of a stand. A stand declares what it can (m_Has*), does the work in
    /// the *Cmd and Read* hooks and passes its reports to the Update* methods, which keep the state
    /// and raise the events on a change.
    /// Public entries: CreateImmersion(mode), RemoveImmersion(mode), ImmersionAvailable,
    /// ImmersionWorkingState, AutoImmersion (get/set), the three events.
    /// </summary>
    public abstract class MTBImmersionHandling
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(MTBImmersionHandling));

        protected MTBCtrlMicroscopeManager m_OwnerMicroscopeManager;
        protected bool m_HasImmersionCreation;
        protected bool m_HasImmersionRemoval;
        protected bool m_HasImmersionPriming;
        protected bool m_HasImmersionRenewal;
        protected bool m_HasAutoImmersion;
        protected bool m_ImmersionAvailable;
        protected MTBImmersionWorkingState m_ImmersionWorkingState = MTBImmersionWorkingState.Idle;
        protected MTBOnOff m_AutoImmersion = MTBOnOff.Off;

        public event MTBOnOffChangedHandler MTBAutoImmersionChangedEvent;
        public event MTBImmersionAvailableChangedHandler MTBImmersionAvailableChangedEvent;
        public event MTBImmersionWorkingStateChangedHandler MTBImmersionWorkingStateChangedEvent;

        protected MTBImmersionHandling(MTBCtrlMicroscopeManager microscopeManager)
        {
            m_OwnerMicroscopeManager = microscopeManager;
        }

        /// <summary>
        /// Run by the manager once all components are registered: the stand's present immersion
        /// state. A read the stand refuses fails the init.
        /// </summary>
        public virtual bool InitFromHardware()
        {
            try
            {
                m_ImmersionAvailable = ReadImmersionAvailable();
                m_ImmersionWorkingState = ReadImmersionWorkingState();
                if (m_HasAutoImmersion)
                    m_AutoImmersion = ReadAutoImmersionOnOff();
            }
            catch (MTBException ex)
            {
                log.Error(m_OwnerMicroscopeManager.ID + ": reading the immersion state failed", ex);
                return false;
            }
            return true;
        }

        #region Commands

        /// <summary>
        /// Creates the immersion; with the Synchronous bit it returns when the stand has done it.
        /// False when the stand cannot or did not.
        /// </summary>
        public bool CreateImmersion(MTBCmdSetModes mode)
        {
            m_OwnerMicroscopeManager.CheckControllable();
            if (!m_HasImmersionCreation)
                return false;
            return CreateImmersionCmd(mode);
        }

        /// <summary>
        /// Removes the immersion; with the Synchronous bit it returns when the stand has done it.
        /// </summary>
        public bool RemoveImmersion(MTBCmdSetModes mode)
        {
            m_OwnerMicroscopeManager.CheckControllable();
            if (!m_HasImmersionRemoval)
                return false;
            return RemoveImmersionCmd(mode);
        }

        protected abstract bool CreateImmersionCmd(MTBCmdSetModes mode);

        protected abstract bool RemoveImmersionCmd(MTBCmdSetModes mode);

        #endregion

        #region States

        /// <summary>
        /// Whether there is immersion; read from the stand while the manager is not monitoring.
        /// </summary>
        public bool ImmersionAvailable
        {
            get
            {
                if (!m_OwnerMicroscopeManager.IsMonitoring)
                    m_ImmersionAvailable = ReadImmersionAvailable();
                return m_ImmersionAvailable;
            }
        }

        /// <summary>
        /// What the stand is doing with the immersion; read from the stand while the manager is
        /// not monitoring.
        /// </summary>
        public MTBImmersionWorkingState ImmersionWorkingState
        {
            get
            {
                if (!m_OwnerMicroscopeManager.IsMonitoring)
                    m_ImmersionWorkingState = ReadImmersionWorkingState();
                return m_ImmersionWorkingState;
            }
        }

        /// <summary>
        /// Automatic immersion on or off (Off when the stand has none); read from the stand while
        /// the manager is not monitoring. Setting it writes it to the stand, whose report follows;
        /// a stand without auto immersion throws NotSupportedException.
        /// </summary>
        public MTBOnOff AutoImmersion
        {
            get
            {
                if (!m_HasAutoImmersion)
                    return MTBOnOff.Off;
                if (!m_OwnerMicroscopeManager.IsMonitoring)
                    m_AutoImmersion = ReadAutoImmersionOnOff();
                return m_AutoImmersion;
            }
            set
            {
                m_OwnerMicroscopeManager.CheckControllable();
                if (!m_HasAutoImmersion)
                    throw new System.NotSupportedException(m_OwnerMicroscopeManager.ID + " has no auto immersion");
                SetAutoImmersionOnOffCmd(value);
            }
        }

        protected abstract bool ReadImmersionAvailable();

        protected abstract MTBImmersionWorkingState ReadImmersionWorkingState();

        protected abstract void SetAutoImmersionOnOffCmd(MTBOnOff onOff);

        protected abstract MTBOnOff ReadAutoImmersionOnOff();

        #endregion

        #region Reports of the stand

        protected void UpdateAutoImmersion(MTBOnOff onOff)
        {
            if (onOff == m_AutoImmersion)
                return;
            m_AutoImmersion = onOff;
            AsyncHelper.FireAndForget(m_OwnerMicroscopeManager.UniqueName, MTBAutoImmersionChangedEvent, onOff);
        }

        protected void UpdateImmersionAvailable(bool available)
        {
            if (available == m_ImmersionAvailable)
                return;
            m_ImmersionAvailable = available;
            AsyncHelper.FireAndForget(m_OwnerMicroscopeManager.UniqueName, MTBImmersionAvailableChangedEvent, available);
        }

        protected void UpdateImmersionWorkingState(MTBImmersionWorkingState state)
        {
            if (state == m_ImmersionWorkingState)
                return;
            m_ImmersionWorkingState = state;
            AsyncHelper.FireAndForget(m_OwnerMicroscopeManager.UniqueName, MTBImmersionWorkingStateChangedEvent, state);
        }

        #endregion
    }
}
