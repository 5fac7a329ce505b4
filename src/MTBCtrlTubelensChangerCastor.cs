using System;
using System.Collections.Generic;
using System.Threading;
using MTB.Api.DeviceHelpers;
using ZENLELIO.MTB.Api;
using MTB.Tools;

namespace ZENLELIO.MTB.MicControl
{

    // MTBCtrlTubelensChanger

    /// <summary>Represents the changer for a tubelens.</summary>
    public class MTBCtrlTubelensChangerCastor : MTBCtrlCan29StandAloneChanger, IMTBOptovarChanger
    {

        #region private attributes

        /// <summary>Reference to microscope manager for parfocality values.</summary>
        private MTBCtrlMicroscopeManagerCastor m_MicroscopeManager;

        /// <summary>Reference to focus.</summary>
        private MTBCtrlFocusCastor m_Focus;

        /// <summary>Reference to x axis.</summary>
        private MTBCtrlStageAxisCastor m_XAxis;

        /// <summary>Reference to y axis.</summary>
        private MTBCtrlStageAxisCastor m_YAxis;

        /// <summary>Reference to scanner.</summary>
        private MTBCtrlLiveCellScannerCastor m_Scanner;

        /// <summary>Reference to aperture changer.</summary>
        private MTBCtrlApertureChangerCastor m_ApertureChanger;

        /// <summary>Reference to DAF.</summary>
        private MTBCtrlFocusStabilizerLiveCellScanner m_DefiniteFocus;

        /// <summary>Reference Aperture.</summary>
        private MTBCtrlTLApertureStopCastor m_TLAperture;

        /// <summary>Reference to objective changer.</summary>
        private MTBCtrlObjectiveChangerCastor m_ObjectiveChanger;

		/// <summary>Last position for calculation of corrections.</summary>
		private int m_LastPosition;


        /// <summary>Thread ID for asynccmd.</summary>
        private int m_SetPositionThreadID;

        /// <summary>Position to restore on scanner after changing the Tubelens.</summary>
        private MTBLiveCellScannerFocusPosition m_ScannerFocusPosToRestore;

        /// <summary>Position to restore on focus after changing the Tubelens.</summary>
        private int m_FocusPosToRestore;

        /// <summary>Flags that stage was on scan position</summary>
        private bool m_StageWasOnScanPosition;

        #endregion

        #region constructors/destructor

        /// <summary>Constructs a new instance.</summary>
        /// <param name="device">Device this changer belongs to.</param>
        public MTBCtrlTubelensChangerCastor(MTBCtrlDevice device) : 
			base(device)
        {
            // Several clients monitoring this changer share one combined monitor.
            m_BaseCan29StandAloneComponent.MultipleClientMonitoring = MTBCtrlCan29StandAloneChangerComponent.MultipleClientMonitoringType.CombineMonitor;

            // One pooled thread is reserved at construction; every asynchronous SetPositionCmd
            // reuses it.
            m_SetPositionThreadID = MTBThreadPool.RequestThread(new WaitCallback(p => SetPositionCmdAsync(p)));
        }
        #endregion

        #region private methods

        /// <summary>Is called from SetPositioncmd() in a thread context</summary>
        /// <param name="param"> Contains position, command set mode and timeout.</param>
        private bool SetPositionCmdAsync(Object param)
        {            
            // param must be an object[] holding {int position, MTBCmdSetModes mode, int timeout},
            // as built in SetPositionCmd.
            int position = (int)((object[])param)[0];
            MTBCmdSetModes mode = (MTBCmdSetModes)((object[])param)[1];
            int timeout = (int)((object[])param)[2];

            // if defFocus is running it must be aborted because changers are not allowed while defFocus is running (could cause a segement fault).
            if (m_DefiniteFocus != null)
                m_DefiniteFocus.StopCmd(MTBCmdSetModes.Synchronous, 2000); // because there is no changer interface for defFocus (yet), we send the stop cmd directly

            // now we can process the request
            return base.SetPositionCmd(position, mode, timeout);
        }
        #endregion

        #region methods

