/*
 * Open/closed door changer built on the standalone CAN changer base, changed only by setting
 * multiple-client monitoring to StopMonitoring at construction.
 */
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.Can29;
using MTBKernel.Components;
using CZCANSRVLib;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBCtrlDoorChangerCastor : MTBCtrlCan29StandAloneChanger, IMTBOpenClosedChanger
    {
        public MTBCtrlDoorChangerCastor(MTBCtrlDevice device)
            : base(device)
        {
            m_BaseCan29StandAloneComponent.MultipleClientMonitoring = MTBCtrlCan29StandAloneChangerComponent.MultipleClientMonitoringType.StopMonitoring;
        }

    }
}
