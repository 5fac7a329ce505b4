using System;
using ZENLELIO.MTB.Api;
using CZCANSRVLib;
using System.Threading;
using log4net;
using MTBKernelPollux;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Stage axis that reads its soft limits from a combined X/Y message and reports them
    /// offset-corrected.
    /// </summary>
    public class MTBCtrlStageAxisCastor : MTBCtrlStageAxisTango
    {

        /// <summary>
        /// Set once Dispose starts so StopCmd returns without sending anything.
        /// </summary>
        private bool m_Disposing;
        /// <summary>
        /// Serialises UseOffset against CalibrateCmd.
        /// </summary>
        private object m_LockObject = new object();


        public MTBCtrlStageAxisCastor(MTBCtrlDevice device)
            : base(device)
        {
            //
            // Attribute für die unterstützten Kalibrierungsarten.
            //
            m_CalibrationModes = MTBCalibrationModes.NONE;

            //
            // Attribut um anzudeuten ob die Achse eine Beladeposition besitzt oder nicht.
            //
            m_HasLoadWork = false;

            //
            // Attribut um anzugeben, ob die Achse SW-Limites hat oder nicht
            // und welche.
            //
            m_HasSWLimit = MTBLimits.Both;

            // 
            // Wir gehen am Anfang davon aus, dass das SoftLimit-Event funkioniert
            // 
            m_HasSWLimitEvent = true;

        }


        #region internal can functions

        /// <summary>
        /// Inform the derived classes about an available axis-message
        /// </summary>
        /// <param name="msgType">the can messagetype always = COMMAND/EXECUTE</param>
        /// <param name="destAddr">the can message destination address</param>
        /// <param name="sourceAddr">the can message source address</param>
        /// <param name="cmdClass">the message command class</param>
        /// <param name="cmdNr">the message command - always SET command</param>
        /// <param name="cmdSubNr">the message subcommand</param>
        /// <param name="message">the message body as a byte array</param>
        protected override void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {

            byte[] msg = null;
            if (!(message is DBNull))
                msg = (byte[])message;
            if ((msg == null) || (msg.Length == 0))
                return;

            // The base class only receives non-empty byte-array messages.
            base.AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);

            if (msgType != CZCom_MessageType.msgNormal |
                sourceAddr != 0x19 |
                cmdNr != 0xA0)
                return;

            // One reply carries the limits for both axes: X uses bytes 0 to 7 and any other axis
            // uses bytes 8 to 15, lower limit first.
            if (cmdClass == 7 && cmdSubNr == 0x5B) // GetSwLimits
            {
                int lowerLimit;
                int upperLimit;
                // Only the exact unique name "XAxis" selects the first pair; every other name,
                // including a Y axis, reads the second pair.
                if (UniqueName == "XAxis")
                {
                    lowerLimit = MTBTool.ConvertCan29Long(msg, 0);
                    upperLimit = MTBTool.ConvertCan29Long(msg, 4);

                    lowerLimit = UseOffset(lowerLimit, UseOffsetReturn.FromHardware);
                    upperLimit = UseOffset(upperLimit, UseOffsetReturn.FromHardware);

                    // The fields are updated before listeners are notified.
                    m_LowerSWLimit = lowerLimit;
                    m_UpperSWLimit = upperLimit;

                    OnSWLimitChanged(false, lowerLimit);
                    OnSWLimitChanged(true, upperLimit);
                }
                else
                {
                    lowerLimit = MTBTool.ConvertCan29Long(msg, 8);
                    upperLimit = MTBTool.ConvertCan29Long(msg, 12);

                    lowerLimit = UseOffset(lowerLimit, UseOffsetReturn.FromHardware);
                    upperLimit = UseOffset(upperLimit, UseOffsetReturn.FromHardware);

                    m_LowerSWLimit = lowerLimit;
                    m_UpperSWLimit = upperLimit;

                    OnSWLimitChanged(false, lowerLimit);
                    OnSWLimitChanged(true, upperLimit);
                }

            }
        }

        #endregion

        #region internal mic functions

        protected override int ReadSWLimit(bool upper)
        {
            // Write[0]  = LowerLimit[0]; Lower SW limit LSB
            // Write[1]  = LowerLimit[1];
            // Write[2]  = LowerLimit[2];
            // Write[3]  = LowerLimit[3]; Lower SW limit MSB
            // Write[4]  = UpperLimit[0]; Upper SW limit LSB
            // Write[5]  = UpperLimit[1];
            // Write[6]  = UpperLimit[2];
            // Write[7]  = UpperLimit[3]; Upper SW limit MSB
            //
            // Write[8]  = LowerLimit[0]; Lower SW limit LSB
            // Write[9]  = LowerLimit[1];
            // Write[10] = LowerLimit[2];
            // Write[11] = LowerLimit[3]; Lower SW limit MSB
            // Write[12] = UpperLimit[0]; Upper SW limit LSB
            // Write[13] = UpperLimit[1];
            // Write[14] = UpperLimit[2];
            // Write[15] = UpperLimit[3]; Upper SW limit MSB

            object pPIBuf;

            // If the read fails, the minimum position value is returned in place of a limit, with
            // no offset applied.
            MTBCtrlCanPortDevice canDevice = (MTBCtrlCanPortDevice)m_Device;
            if (!((IPort)canDevice.CanPort).SendReadCan29Msg(0x19, 0x10, 0x18, 0xA0, 0x5B, null, out pPIBuf, canDevice.CanProcID, 0))
                return m_MinPositionADValue;

            // The int.MaxValue start value is always overwritten by one of the two branches.
            int limit = int.MaxValue; ;
            if (UniqueName == "XAxis")
            {
                // Byte offsets follow the layout above: X uses upper=4 and lower=0, the other axis
                // uses 12 and 8.
                limit = MTBTool.ConvertCan29Long((byte[])pPIBuf, upper ? 4 : 0);
            }
            else
            {
                limit = MTBTool.ConvertCan29Long((byte[])pPIBuf, upper ? 12 : 8);
            }

            limit = UseOffset(limit, UseOffsetReturn.FromHardware);
            return limit;


        }

        /// <summary>
        /// sets the SW-Limit for the axis in the mic
        /// 12 June 2006
        /// not implemented in this moment
        /// </summary>
        /// <param name="upper">is the limit an upper sw limit?</param>
        /// <param name="limit">the new limit</param>
        /// <returns>true, if the limit could be set; false, if the set failed...</returns>
        protected override bool SetSWLimitCmd(bool upper, int limit)
        {
            // Soft limits are read-only on this axis.
            return false;
        }

        /// <summary>
        /// enables sw limits on mic
        /// 12 June 2006
        /// </summary>
        /// <param name="upper">is the limit an upper sw limit?</param>
        /// <param name="enable">true: enable the sw limit, false: disable the sw limit...</param>
        /// <returns></returns>
        protected override bool EnableSWLimitCmd(bool upper, bool enable)
        {
            return false;
        }

        public override int UseOffset(int originalValue, MTBCtrlContinual.UseOffsetReturn returnType)
        {
            int ret = originalValue;

            lock (m_LockObject)
            {
                ret = base.UseOffset(originalValue, returnType);
            }

            return ret;

        }

        public override bool StopCmd(bool synchronous)
        {
            if (m_Disposing)
                return true;

            else
                return base.StopCmd(synchronous);
        }

        /// <summary>
        /// Returns false if a calibration is already running. The external component gets the same
        /// remove-then-apply offset sequence as the axis's own positions, inside the lock, so both
        /// stay consistent.
        /// </summary>
        internal bool CalibrateCmd(int? calibrationOffset, Action<int, bool> UpdateExternalComponent)
        {
            if (Interlocked.Exchange(ref m_Calibrating, 1) == 1)
                return false;

            lock (m_LockObject)
            {
                UpdateAllPositions(-m_PositionOffset, false);
                UpdateExternalComponent(-m_PositionOffset, false);
                // With a null argument the current position becomes the new zero.
                m_PositionOffset = calibrationOffset ?? m_Position;
                UpdateAllPositions(m_PositionOffset, true);
                UpdateExternalComponent(m_PositionOffset, true);
            }

            Interlocked.Exchange(ref m_Calibrating, 0);

            // Set before listeners are notified.
            m_CalibrationMode = MTBCalibrationModes.PrivateAlgorithmic;
            OnCalibrationChanged(MTBCalibrationModes.PrivateAlgorithmic);
            return true;
        }

        #endregion

        #region Dispose

        protected override void Dispose(bool disposing)
        {
            m_Disposing = true;

            base.Dispose(disposing);
        }

        #endregion

    }

    #region ApertureLookup

    /// <summary>
    /// Looks up the total aperture from the objective and the tube-lens magnification.
    /// </summary>
    internal class ApertureLookup
    {
        internal static double[,] TOTAL_APERTURE_LOOKUP = new double[,]{{0.125, 0.35, 0.5, 1.2},
                                                                       {0.25,  0.7,  0.8, 1.2},
                                                                       {0.35,  0.7,  0.95, 1.2}};

        /// <summary>
        /// Unmatched inputs fall back to index 0 without raising an error. For example, a 20x
        /// objective with an aperture other than 0.7 or 0.95 is treated as column 0, and an unknown
        /// tube-lens value as row 0. The floating-point comparisons are exact.
        /// </summary>
        internal static double GetTotalAperture(
            double objectiveMagnification,
            double objectiveAperture,
            double tubelensMagnification)
        {
            int tlzoomIndex = 0;
            int pzIndex = 0;
            if (objectiveMagnification == 5)
            {
                pzIndex = 0;
            }
            else if (objectiveMagnification == 20)
            {
                if (objectiveAperture == 0.7)
                {
                    pzIndex = 1;
                }
                else if (objectiveAperture == 0.95)
                {
                    pzIndex = 2;
                }
            }
            else if (objectiveMagnification == 50)
            {
                pzIndex = 3;
            }

            if (tubelensMagnification == 0.5)
            {
                tlzoomIndex = 0;
            }
            else if (tubelensMagnification == 1)
            {
                tlzoomIndex = 1;
            }
            else if (tubelensMagnification == 2)
            {
                tlzoomIndex = 2;
            }

            // Rows are tube-lens values 0.5, 1 and 2; columns are 5x, 20x/0.7, 20x/0.95 and 50x.
            // Example: 20x/0.95 with a 1x tube lens gives 0.8.
            return TOTAL_APERTURE_LOOKUP[tlzoomIndex, pzIndex];
        }
    }

    #endregion
}