        /// <summary>Converts a position value.</summary>
        /// <param name="position">Position to convert.</param>
        /// <param name="toMTB">True converts a device position to a MTB position, otherwise the other way round.</param>
        /// <returns>The converted position.</returns>
        protected override int ConvertPosition(int position, bool toMTB)
        {
            // Remarks:
            // Conversion from MTB conform coding to device internal values and back
            // The device has standard values 1..6, but the positions
            // 1 + 2 are equal, 3 + 4 are equal and 5 + 6 are equal

            if (position == 0)
                return 0;

            // Device positions pair up to changer positions: 1 and 2 give 1, 3 and 4 give 2, 5 and
            // 6 give 3. Going back, changer position n maps to device position 2n. Values outside
            // these ranges pass through unchanged.
            int retVal = position;
            if (toMTB)
            {
                switch (retVal)
                {
                    case 1:
                    case 2:
                        retVal = 1;
                        break;
                    case 3:
                    case 4:
                        retVal = 2;
                        break;
                    case 5:
                    case 6:
                        retVal = 3;
                        break;
                }
            }
            else
            {
                switch (retVal)
                {
                    case 1:
                        retVal = 2;
                        break;
                    case 2:
                        retVal = 4;
                        break;
                    case 3:
                        retVal = 6;
                        break;
                }
            }
            return retVal;
        }

        #endregion // methods

        #region IMTBChanger methods

		#region public

        /// <summary>Initializes the changer.</summary>
		public override void Init()
		{
			// Components that are not configured may be null; the aperture changer and TL aperture
			// are null-checked, but m_Focus, the stage axes, the scanner and the microscope
			// manager are used without a check.
			base.Init();
			m_MicroscopeManager = (MTBCtrlMicroscopeManagerCastor)Device.Root.GetComponentFullConfig("MTBMicroscopeManager");
			m_Focus = (MTBCtrlFocusCastor)Device.Root.GetComponentFullConfig("MTBFocus");
			m_XAxis = (MTBCtrlStageAxisCastor)((MTBCtrlStageCastor)Device.Root.GetComponentFullConfig("MTBStage")).XAxis;
			m_YAxis = (MTBCtrlStageAxisCastor)((MTBCtrlStageCastor)Device.Root.GetComponentFullConfig("MTBStage")).YAxis;
			m_Scanner = (MTBCtrlLiveCellScannerCastor)Device.Root.GetComponentFullConfig("MTBLiveCellScanner");
			m_ApertureChanger = (MTBCtrlApertureChangerCastor)Device.Root.GetComponentFullConfig("MTBRLApertureStopChanger");
			m_DefiniteFocus = (MTBCtrlFocusStabilizerLiveCellScanner)Device.Root.GetComponentFullConfig("MTBFocusStabilizerLiveCellScanner");
			m_TLAperture = (MTBCtrlTLApertureStopCastor)Device.Root.GetComponentFullConfig("MTBTLApertureStop");
			m_ObjectiveChanger = (MTBCtrlObjectiveChangerCastor)Device.Root.GetComponentFullConfig("MTBObjectiveChanger");
		}

		/// <summary>Initializes the change only.</summary>
		public override bool InitFromHardware()
		{
			short temp = m_MaxPosition;
			// Raised to the six device positions only while reading the hardware, then restored.
			m_MaxPosition = 6; // because its fixed for tubelens changer
			bool result = base.InitFromHardware();
			m_MaxPosition = temp;
			return result;
		}

		/// <summary>Finishes an initialization.</summary>
		public override bool FinishInitialization()
		{
			// because actual aperture calculation is based on magnification and numeric aperture of objective and tubelens,
			// at last the aperture must be recalculated because the tubelens setting is unkown on objective change before.
			if(m_ApertureChanger != null)
				m_ApertureChanger.SetApertureRelatedPosition(null, null);

			// if half pupil is mounted set correct magnification factor in aperture lens calculation
			if (m_TLAperture != null)
				m_TLAperture.SetMagnificationRelatedPosition(null, null, null);
			// Aperture values are recalculated before the base finishes, because at this point
			// both the objective and the tube lens positions are known.
			return base.FinishInitialization();
		}
		#endregion

		#region public overridden methods
        /// <summary>Sends an asynchronous position change to a changer. This is protected so it can be called by completion.</summary>
        /// <param name="position">New position.</param>
        /// <param name="mode">Behavior of method while executing.</param>
        /// <param name="timeout">Timeout of command in ms, -1 is infinite.</param>
        /// <returns>True if sending was successful, false otherwise.</returns>
        protected override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            // if changer or objchanger is busy wait for background finish
			if (this.IsBusy || m_ObjectiveChanger != null && m_ObjectiveChanger.IsBusy)
				return false; // because new request is not processable (try later)

            // The order here must match the unpacking in SetPositionCmdAsync.
            object[] param = { position , mode , timeout};

