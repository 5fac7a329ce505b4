/*
 * Excitation filter changer: the standalone CAN changer base, with multiple-client monitoring set
 * to StopMonitoring on construction.
 */
using ZENLELIO.MTB.Api;
using CZCANSRVLib;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBCtrlExcitationFilterChangerCastor : MTBCtrlCan29StandAloneChanger, IMTBFilterChanger
    {
        public MTBCtrlExcitationFilterChangerCastor(MTBCtrlDevice device)
            : base(device)
        {
            m_BaseCan29StandAloneComponent.MultipleClientMonitoring = MTBCtrlCan29StandAloneChangerComponent.MultipleClientMonitoringType.StopMonitoring;
        }
    }
}
