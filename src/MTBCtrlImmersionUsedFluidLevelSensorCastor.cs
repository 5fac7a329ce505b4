namespace ZENLELIO.MTB.MicControl
{
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// Represents the control part of the immersion used fluid level sensor.
    /// </summary>
    public class MTBCtrlImmersionUsedFluidLevelSensorCastor : MTBCtrlCan29StandAloneServo
    {
        /// <summary>
        /// Initializes a new instance of the MTBCtrlImmersionUsedFluidLevelSensorCastor class
        /// </summary>
        /// <param name="device">The owner-device (port-device).</param>
        public MTBCtrlImmersionUsedFluidLevelSensorCastor(MTBCtrlDevice device)
            : base(device)
        {
            // Several clients may monitor this sensor at the same time, so the shared monitoring
            // mode is switched on at construction.
            this.m_BaseCan29StandAloneComponent.UseMultipleClientMonitoring = true;
        }
    }
}
