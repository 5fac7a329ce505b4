namespace ZENLELIO.MTB.MicControl
{
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// Represents the control part of the immersion fresh fluid level sensor.
    /// </summary>
    public class MTBCtrlImmersionFreshFluidLevelSensorCastor : MTBCtrlCan29StandAloneServo
    {
        /// <summary>
        /// Initializes a new instance of the MTBCtrlImmersionFreshFluidLevelSensorCastor class
        /// </summary>
        /// <param name="device">The owner-device (port-device).</param>
        public MTBCtrlImmersionFreshFluidLevelSensorCastor(MTBCtrlDevice device)
            : base(device)
        {
            // Several clients may monitor this sensor at the same time, so the shared monitoring
            // mode is switched on at construction.
            this.m_BaseCan29StandAloneComponent.UseMultipleClientMonitoring = true;
        }
    }
}
