using MTB.Api.DeviceHelpers;
using ZENLELIO.MTB.Api;
using MTB.Tools;


namespace ZENLELIO.MTB.MicControl
{

    // MTBCtrlHalfPupilAngleChanger

    /// <summary>Represents the changer for a half pupil angle.</summary>
    public class MTBCtrlHalfPupilAngleChangerCastor : MTBCtrlCan29StandAloneChanger, IMTBHalfPupilChanger
	{

        #region constructors/destructor

        /// <summary>Constructs a new instance.</summary>
        /// <param name="device">Device this changer belongs to.</param>
        public MTBCtrlHalfPupilAngleChangerCastor(MTBCtrlDevice device) : 
			base(device)
        {
            // Several clients monitoring this changer share one combined monitor.
            m_BaseCan29StandAloneComponent.MultipleClientMonitoring = MTBCtrlCan29StandAloneChangerComponent.MultipleClientMonitoringType.CombineMonitor;

            
        }

        #endregion

    }
}
