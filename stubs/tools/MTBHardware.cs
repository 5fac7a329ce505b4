// Stand-in for the host's hardware constants: firmware versions (MTBHardware) and descriptor
// addresses (CzDes).
namespace ZENLELIO.MTB.MicControl
{
    public static class MTBHardware
    {
        /// <summary>
        /// Application (firmware) version 0.04.
        /// </summary>
        public const float ApplVersion_0_04 = 0.04f;
    }

    /// <summary>
    /// Descriptor addresses.
    /// </summary>
    public enum CzDes
    {
        /// <summary>
        /// Calibration values of the objective correction.
        /// </summary>
        vp_Cal = 0x1420
    }
}
