using MTB.Api.DeviceHelpers;
using ZENLELIO.MTB.Api;
using MTB.Tools;

namespace ZENLELIO.MTB.MicControl
{

    // MTBCtrlTLLEDChanger

    /// <summary>Represents the changer for a TL-LED lamp.</summary>
    public class MTBCtrlTLLEDChangerCastor : MTBCtrlCan29StandAloneChanger, IMTBInOutChanger
    {

        #region constructors/destructor

        /// <summary>Constructs a new instance.</summary>
        /// <param name="device">Device this changer belongs to.</param>
        public MTBCtrlTLLEDChangerCastor(MTBCtrlDevice device) : 
			base(device)
        {
            // Several clients monitoring this changer share one combined monitor.
            m_BaseCan29StandAloneComponent.MultipleClientMonitoring = MTBCtrlCan29StandAloneChangerComponent.MultipleClientMonitoringType.CombineMonitor;

        }

        #endregion

    }

}
