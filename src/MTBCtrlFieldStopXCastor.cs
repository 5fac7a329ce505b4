namespace ZENLELIO.MTB.MicControl
{
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// Represents the control part of the field stop for observation axis x.
    /// </summary>
    public class MTBCtrlFieldStopXCastor : MTBCtrlCan29StandAloneServo
    {
        /// <summary>
        /// Initializes a new instance of the MTBCtrlFieldStopXCastor class
        /// </summary>
        /// <param name="device">The owner-device (port-device).</param>
        public MTBCtrlFieldStopXCastor(MTBCtrlDevice device)
            : base(device)
        {
            // Several clients may monitor this field stop at once, so shared monitoring is
            // switched on.
            this.m_BaseCan29StandAloneComponent.UseMultipleClientMonitoring = true;
        }
    }
}
