namespace ZENLELIO.MTB.MicControl
{
    using System;
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// This class represents the controller/simulation for the overall thermostat channel
    /// </summary>
    public class MTBCtrlOverallThermostatChannelCastor : MTBCtrlIncubationTemperatureChannelME
    {
        /// <summary>
        /// Initializes a new instance of the MTBCtrlOverallThermostatChannelCastor class
        /// </summary>
        /// <param name="device"> The owner-device (port-device).</param>
        public MTBCtrlOverallThermostatChannelCastor(MTBCtrlDevice device)
            : base(device)
        {
        }

        /// <summary>
        /// Sets the component to the goal position
        /// </summary>
        /// <param name="position">The destination position. The requested position can differ from the real
        /// position due to the linear loss regulation algorithm</param>
        /// <param name="mode">Defines whether the call should be synchronous or asynchronous. Refer to
        /// <see cref="MTBCmdSetModes"/>. In synchronous mode this command blocks until command execution
        /// has been finished</param>
        /// <param name="timeout">Timout in milliseconds. Negative value means no timeout.</param>
        /// <returns>Returns true if input was ok, otherwise false</returns>
        public override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            // Special Handling for thermostat. Linear differs from requested.
            int localPos = (int)Math.Round(1.376d * position - 1116.9d);
            // The requested value is mapped linearly into device units before it is sent. For
            // example, a request of 1000 becomes round(1376 - 1116.9) = 259.
            return base.SetPositionCmd(localPos, mode, timeout);
        }

        /// <summary>
        /// Reads the actual position from the real Device.
        /// </summary>
        /// <returns>position</returns>
        public override int ReadPosition()
        {
            int localPos = base.ReadPosition();
            // This is roughly the inverse of the mapping in SetPositionCmd, so 259 reads back as
            // round(188.3 + 811.7) = 1000. Because each direction rounds separately, a round trip
            // can be off by one unit.
            return (int)Math.Round(0.727 * localPos + 811.7d);
        }

        /// <summary>
        /// Read the target position from real device.
        /// </summary>
        /// <returns>The target position</returns>
        public override int ReadTargetPosition()
        {
            int localPos = base.ReadTargetPosition();
            // The target position uses the same inverse mapping as ReadPosition, so both readings
            // are in caller units.
            return (int)Math.Round(0.727 * localPos + 811.7d);
        }
    }
}
