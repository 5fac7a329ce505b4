/*
 * Beamsplitter changer that uses the standalone CAN changer base as is, except that construction
 * sets its multiple-client monitoring to StopMonitoring.
 */
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.Can29;
using MTBKernel.Components;

using CZCANSRVLib;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBCtrlBeamsplitterChangerCastor : MTBCtrlCan29StandAloneChanger, IMTBBeamsplitterChanger
    {
        public MTBCtrlBeamsplitterChangerCastor(MTBCtrlDevice device)
            : base(device)
        {
            m_BaseCan29StandAloneComponent.MultipleClientMonitoring = MTBCtrlCan29StandAloneChangerComponent.MultipleClientMonitoringType.StopMonitoring;
        }

    }
}
