namespace ZENLELIO.MTB.MicControl
{
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// This class represents the controller/simulation for the overall temperature channel
    /// </summary>
    public class MTBCtrlOverallTemperatureChannelCastor : MTBCtrlIncubationChannelPeCon,
        IMTBIncubationTemperatureChannel
    {
        #region constructors and destructors

        /// <summary>
        /// Initializes a new instance of the MTBCtrlOverallTemperatureChannelCastor class
        /// </summary>
        /// <param name="device"> The owner-device (port-device).</param>
        public MTBCtrlOverallTemperatureChannelCastor(MTBCtrlDevice device)
            : base(device)
        {
        }

        #endregion

        /// <summary>
        /// This method fetches the lowest level PeCon component
        /// </summary>
        /// <returns>The lowest level PeCon component</returns>
        protected override MTBCtrlComponentPeCon GetBasePeConComponent()
        {
            // Returning null means this channel has no lowest-level PeCon component of its own, so
            // callers in the base class must cope with a null result.
            return null;
        }
    }
}
