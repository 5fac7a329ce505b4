/*
 * Emission filter changer: the standalone CAN changer base, with multiple-client monitoring set to
 * StopMonitoring in the constructor.
 */
using ZENLELIO.MTB.Api;
using CZCANSRVLib;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBCtrlEmissionFilterChangerCastor : MTBCtrlCan29StandAloneChanger, IMTBFilterChanger
    {
        public MTBCtrlEmissionFilterChangerCastor(MTBCtrlDevice device)
            : base(device)
        {
            m_BaseCan29StandAloneComponent.MultipleClientMonitoring = MTBCtrlCan29StandAloneChangerComponent.MultipleClientMonitoringType.StopMonitoring;
        }
    }
}