			// Only the Synchronous flag is tested; any other mode runs on the reserved pool
			// thread.
			if((MTBCmdSetModes.Synchronous & mode) == MTBCmdSetModes.Synchronous)
				// process synchronously
				return this.SetPositionCmdAsync(param);
			else
				// proceed the commands asynchronous on a MTBThread
				MTBThreadPool.StartThread(m_SetPositionThreadID, param);

            // An asynchronous command returns true once it is dispatched, not when the move
            // completes.
            return true;
        }
		#endregion

		#region protected overriden
		/// <summary>Called when target position changed for update of reference l.</summary>
		/// <param name="targetPosition">New target position.</param>
		public override void OnTargetPositionChanged(short targetPosition)
		{
			// The current position is captured before the base updates it, so
			// OnSetPositionCompleted can compute corrections from the old tube lens to the new
			// one.
			m_LastPosition = m_Position;
			base.OnTargetPositionChanged(targetPosition);
			// if changing optical aperture is installed set new value for actual setting
			if (m_ApertureChanger != null)
				m_ApertureChanger.SetApertureRelatedPosition(null, (short?)targetPosition);
			// if half pupil is mounted set correct magnification factor in aperture lens calculation
			if (m_TLAperture != null)
				m_TLAperture.SetMagnificationRelatedPosition(null, null, (short?)targetPosition);

			// we need a save opportunity to synchronize with background threads!,
			// so we must wait until scanner is ready (limit to 20 s)
			m_Scanner.WaitReady(20000); // because we want to start a new command
			// save scanner and focus position for restoring it after changing
			m_ScannerFocusPosToRestore = m_Scanner.FocusPosition;
			// Scanner and focus state are captured before the move starts, so
			// OnSetPositionCompleted can restore them afterwards.
			m_FocusPosToRestore = m_Focus.Position;
			// remember whether stage is on scan position
			m_StageWasOnScanPosition = (int)m_Scanner.StagePosition >= 32 && (int)m_Scanner.StagePosition <= (32 + 55);
		}

		/// <summary>
		/// Updates tube lens and total magnification and total aperture for a newly reported
		/// position; a negative position updates nothing beyond the base.
		/// </summary>
		public override void OnPositionChanged(int nPosition)
		{
			// important to check changer positions,
			// because we don't want to send multiple times the changer interface messages
			if(nPosition == m_Position)
				return;
			
			// process base
			base.OnPositionChanged(nPosition);

			// if valid calculate aperture and total magnification and update reference values,
			// this will call magnification share messages if initialized or changed
			if (nPosition >= 0)
			{
				// Position 0, or a non-optovar element, counts as magnification 1.
				double oldMag = 1;
				double opMag = 1;

				// we must synchronize TL and OB changer here, so calculation should be threadsafe
				lock (MagnificationParametersSynchronizer)
				{
					// The old tube lens factor is divided out so the objective's part of the total
					// survives; changing from 1.0x to 1.6x turns a total of 10 into 16. This
					// assumes oldMag is never 0.
					oldMag = m_MagnificationParameters.TubelensMagnification;
					if ((nPosition > 0) && (m_Elements[nPosition - 1] is MTBCtrlOptovar))
						opMag = ((MTBCtrlOptovar)m_Elements[nPosition - 1]).Magnification;

					//total magnification is calculated already (e.g. by objchanger), so use it and correct factor depenpendent on changer position
					double totalMag = m_MagnificationParameters.TotalMagnification / oldMag * opMag;
					m_MagnificationParameters.TotalMagnification = totalMag;
					m_MagnificationParameters.TubelensMagnification = opMag;

					// The aperture is only recalculated once an objective magnification is known.
					if (m_MagnificationParameters.ObjectiveMagnification > 0)
					{
						m_MagnificationParameters.TotalAperture = ApertureLookup.GetTotalAperture(m_MagnificationParameters.ObjectiveMagnification,
																								   m_MagnificationParameters.ObjectiveNumericalAperture,
																								   opMag);
					}

					base.UpdateTotalMagnification(m_MagnificationParameters);
				}
			}
		}

