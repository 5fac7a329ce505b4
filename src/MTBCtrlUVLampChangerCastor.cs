using MTB.Api.DeviceHelpers;
using ZENLELIO.MTB.Api;
using MTB.Tools;

namespace ZENLELIO.MTB.MicControl
{

    // MTBCtrlUVLampChanger

    /// <summary>Represents the changer for a UV lamp.</summary>
    public class MTBCtrlUVLampChangerCastor : MTBCtrlCan29StandAloneChanger, IMTBOnOffChanger
    {

        #region constructors/destructor

        /// <summary>Constructs a new instance.</summary>
        /// <param name="device">Device this changer belongs to.</param>
        public MTBCtrlUVLampChangerCastor(MTBCtrlDevice device) : 
			base(device)
        {
            // Several clients monitoring this changer share one combined monitor.
            m_BaseCan29StandAloneComponent.MultipleClientMonitoring = MTBCtrlCan29StandAloneChangerComponent.MultipleClientMonitoringType.CombineMonitor;
        }

		#endregion

	}
}
