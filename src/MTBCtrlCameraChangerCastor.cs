/*
 * Moves a mirror changer, then puts the live cell scanner's stage and focus back where they were,
 * shifted by the stored parfocal and parcentral differences between the old and new changer
 * positions. OnTargetPositionChanged takes a snapshot: the prior position, the scanner focus mode,
 * the focus position, and whether the scanner stage value was between 32 and 87.
 * OnSetPositionCompleted reads that snapshot to correct the stage, the focus and the correction
 * offsets. SetPositionCmd runs a move either on the caller's thread or on a pool thread reserved
 * in the constructor, and each move first stops the focus stabilizer if one was found. Init
 * resolves the collaborating components, so it must run before a target position is reported.
 */
using System.Collections.Generic;
using System.Threading;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.Can29;
using MTBKernel.Components;
using CZCANSRVLib;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBCtrlCameraChangerCastor : MTBCtrlCan29StandAloneChanger, IMTBMirrorChanger
    {
        /// <summary>
        /// These references are filled in Init from the device root and are used by the move and
        /// completion handlers.
        /// </summary>
        private MTBCtrlMicroscopeManagerCastor m_MicroscopeManager;
        private MTBCtrlFocusCastor m_Focus;
        private MTBCtrlStageAxisCastor m_XAxis, m_YAxis;
        private MTBCtrlLiveCellScannerCastor m_Scanner;
        private MTBCtrlFocusStabilizerLiveCellScanner m_DefiniteFocus;

        /// <summary>
        /// Position that was in effect when the latest target arrived. It supplies the "old" part
        /// of the parfocal/parcentral key.
        /// </summary>
        private int m_LastPosition;
        private int m_SetPositionThreadID;
        /// <summary>
        /// Snapshot written in OnTargetPositionChanged and read in OnSetPositionCompleted. A later
        /// target change overwrites it before it is used.
        /// </summary>
        private MTBLiveCellScannerFocusPosition m_ScannerFocusPosToRestore;
        private int m_FocusPosToRestore;
        private bool m_StageWasOnScanPosition;

        public MTBCtrlCameraChangerCastor(MTBCtrlDevice device)
            : base(device)
        {
            m_BaseCan29StandAloneComponent.MultipleClientMonitoring = MTBCtrlCan29StandAloneChangerComponent.MultipleClientMonitoringType.StopMonitoring;

            // Reserves one pool thread for asynchronous moves. The lambda receives the object[]
            // that SetPositionCmd builds.
            m_SetPositionThreadID = MTBThreadPool.RequestThread(new WaitCallback(p => SetPositionCmdAsync(p)));
        }

        /// <summary>
        /// Runs the move on whichever thread calls it. It stops the focus stabilizer synchronously
        /// with a 2000 timeout, but only if Init found one, and then does the base positioning.
        /// param must be object[]{int position, MTBCmdSetModes mode, int timeout} in that order, or
        /// the casts throw.
        /// </summary>
        private bool SetPositionCmdAsync(object param)
        {
            int position = (int)((object[])param)[0];
            MTBCmdSetModes mode = (MTBCmdSetModes)((object[])param)[1];
            int timeout = (int)((object[])param)[2];
            if (m_DefiniteFocus != null)
            {
                m_DefiniteFocus.StopCmd(MTBCmdSetModes.Synchronous, 2000);
            }
            return base.SetPositionCmd(position, mode, timeout);
        }

        public override void Init()
        {
            base.Init();
            // Each lookup is cast to a concrete type, so a component of another type makes Init
            // throw. The stage is looked up once per axis.
            m_MicroscopeManager = (MTBCtrlMicroscopeManagerCastor)Device.Root.GetComponentFullConfig("MTBMicroscopeManager");
            m_Focus = (MTBCtrlFocusCastor)Device.Root.GetComponentFullConfig("MTBFocus");
            m_XAxis = (MTBCtrlStageAxisCastor)((MTBCtrlStageCastor)Device.Root.GetComponentFullConfig("MTBStage")).XAxis;
            m_YAxis = (MTBCtrlStageAxisCastor)((MTBCtrlStageCastor)Device.Root.GetComponentFullConfig("MTBStage")).YAxis;
            m_Scanner = (MTBCtrlLiveCellScannerCastor)Device.Root.GetComponentFullConfig("MTBLiveCellScanner");
            m_DefiniteFocus = (MTBCtrlFocusStabilizerLiveCellScanner)Device.Root.GetComponentFullConfig("MTBFocusStabilizerLiveCellScanner");
        }

        protected override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            // The argument order here must match the indexes read back in SetPositionCmdAsync.
            object[] param = new object[] { position, mode, timeout };

            // With Synchronous the command runs on the caller's thread and returns its result;
            // otherwise it is queued on the reserved thread and completion is reported later.
            if ((mode & MTBCmdSetModes.Synchronous) == MTBCmdSetModes.Synchronous)
            {
                return SetPositionCmdAsync(param);
            }
            else
            {
                // start thread to set changer position
                MTBThreadPool.StartThread(m_SetPositionThreadID, param);
            }

            // ok signal will be returned later outside this method when command has finished
            return true;
        }

        public override void OnTargetPositionChanged(short targetPosition)
        {
            // Read before the base handler runs, so it keeps the position that held when the new
            // target came in.
            m_LastPosition = m_Position;
            base.OnTargetPositionChanged(targetPosition);

            ((MTBCtrlBase)m_Scanner).WaitReady(20000);

            // remember slide scanner positions
            m_ScannerFocusPosToRestore = m_Scanner.FocusPosition;
            m_FocusPosToRestore = ((MTBCtrlContinual)m_Focus).Position;
            // Inclusive range test on the scanner stage value. The same test is repeated after the
            // move, and stage and focus are corrected only when both results are true.
            m_StageWasOnScanPosition = ((int)m_Scanner.StagePosition) >= 32 && ((int)m_Scanner.StagePosition) <= 87;
        }

        /// <summary>
        /// Early exits: an old application version, a failed move or position 0 go straight to base
        /// completion. A component that is not busy, or process IDs requested for this client,
        /// return with no base completion at all.
        /// </summary>
        protected override void OnSetPositionCompleted(bool success)
        {
            // set slide scanner and stage positions to restore

            if (((MTBCtrlComponent)m_MicroscopeManager).Device.ApplicationVersion < 0.041f)
            {
                // version < V4.1
                base.OnSetPositionCompleted(success);
                return;
            }

            if (!success || m_Position == 0)
            {
                base.OnSetPositionCompleted(success);
                return;
            }

            if ((IsBusyState & BusyState.Busy) != BusyState.Busy)
            {
                return;
            }

            if (((MTBCtrlCanPortDevice)m_Device).CanProcIDs.RequestedForClient(m_ID))
            {
                return;
            }

            // get Parfocal and Parcentral-values for actual and last configuration//
			Dictionary<MTBParfocalParcentralValues.ValuesKey, int[]> values = null;
			// Each values entry is an int[3]. As used below, index 0 is the focus (parfocal)
			// value, and indexes 1 and 2 are the X and Y (parcentral) values.
			MTBParfocalParcentralValues.ValuesKey key = null;
			MTBParfocalParcentralValues.ValuesKey lastKey = null;
			if(m_MicroscopeManager.ParfocalParcentralValues != null)
			{
				int objPos = 0;
				MTBCtrlChanger objectives = (MTBCtrlChanger)m_Device.Root.GetComponentFullConfig("MTBObjectiveChanger");
				if(objectives != null)
				{
					objPos = objectives.Position;
				}
				int optoPos = 0;
				MTBCtrlChanger optovars = (MTBCtrlChanger)m_Device.Root.GetComponentFullConfig("MTBOptovarChanger");
				if(optovars != null)
				{
					optoPos = optovars.Position;
				}

				// Keys are built only when the old position, the objective position and the
				// optovar position are all positive. A missing objective or optovar changer leaves
				// its position at 0, so no table lookup happens and values stays null.
				if (m_LastPosition > 0 && objPos > 0 && optoPos > 0)
				{
					values = m_MicroscopeManager.ParfocalParcentralValues.Values;
					key = new MTBParfocalParcentralValues.ValuesKey(objPos, optoPos, m_Position);
					lastKey = new MTBParfocalParcentralValues.ValuesKey(objPos, optoPos, m_LastPosition);
				}
			}
			// check on stage position
			bool stageOnScanPos = ((int)m_Scanner.StagePosition) >= 32 && ((int)m_Scanner.StagePosition) <= 87;

			// set stage and parcentral if were on scanposition before change
			if (m_StageWasOnScanPosition && stageOnScanPos)
            {
                // stage position correction
                int newX = m_XAxis.UseOffset(m_XAxis.Position, MTBCtrlContinual.UseOffsetReturn.Absolute);
                int newY = m_YAxis.UseOffset(m_YAxis.Position, MTBCtrlContinual.UseOffsetReturn.Absolute);

                // with parcentral
                if (m_MicroscopeManager.HasParcentralCorrection && (m_MicroscopeManager.ParcentralCorrectionOnOff == MTBOnOff.On))
                {
					if(values != null && key != null && lastKey != null)
					{
						// Example: X 10000, new parcentral 40, old parcentral 15 gives 10000 + 40
						// - 15 = 10025.
						newX = newX + values[key][1] - values[lastKey][1];  //difference new parcentral - old parcentral
						newY = newY + values[key][2] - values[lastKey][2];	//difference new parcentral - old parcentral
					}
                }

                // The adjusted values go back through the FromHardware mode. The move then reuses
                // the scanner's current stage position value, synchronously, with a 2000 timeout.
                newX = m_XAxis.UseOffset(newX, MTBCtrlContinual.UseOffsetReturn.FromHardware);
                newY = m_YAxis.UseOffset(newY, MTBCtrlContinual.UseOffsetReturn.FromHardware);

                // move scanner stage to expected position
                m_Scanner.SetStagePositionCmd(m_Scanner.StagePosition, newX, newY, MTBCmdSetModes.Synchronous, 2000, false);
            }

            // move focus to restored position
            int? newFocusPos = null;
            // Focus is recomputed only in Plane mode with the stage in range both before and after
            // the move. Otherwise newFocusPos stays null and is passed on as null.
            if (m_ScannerFocusPosToRestore == MTBLiveCellScannerFocusPosition.Plane && m_StageWasOnScanPosition && stageOnScanPos)
            {
                // focus position correction
                newFocusPos = m_Focus.UseOffset(m_FocusPosToRestore, MTBCtrlContinual.UseOffsetReturn.Absolute);

                // with parfocal
                if (m_MicroscopeManager.HasParfocalCorrection && (m_MicroscopeManager.ParfocalCorrection == MTBOnOff.On))
                {
					if(values != null && key != null && lastKey != null)
					{
						// Example: focus 5000, new parfocal 12, old parfocal 7 gives 5005.
						newFocusPos = newFocusPos + values[key][0] - values[lastKey][0];	//difference new parfocal - old parfocal
					}
				}

                newFocusPos = m_Focus.UseOffset(newFocusPos.Value, MTBCtrlContinual.UseOffsetReturn.FromHardware);
            }

            // restore focus position
            if (m_ScannerFocusPosToRestore != MTBLiveCellScannerFocusPosition.LiveImaging)
            {
                // Skipped for the LiveImaging mode. This is synchronous with a 30000 timeout.
                m_Scanner.SetFocusPositionCmd(m_ScannerFocusPosToRestore, newFocusPos, MTBCmdSetModes.Synchronous, 30000);
            }

            // set new parfocal offset depending on silent mode
            if (m_MicroscopeManager.HasParfocalCorrection && (m_MicroscopeManager.ParfocalCorrection == MTBOnOff.On)
                && m_MicroscopeManager.HasParfocalCorrectionSilentMode && (m_MicroscopeManager.ParfocalCorrectionSilentModeOnOff == MTBOnOff.On)
                && values != null && key != null && lastKey != null)
            {
                // In silent mode the focus gets the new and old table values. Otherwise the
                // current offset is applied again with a null old value. This step runs even when
                // the stage and focus corrections above were skipped.
                m_Focus.SetNewCorrectionOffset(values[key][0], values[lastKey][0]);
            }
            else
            {
                m_Focus.SetNewCorrectionOffset(m_Focus.CorrectionOffset, null);
            }

            // set new parcentral offsets depending on silent mode
            if (m_MicroscopeManager.HasParcentralCorrection && (m_MicroscopeManager.ParcentralCorrectionOnOff == MTBOnOff.On)
                && m_MicroscopeManager.HasParcentralCorrectionSilentMode && (m_MicroscopeManager.ParcentralCorrectionSilentModeOnOff == MTBOnOff.On)
                && values != null && key != null && lastKey != null)
            {
                // Same rule per axis: index 1 is for X and index 2 for Y.
                m_XAxis.SetNewCorrectionOffset(values[key][1], values[lastKey][1]);
                m_YAxis.SetNewCorrectionOffset(values[key][2], values[lastKey][2]);
            }
            else
            {
                m_XAxis.SetNewCorrectionOffset(m_XAxis.CorrectionOffset, null);
                m_YAxis.SetNewCorrectionOffset(m_YAxis.CorrectionOffset, null);
            }
            // Base completion runs last, after the synchronous stage and focus commands above have
            // returned.
            base.OnSetPositionCompleted(success);
        }
    }
}
