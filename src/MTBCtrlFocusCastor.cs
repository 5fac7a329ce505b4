using System;
using ZENLELIO.MTB.Api;
using CZCANSRVLib;
using System.Threading;
using log4net;
using MTBKernelPollux;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Focus axis on the CAN bus that reports its hardware soft limits through offset-corrected
    /// positions and stops the focus stabiliser before any focus move.
    /// </summary>
    public class MTBCtrlFocusCastor : MTBCtrlCan29StandAloneAxis, IMTBFocus
    {
        /// <summary>
        /// Guards the position offset so UseOffset never sees it halfway through CalibrateCmd.
        /// </summary>
        private object m_LockObject = new object();

        private MTBCtrlFocusStabilizerLiveCellScanner m_DefiniteFocus;
        /// <summary>
        /// Set once Dispose starts so StopCmd returns without sending anything while the axis is
        /// being torn down.
        /// </summary>
        private bool m_Disposing;

        public MTBCtrlFocusCastor(MTBCtrlDevice device)
            : base(device)
        {
            //
            // Attribut um anzuzeigen, ob die Achse eine On-/Off-Achse ist.
            //
            m_HasOnOff = false;
            m_OnOff = MTBOnOff.On;

            //
            // Attribut für die unterstützten Kalibrierungsarten.
            //
            m_CalibrationModes = MTBCalibrationModes.NONE;

            //
            // Wichtig zum Festlegen welchen Kalibriermodus wir am Anfang haben.
            //
            m_CalibrationMode = MTBCalibrationModes.NONE;

            //
            // Attribut um anzudeuten ob die Achse eine Beladeposition besitzt oder nicht.
            //
            m_HasLoadWork = false;

            //
            // Attribut, das die Art der Beladeposition beschreibt.
            //
            m_LoadWorkType = MTBLoadWorkPosition.Last;

            //
            // Attribut um anzugeben, ob die Achse SW-Limites hat oder nicht
            // und welche.
            //
            m_HasSWLimit = MTBLimits.Both;

            //
            // Attribute für das SW-Limits.
            //            
            m_UpperSWLimit = 0; // the upper, hardware programmed SW limit...
            // Zero only until the first soft-limit message arrives; AnalyseMessage then replaces
            // both limits with offset-corrected values.
            m_LowerSWLimit = 0; // the lower, hardware programmed SW limit...
            m_IsOnSWLimit = MTBLimits.NONE; // is the axis on a SW limit?

            //
            // Attribute für das enablen der SW Limits.
            //
            m_IsUpperSWLimitEnabled = true;
            m_IsLowerSWLimitEnabled = true;

            //
            // Attribute for MeasurementOrigin - in physical encoder values 
            // relative position for value zero MTB programmers
            // 
            m_MeasurementOrigin = 0;

            //
            // Attribute for Coordinates - specifies whether furthest position of axis is on encoder vaulue
            // MaxEncoderPosition or value 0
            //           
            m_CoordinateDirection = MTBDirection.SameCoordinates;

            //
            // Attribute for engineers - specifies whether forward/backward is normal declared or
            // inverted        
            //
            m_InvertDirectionSimulated = 1;

            // 
            // Attribut das beschreibt ob die Achse eine variable Beschleunigung unterstützt
            //
            m_HasContinualAcceleration = true;

            // Stays null unless Init finds a stage with both X and Y axes, so every later use
            // checks for null.
            m_Mapping = null;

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

            // The message body arrives as an object and may be DBNull; anything that is not a
            // non-empty byte array is dropped before the base class sees it.
            byte[] msg = null;
            if (!(message is DBNull))
                msg = (byte[])message;
            if ((msg == null) || (msg.Length == 0))
                return;

            base.AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);

            // Non-short-circuit "|" evaluates all three tests, which is harmless here because none
            // has side effects.
            if (msgType != CZCom_MessageType.msgNormal |
                sourceAddr != 0x19 |
                cmdNr != 0xA0)
                return;

            // The payload holds two 4-byte values: the lower limit at offset 0 and the upper limit
            // at offset 4.
            if (cmdClass == 7 && cmdSubNr == 0x5C)
            {
                int lowerLimit = MTBTool.ConvertCan29Long(msg, 0);
                int upperLimit = MTBTool.ConvertCan29Long(msg, 4);

                // Raw controller values are converted with the calibration offset so the reported
                // limits match the positions callers see.
                lowerLimit = UseOffset(lowerLimit, UseOffsetReturn.FromHardware);
                upperLimit = UseOffset(upperLimit, UseOffsetReturn.FromHardware);

                // The fields change before subscribers are told, so inside the handler
                // m_LowerSWLimit and m_UpperSWLimit already hold the new values.
                m_LowerSWLimit = lowerLimit;
                m_UpperSWLimit = upperLimit;

                OnSWLimitChanged(false, lowerLimit);
                OnSWLimitChanged(true, upperLimit);
            }

            // Every message that passes the filter is also forwarded to the focus map, not only
            // the soft-limit reply.
            if (m_Mapping != null)
            {
                MTBCan29FocusMapping fm = (MTBCan29FocusMapping)m_Mapping;
                fm.AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
            }

        }

        #endregion

        #region internal mic functions

        /// <summary>
        /// Init from DB-Data; adjusts the SW-Limits etc.
        /// </summary>
        public override void Init()
        {
            base.Init();

            // The stage is optional; if it or either of its axes is missing, no focus map is
            // created.
            MTBCtrlStage stage = (MTBCtrlStage)Device.Root.GetComponentFullConfig("MTBStage");
            MTBCtrlAxis XAxis = null;
            MTBCtrlAxis YAxis = null;
            
            if (stage != null)
            {
                XAxis = (MTBCtrlAxis)stage.XAxis;
                YAxis = (MTBCtrlAxis)stage.YAxis;
            }

            if (XAxis != null && YAxis != null)
            {
                m_Mapping = new MTBCan29FocusMapping(this, XAxis, YAxis, 95);
            }

            // May be null when no stabiliser is configured; the move methods check for this before
            // stopping it.
            m_DefiniteFocus = (MTBCtrlFocusStabilizerLiveCellScanner)Device.Root.GetComponentFullConfig("MTBFocusStabilizerLiveCellScanner");
        }

        /// <summary>
        /// updates position and axespeed data from mic
        /// called by timer or when needed when application is going to be connected with controller
        /// </summary>
        /// <returns>ist position in controller increments</returns>
        public override bool InitFromHardware()
        {
            // The focus map is only read once the axis itself has read successfully, and a mapping
            // failure makes the whole call fail.
            bool ret = base.InitFromHardware();
            if (ret && m_Mapping != null)
            {
                ret = m_Mapping.InitFromHardware();
            }
            return ret;
        }


        public override bool StartMonitoring(string clientID)
        {
            // The focus map only starts monitoring after the axis has started monitoring
            // successfully.
            if (!base.StartMonitoring(clientID))
                return false;

            if (m_Mapping != null)
            {
                m_Mapping.StartMonitoring();
            }

            return true;
        }

        #endregion

        /// <summary>
        /// Returns the MoveMode byte for the CAN message
        /// for FocusCastor
        /// </summary>
        /// <param name="mode">the current mode</param>
        /// <returns>the mode as a byte value</returns>
        protected override byte GetPositionMoveMode(MTBCmdSetModes mode)
        {
            // Only one move type is encoded (relative=1, coarse=2, fine=3, otherwise 0), checked
            // in that order, and flags are ORed on top. Example: Fine|Synchronous|Limit gives
            // 3|0x04|0x08 = 0x0F.
            byte modeByte = 0x00;

            if ((mode & MTBCmdSetModes.Relative) == MTBCmdSetModes.Relative)
            {
                modeByte = 1;
            }
            else if ((mode & MTBCmdSetModes.Coarse) == MTBCmdSetModes.Coarse)
            {
                modeByte = 2;
            }
            else if ((mode & MTBCmdSetModes.Fine) == MTBCmdSetModes.Fine)
            {
                modeByte = 3;
            }

            if ((mode & MTBCmdSetModes.Synchronous) == MTBCmdSetModes.Synchronous)
            {
                modeByte |= 0x04;
            }

            if ((mode & MTBCmdSetModes.Limit) == MTBCmdSetModes.Limit)
            {
                modeByte |= 0x08;
            }

            return modeByte;
        }

        /// <summary>
        /// sets the SW-Limit for the axis in the mic
        /// 12 June 2006
        /// </summary>
        /// <param name="upper">is the limit an upper sw limit?</param>
        /// <param name="limit">the new limit</param>
        /// <returns>true, if the limit could be set; false, if the set failed...</returns>
        protected override bool SetSWLimitCmd(bool upper, int limit)
        {
            // Soft limits cannot be written on this axis; they are only read from the hardware.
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

        /// <summary>
        /// Serialised with CalibrateCmd so a conversion never uses an offset that is halfway
        /// through being replaced.
        /// </summary>
        public override int UseOffset(int originalValue, MTBCtrlContinual.UseOffsetReturn returnType)
        {
            int ret = originalValue;

            lock (m_LockObject)
            {
                ret = base.UseOffset(originalValue, returnType);
            }

            return ret;
        }

        public override bool MoveCmd(int speed)
        {
            //
            // Stop the Z-Scanner
            //
            if (m_DefiniteFocus != null)
            {
                // The stabiliser must be stopped before a focus move, or it would keep correcting
                // Z against the commanded motion.
                m_DefiniteFocus.StopCmd(MTBCmdSetModes.Absolute, 2000);
            }

            return base.MoveCmd(speed);
        }

        public override bool MoveCmdRaw(int speed)
        {
            //
            // Stop the Z-Scanner
            //
            if (m_DefiniteFocus != null)
            {
                m_DefiniteFocus.StopCmd(MTBCmdSetModes.Absolute, 2000);
            }

            return base.MoveCmdRaw(speed);
        }

        /// <summary>
        /// A new target also counts as a focus move, so the stabiliser is stopped here too.
        /// </summary>
        public override void OnTargetPositionChanged(int targetPosition)
        {
            //
            // Stop the Z-Scanner
            //
            if (m_DefiniteFocus != null)
            {
                m_DefiniteFocus.StopCmd(MTBCmdSetModes.Absolute, 2000);
            }

            base.OnTargetPositionChanged(targetPosition);
        }

        public override bool StopCmd(bool synchronous)
        {
            if (m_Disposing)
                return true;

            else
                return base.StopCmd(synchronous);
        }

        /// <summary>
        /// Returns false if a calibration is already in progress. With a null argument the current
        /// position becomes the new zero.
        /// </summary>
        internal bool CalibrateCmd(int? calibrationOffset)
        {
            if (Interlocked.Exchange(ref m_Calibrating, 1) == 1)
                return false;

            lock (m_LockObject)
            {
                // The old offset is removed from all stored positions before the new one is
                // applied, so the offsets never add up. Example: old offset 100 and position 500
                // give a new offset of 500, not 600.
                UpdateAllPositions(-m_PositionOffset, false);
                m_PositionOffset = calibrationOffset ?? m_Position;
                UpdateAllPositions(m_PositionOffset, true);
            }

            Interlocked.Exchange(ref m_Calibrating, 0);

            // Set before listeners are notified, so handlers see the new calibration mode.
            m_CalibrationMode = MTBCalibrationModes.PrivateAlgorithmic;
            OnCalibrationChanged(MTBCalibrationModes.PrivateAlgorithmic);
            return true;
        }

        #region Properties

        public IMTBFocusMapping Mapping
        {
            get { return m_Mapping; }
        }

        #endregion

        #region private members

        private MTBFocusMapping m_Mapping;

        #endregion

        #region Dispose

        /// <summary>
        /// The flag is set before base disposal so any StopCmd triggered during teardown becomes a
        /// no-op.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            m_Disposing = true;

            base.Dispose(disposing);
        }

        #endregion

    }
}
