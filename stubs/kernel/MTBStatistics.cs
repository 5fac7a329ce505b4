// Stand-in for the host kernel: the microscope manager's statistics (the stand's life-period
// warning level).
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// The statistics of a stand. A stand that keeps a life-period warning level sets
    /// m_HasLifePeriodWarningLevel and reads it in ReadLifePeriodWarningLevel; its reports go
    /// through OnLifePeriodWarningLevelChanged.
    /// Public entries: LifePeriodWarningLevel, the change event.
    /// </summary>
    public abstract class MTBStatistics
    {
        protected MTBCtrlMicroscopeManager m_OwnerMicroscopeManager;
        protected bool m_HasLifePeriodWarningLevel;
        protected MTBLifePeriodWarningLevel m_LifePeriodWarningLevel = MTBLifePeriodWarningLevel.NotAvailable;

        public event MTBLifePeriodWarningLevelChangedHandler MTBLifePeriodWarningLevelChangedEvent;

        protected MTBStatistics(MTBCtrlMicroscopeManager microscopeManager)
        {
            m_OwnerMicroscopeManager = microscopeManager;
        }

        /// <summary>
        /// NotAvailable when the stand keeps none or it cannot be read. Read from the stand while
        /// the manager is not monitoring, else the level of the stand's last report.
        /// </summary>
        public MTBLifePeriodWarningLevel LifePeriodWarningLevel
        {
            get
            {
                if (!m_HasLifePeriodWarningLevel)
                    return MTBLifePeriodWarningLevel.NotAvailable;
                if (!m_OwnerMicroscopeManager.IsMonitoring)
                    m_LifePeriodWarningLevel = ReadLifePeriodWarningLevel();
                return m_LifePeriodWarningLevel;
            }
        }

        /// <summary>
        /// Run by the manager: the level the stand has now.
        /// </summary>
        public virtual bool InitFromHardware()
        {
            if (m_HasLifePeriodWarningLevel)
                m_LifePeriodWarningLevel = ReadLifePeriodWarningLevel();
            return true;
        }

        protected abstract MTBLifePeriodWarningLevel ReadLifePeriodWarningLevel();

        /// <summary>
        /// Raises the change event when level differs from the level kept so far (the caller
        /// stores the new level afterwards).
        /// </summary>
        protected void OnLifePeriodWarningLevelChanged(MTBLifePeriodWarningLevel level)
        {
            if (level == m_LifePeriodWarningLevel)
                return;
            AsyncHelper.FireAndForget(m_OwnerMicroscopeManager.UniqueName, MTBLifePeriodWarningLevelChangedEvent, level);
        }
    }
}