		/// <summary>Gets called when a set position command has completed.</summary>
		/// <param name="success">True if the set position command was successful.</param>
		protected override void OnSetPositionCompleted(bool success){
			// ignore wrong operations
			if(!success || m_Position == 0)
			{
				// A failed move or an undefined position skips every restore and correction step.
				base.OnSetPositionCompleted(success);
				return;
			}

			// ignore events that occur asynchronous late
		    if((this.IsBusyState & BusyState.Busy) != BusyState.Busy)
		        return;

			// Don't call auto actions if told not to
			if(((MTBCtrlCanPortDevice)m_Device).CanProcIDs.RequestedForClient(m_ID))
			{
				// Positions requested on behalf of a client skip the automatic stage and focus
				// restore; the base completion is not called in this case.
				return;
			}

			// get parfocal or parcentral corrections or abort
			Dictionary<MTBParfocalParcentralValues.ValuesKey, int[]> correctionData = null;
			// The keys stay null unless both the last and the current objective positions are
			// known, and, on newer firmware, the camera port position too. Each correction below
			// requires all three values.
			MTBParfocalParcentralValues.ValuesKey oldPos = null;
			MTBParfocalParcentralValues.ValuesKey newPos = null;
			if (m_MicroscopeManager.ParfocalParcentralValues != null)
			{
				int objPos = 0;
				// at this time objective changer is already positioned, so get the actual pos
				MTBCtrlChanger objChanger = null;
				if((objChanger = (MTBCtrlChanger)m_Device.Root.GetComponentFullConfig("MTBObjectiveChanger")) != null)
					objPos = objChanger.Position;
				int cporPos = 0;
				// camera port changer
				if ((m_MicroscopeManager.Device.ApplicationVersion > MTBHardware.ApplVersion_0_04))
				{
					MTBCtrlChanger cporChanger = null;
					if((cporChanger = (MTBCtrlChanger)m_Device.Root.GetComponentFullConfig("MTBCameraPortChanger")) != null)
					    cporPos = cporChanger.Position;
				}
				// need a last position
				if (m_LastPosition > 0 && objPos > 0)
				{
					// On versions after 0.04 the correction table is keyed by objective, tube lens
					// and camera port; older versions have no camera port in the key.
					correctionData = m_MicroscopeManager.ParfocalParcentralValues.Values;
					if (m_MicroscopeManager.Device.ApplicationVersion > MTBHardware.ApplVersion_0_04)
					{
						if (cporPos > 0)
						{
							oldPos = new MTBParfocalParcentralValues.ValuesKey(objPos, m_LastPosition, cporPos);
							newPos = new MTBParfocalParcentralValues.ValuesKey(objPos, m_Position, cporPos);
						}
					}
					else
					{
						oldPos = new MTBParfocalParcentralValues.ValuesKey(objPos, m_LastPosition);
						newPos = new MTBParfocalParcentralValues.ValuesKey(objPos, m_Position);
					}
				}
			}

			// handle x and y
			bool stageOnScanPos = (int)m_Scanner.StagePosition >= 32 && (int)m_Scanner.StagePosition <= (32 + 55);
			// check stage was already on scan position before the changer set and is still there
			if (m_StageWasOnScanPosition && stageOnScanPos)
			{
				// Positions are converted to screen coordinates, shifted by the difference of the
				// parcentral corrections, then converted back to absolute values. For example,
				// corrections x = 10 before and 25 after move the stage by +15.
				int xPos = m_XAxis.UseOffset(m_XAxis.Position, MTBCtrlContinual.UseOffsetReturn.FromHardware);
				int yPos = m_YAxis.UseOffset(m_YAxis.Position, MTBCtrlContinual.UseOffsetReturn.FromHardware);

				if (m_MicroscopeManager.HasParcentralCorrection && 
					m_MicroscopeManager.ParcentralCorrectionOnOff == MTBOnOff.On &&
					correctionData != null && oldPos != null && newPos != null)
				{
					// calculate x and y to move to with correction for parcentral
					xPos += correctionData[newPos][1] - correctionData[oldPos][1]; // x
					// Index 0 is focus, 1 is x and 2 is y in each correction entry.
					yPos += correctionData[newPos][2] - correctionData[oldPos][2]; // y
				}

				xPos = m_XAxis.UseOffset(xPos, MTBCtrlContinual.UseOffsetReturn.Absolute);
				yPos = m_YAxis.UseOffset(yPos, MTBCtrlContinual.UseOffsetReturn.Absolute);

				// move back to stored saved position
				m_Scanner.SetStagePositionCmd(m_Scanner.StagePosition, (Int32?)xPos, (Int32?)yPos, MTBCmdSetModes.Synchronous, 2000, false);
			}

			// handle focus
			Int32? focusOffset = null;
			// check stage was already on scan position before the changer set and is still there
			if (m_ScannerFocusPosToRestore == MTBLiveCellScannerFocusPosition.CameraPort && 
				m_StageWasOnScanPosition && stageOnScanPos)
			{
				// The focus is restored only for the camera-port focus position and only when the
				// stage stayed on its scan position. Otherwise focusOffset stays null.
				focusOffset = m_Focus.UseOffset(m_FocusPosToRestore, MTBCtrlContinual.UseOffsetReturn.FromHardware);
				if (m_MicroscopeManager.HasParfocalCorrection &&
					m_MicroscopeManager.ParfocalCorrection == MTBOnOff.On &&
					correctionData != null && oldPos != null && newPos != null)
				{
					// calculate offset to move to with correction for parfocal
					focusOffset = focusOffset + ( correctionData[newPos][0] - correctionData[oldPos][0]); // focus
				}
				// focusOffset is non-null here because it was assigned above.
				focusOffset = m_Focus.UseOffset(focusOffset.Value, MTBCtrlContinual.UseOffsetReturn.Absolute);
			}

			// call only by sets != FocusPosition
			if (m_ScannerFocusPosToRestore != MTBLiveCellScannerFocusPosition.None)
			{
				// move back to stored saved position
				m_Scanner.SetFocusPositionCmd(m_ScannerFocusPosToRestore, focusOffset,
											  MTBCmdSetModes.Synchronous, 30000);
			}

			// now handle focus correction offset
			if (m_MicroscopeManager.HasParfocalCorrection
				&& m_MicroscopeManager.ParfocalCorrection == MTBOnOff.On
				&& m_MicroscopeManager.HasParfocalCorrectionSilentMode
				&& m_MicroscopeManager.ParfocalCorrectionSilentModeOnOff == MTBOnOff.On
				&& correctionData != null && oldPos != null && newPos != null)
			{
				// set new offset.
				m_Focus.SetNewCorrectionOffset(correctionData[newPos][0], correctionData[oldPos][0]); // focus
			}
			else
				m_Focus.SetNewCorrectionOffset(m_Focus.CorrectionOffset, null); // focus

			// now handle parcentral corrections
			if (m_MicroscopeManager.HasParcentralCorrection &&
				m_MicroscopeManager.ParcentralCorrectionOnOff == MTBOnOff.On
				&& m_MicroscopeManager.HasParcentralCorrectionSilentMode
				&& m_MicroscopeManager.ParcentralCorrectionSilentModeOnOff == MTBOnOff.On
				&& correctionData != null && oldPos != null && newPos != null)
			{
				// set new offset.                       
				m_XAxis.SetNewCorrectionOffset(correctionData[newPos][1], correctionData[oldPos][1]); // x
				// In silent mode the correction is applied as an axis offset instead of a move;
				// otherwise the current offset is re-applied unchanged.
				m_YAxis.SetNewCorrectionOffset(correctionData[newPos][2], correctionData[oldPos][2]); // y
			}
			else
			{
				m_XAxis.SetNewCorrectionOffset(m_XAxis.CorrectionOffset, null); // x
				m_YAxis.SetNewCorrectionOffset(m_YAxis.CorrectionOffset, null); // y
			}

			// wait until optovarchanger done on left nosepiece
			if (m_ApertureChanger != null)
				m_ApertureChanger.WaitReady(1000); // limit to 1 seconds

			// Waiting for the aperture changer is limited to one second; the result of the wait is
			// ignored.
			base.OnSetPositionCompleted(success);
		}

		/// <summary>Updates total magnification and aperture.</summary>
		/// <param name="magnParams">Actual magnification parameters.</param>
		public override void UpdateTotalMagnification(MagnificationParameters magnParams)
		{
			// Position 0, or a non-optovar element, leaves the total unchanged (factor 1).
			double mag = 1;
			// we must synchronize TL and OB changer here, so it should be threadsafe
			lock (MagnificationParametersSynchronizer)
			{
				if (m_Position > 0 && m_Elements[m_Position - 1] is MTBCtrlOptovar)
					mag = ((MTBCtrlOptovar)m_Elements[m_Position - 1]).Magnification;

				// The incoming total must not yet include the tube lens factor, because it is
				// multiplied here rather than replaced.
				magnParams.TotalMagnification *= mag;
				magnParams.TubelensMagnification = mag;

				if (magnParams.ObjectiveMagnification > 0)
				{
					magnParams.TotalAperture = ApertureLookup.GetTotalAperture(magnParams.ObjectiveMagnification,
																			   magnParams.ObjectiveNumericalAperture,
																			   mag);
				}
				base.UpdateTotalMagnification(magnParams);
			}
		}
		#endregion
        #endregion // IMTBChanger methods
    }
}
