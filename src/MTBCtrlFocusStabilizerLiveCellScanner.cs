/*
 * Drives a focus stabilizer over CAN by sending numbered command messages for the controller's CAN
 * id and decoding the device's replies and unsolicited messages in AnalyseMessage. Public methods
 * check accessibility and locking, convert user values (offsets in thousandths, focus limits
 * through the focus axis scales) and hand off to the protected ...Cmd methods. Those methods mark
 * the component busy, reset m_SettledEvent, send, and optionally wait. AnalyseMessage, reached
 * from both CAN receive callbacks, caches status, error, offset, bottom properties and completion
 * data in fields. It raises change events only when a value differs from its cache, and on
 * completion messages clears the busy state and sets m_SettledEvent. StartMonitoring and
 * InitFromHardware seed those caches from explicit reads, and the getters re-read the hardware
 * only when monitoring is off.
 */
using System;
using System.Collections;
using CZCANSRVLib;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Controller for objects of the <see cref="ZENLELIO.MTB.Api.IMTBFocusStabilizerLiveCellScanner"/> interface. 
    /// </summary>
    public class MTBCtrlFocusStabilizerLiveCellScanner : ZENLELIO.MTB.MicControl.MTBCtrlFocusStabilizer2Base, 
        ZENLELIO.MTB.Api.IMTBFocusStabilizerLiveCellScanner
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public MTBCtrlFocusStabilizerLiveCellScanner(MTBCtrlDevice device) : base(device)
        {
        }

        #region Protected members

        /// <summary>
        /// Cached bottom material and thickness as last read or reported.
        /// OnMTBBottomPropertiesChanged compares against these, so they are updated only after it
        /// has run.
        /// </summary>
        protected ZENLELIO.MTB.Api.MTBOpticalMaterial m_BottomMaterial;
        protected int m_BottomThickness;
        /// <summary>
        /// Last status word from the device, filled by the periodic status message or by
        /// ReadStatus; ProcessStatus tests bits 16, 32 and 64 of it.
        /// </summary>
        private ushort m_Status;
        /// <summary>
        /// Last error word from the device. AnalyseMessage overwrites it on every accepted
        /// completion message and on every periodic status message, and the synchronous command
        /// paths return false when it is non-zero after their wait.
        /// </summary>
        private ushort m_Error;
        /// <summary>
        /// True while Lock or Unlock is running, so that a lock-status message (class 7, sub-number
        /// 17) arriving during their device exchange is ignored instead of re-entering Lock or
        /// Unlock.
        /// </summary>
        private bool m_LockingChanging;
        /// <summary>
        /// Focus position offset in the device's integer units; public members divide by 1000, so
        /// 2500 here is reported as 2.5.
        /// </summary>
        protected int m_FocusPositionOffset;
        /// <summary>
        /// Mode belonging to m_FocusPositionOffset; OnMTBFocusPositionOffsetChanged compares the
        /// incoming pair against both fields.
        /// </summary>
        private ZENLELIO.MTB.Api.MTBOffsetMode m_FocusPositionOffsetMode;
        // Last returned data of the CompletionXXX
        private int m_CompletionOffset;
        /// <summary>
        /// Written only when the completion message is longer than five bytes; otherwise it keeps
        /// the mode from an earlier completion.
        /// </summary>
        private ZENLELIO.MTB.Api.MTBOffsetMode m_CompletionOffsetMode;

        /// <summary>
        /// Decodes one incoming CAN message. Byte 0 of the payload addresses the sub-device, so
        /// data fields start at index 1. Class 7 messages report changed values, update caches and
        /// fire events; class 9 messages complete a command sent by one of the ...Cmd methods and
        /// release waiters. Messages of any other class, or with an unlisted sub-number, fall
        /// through without effect.
        /// </summary>
        protected override void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, 
            short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            // The payload arrives as object; DBNull means no data, and both that and an empty
            // array end processing here, which also keeps the messageBytes[0] test below in range.
            byte[] messageBytes = null;
            if (message != System.DBNull.Value)
            {
                messageBytes = (byte[])message;
            }
            if ((messageBytes == null) || (messageBytes.Length == 0))
                return;

            // Only messages whose first byte is this controller's CAN id or 0, that come from the
            // node address of the owning CAN port device, that are normal messages and that carry
            // command number 179 are handled; everything else is dropped.
            if (!((((messageBytes[0] == m_CanID) || (messageBytes[0] == 0)) && // Diese Nachricht muss an unser Can-Device sein
                ((MTBCtrlCanPortDevice)m_Device).CanNodeAddress == sourceAddr) && ((msgType == CZCom_MessageType.msgNormal) && (cmdNr == 179))))
                return;

            switch (cmdClass)
            {
                // Class 7: messages carrying a value that changed on the device.
                case 7:
                    switch (cmdSubNr)
                    {
                        case 1:
                            // Sub-number 1: periodic stabilizing switched on or off; byte 1 is the
                            // on/off value and byte 2 the reason.
                            ZENLELIO.MTB.Api.MTBOnOff onOff = (ZENLELIO.MTB.Api.MTBOnOff)messageBytes[1];
                            ZENLELIO.MTB.Api.MTBFocusStabilizer2ResultType reason = (ZENLELIO.MTB.Api.MTBFocusStabilizer2ResultType)messageBytes[2];
                            // The handler runs before m_Reason and m_OnOff are overwritten, the
                            // same order used for the offset and bottom properties, whose handlers
                            // compare against the cached values.
                            OnMTBPeriodicallyOnOffChanged(onOff, reason);
                            m_Reason = reason;
                            m_OnOff = onOff;
                            return;
                        case 2:
                            // Sub-number 2: the offset starts at index 1 and byte 5 selects the
                            // mode, 0 meaning absolute and any other value relative.
                            int offset = MTBTool.ConvertCan29Long(messageBytes, 1);
                            ZENLELIO.MTB.Api.MTBOffsetMode offsetMode = messageBytes[5] == 0 ? ZENLELIO.MTB.Api.MTBOffsetMode.absolut : ZENLELIO.MTB.Api.MTBOffsetMode.relative;
                            // Must run before the cache update below:
                            // OnMTBFocusPositionOffsetChanged fires only when the new pair differs
                            // from m_FocusPositionOffset and m_FocusPositionOffsetMode, so
                            // updating first would suppress the event.
                            this.OnMTBFocusPositionOffsetChanged(offset, offsetMode);
                            m_FocusPositionOffset = offset;
                            m_FocusPositionOffsetMode = offsetMode;
                            return;
                        case 3:
                            // Sub-number 3: a stabilizing cycle finished. Byte 1 is the result,
                            // byte 2 the signal quality, and the focus position starts at index 3.
                            ZENLELIO.MTB.Api.MTBFocusStabilizer2ResultType result = (ZENLELIO.MTB.Api.MTBFocusStabilizer2ResultType)messageBytes[1];
                            byte signalQuality = messageBytes[2];
                            int focusPosition = MTBTool.ConvertCan29Long(messageBytes, 3);
                            ZENLELIO.MTB.Api.MTBExceptionCode exceptionCode = ZENLELIO.MTB.Api.MTBExceptionCode.Ok;
                            // The error word at index 7 is optional; a message of at most 8 bytes
                            // reports Ok. A non-zero code is mapped through GetMTBExceptionCode,
                            // whose message text is not used here.
                            if (messageBytes.Length >= 9)
                            {
                                ushort errorCode = MTBTool.ConvertCan29UShort(messageBytes, 7);
                                string errorMsg;
                                exceptionCode = GetMTBExceptionCode(errorCode, out errorMsg);
                            }

                // The raw position is corrected with the focus axis offset when a focus axis is
                // attached; without one the raw value is passed on, though
                // OnMTBStabilizingCycleFinished then raises no event.
                int scaledPos = focusPosition;
                if (m_Focus != null)
                {
                    scaledPos = m_Focus.UseOffset(focusPosition, MTBCtrlContinual.UseOffsetReturn.FromHardware);
                }
                this.OnMTBStabilizingCycleFinished(result, signalQuality, scaledPos, exceptionCode);
                            m_SignalQuality = signalQuality;
                            return;
                        case 4:
                            // Sub-number 4: the unsigned period starts at index 1.
                            uint period = MTBTool.ConvertCan29ULong(messageBytes, 1);
                            this.OnMTBPeriodChanged(period);
                            m_Period = period;
                            return;
                        case 12:
                            // From APPLCATION VERSION 0.04f
                            if (this.m_Device.ApplicationVersion >= 0.04f)
                            {
                                // Byte 1 is the material and the thickness starts at index 2; for
                                // older application versions the message is ignored and the cached
                                // values stay as they are.
                                ZENLELIO.MTB.Api.MTBOpticalMaterial material = (ZENLELIO.MTB.Api.MTBOpticalMaterial)messageBytes[1];
                                int thickness = MTBTool.ConvertCan29Long(messageBytes, 2);
                                // Called before the cache update because
                                // OnMTBBottomPropertiesChanged fires only when material or
                                // thickness differs from the cached pair.
                                this.OnMTBBottomPropertiesChanged(material, thickness);
                                m_BottomMaterial = material;
                                m_BottomThickness = thickness;
                            }
                            return;
                        case 16:    // Periodic Status
                            // Status word at index 1 and error word at index 3, the same layout
                            // ReadStatus uses; ProcessStatus then updates the busy state and
                            // raises an error event for a non-zero error.
                            this.m_Status = MTBTool.ConvertCan29UShort(messageBytes, 1);
                            this.m_Error = MTBTool.ConvertCan29UShort(messageBytes, 3);
                            ProcessStatus();
                            return;
                        case 17:    // Lock Status changed
                            // While Lock or Unlock is exchanging sub-number 17 with the device,
                            // this echo is ignored so they are not re-entered.
                            if (m_LockingChanging)
                                return;
                            // A non-zero byte 1 means the device reports itself locked. The local
                            // state is brought in line under the client id MainCtrl, which Lock
                            // and Unlock accept without a client check and without sending
                            // anything back to the device, so this does not start another
                            // exchange.
                            if (messageBytes[1] != 0)
                            {
                                if (!this.IsLocked)
                                    this.Lock("MainCtrl");
                            }
                            else
                            {
                                if (this.IsLocked)
                                    this.Unlock("MainCtrl");
                            }
                            return;
                        case 22:    // OperationMode Changed
                            // Sub-number 22: byte 1 is the new operation mode; the handler runs
                            // before m_OperationMode is overwritten.
                            ZENLELIO.MTB.Api.MTBFocusStabilizer2OperationMode operationMode = (ZENLELIO.MTB.Api.MTBFocusStabilizer2OperationMode)messageBytes[1];
                            this.OnMTBOperationModeChanged(operationMode);
                            m_OperationMode = operationMode;
                            return;
                    }
                    break;
                // Class 9: completion of a command. The accepted sub-numbers come in pairs, the
                // plain one and the one plus 128 that the senders use when locked: 2/130 offset,
                // 3/131 stabilize now, 10/138 stop, 15/143 find focus.
                case 9:
                    if (((cmdSubNr == 2) || (cmdSubNr == 3) || (cmdSubNr == 10) || (cmdSubNr == 15) || (cmdSubNr == 130) || (cmdSubNr == 131) || (cmdSubNr == 138) || (cmdSubNr == 143)))
                    {   // Quit either Stabilize ONCE, Adjust, Stop or StabilizeAndFindFocus or SetPositon OR Stop
                        // messageLength is the expected reply length and fixes where the trailing
                        // error word sits: its last two bytes, starting at index messageLength -
                        // 2.
                        int messageLength = 0;
                        int lastAD = 0;
                        if ((cmdSubNr == 2) || (cmdSubNr == 130))  // SetOffset
                        {
                            // Offset completion: the resulting offset starts at index 1 and the
                            // mode byte is at index 5, so an 8-byte reply carries the error word
                            // at index 6.
                            messageLength = 8;
                            // Kept in fields rather than passed on because
                            // SetFocusPositionOffsetCmd copies them into its outputs after a
                            // synchronous wait that completed without error.
                            this.m_CompletionOffset = MTBTool.ConvertCan29Long(messageBytes, 1);
                            if (messageBytes.Length > 5)
                            {
                                this.m_CompletionOffsetMode = messageBytes[5] == 0 ?
                                    ZENLELIO.MTB.Api.MTBOffsetMode.absolut :
                                    ZENLELIO.MTB.Api.MTBOffsetMode.relative;
                            }
                        }
                        else if ((cmdSubNr == 15) || (cmdSubNr == 143))  // Stabilize and find Focus
                        {
                            messageLength = 8;
                            // Find-focus completion: the final position starts at index 1 and byte
                            // 5 is the signal quality; the position is corrected with the focus
                            // axis offset like the cycle-finished message.
                            lastAD = MTBTool.ConvertCan29Long(messageBytes, 1);

                if (m_Focus != null)
                {
                    lastAD = m_Focus.UseOffset(lastAD, MTBCtrlContinual.UseOffsetReturn.FromHardware);
                }
                m_SignalQuality = messageBytes[5];
                        }
                        else
                        {
                            // Stabilize-now and stop completions carry only the error word, at
                            // index 1 of a 3-byte reply.
                            messageLength = 3;
                        }
                        ushort errorCode = 0;
                        // A reply shorter than expected leaves the error at 0, so it is treated as
                        // success.
                        if (messageBytes.Length >= messageLength)
                        {
                            errorCode = MTBTool.ConvertCan29UShort(messageBytes, messageLength - 2);
                        }
                        // m_Error is written before m_SettledEvent is set below, so a caller
                        // waking from the wait sees this command's error.
                        m_Error = errorCode;
                        // Only a non-zero code triggers ProcessStatus, which raises the error
                        // event; a zero code does not re-evaluate the busy bits here.
                        if (errorCode != 0)
                        {
                            ProcessStatus();
                        }

                        if ((cmdSubNr == 15) || (cmdSubNr == 143))  // Stabilize and find Focus
                        {
                            // at this time the MtbEvent (if existing) will be executed
                            // after this we have to set the event for other waiting users
                            string errorMsg;
                            // Error word 0 gives successful and any other value failed; the
                            // exception code is derived from the low byte of m_Error.
                            ZENLELIO.MTB.Api.MTBFocusStabilizer2ResultType result = errorCode == 0 ? 
                                ZENLELIO.MTB.Api.MTBFocusStabilizer2ResultType.successful : 
                                ZENLELIO.MTB.Api.MTBFocusStabilizer2ResultType.failed;
                            OnMTBStabilizingCycleFinished(result, m_SignalQuality, lastAD, GetMTBExceptionCode(m_Error, out errorMsg));

                        }

                    // Every accepted completion resets the busy state that the sending method set
                    // to RUNNONSTOP and then releases any waiter; class 9 sub-numbers not listed
                    // above leave both untouched.
                    m_Device.UpdateComponentIsBusy(m_ID, BusyState.Normal);
                    m_SettledEvent.Set();
                    }
                    break;
            }
        }

        /// <summary>
        /// The asynchronous and the synchronous receive callbacks share the same decoder, so a
        /// message is handled identically whichever path delivers it.
        /// </summary>
        protected override void OnCanMessageReceived(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
        }

        protected override void OnCanMessageReceivedSync(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
        }

        /// <summary>
        /// Sends a multiple read with sub-number 5 for this CAN id. status becomes 1 when any
        /// returned entry has byte 1 equal to 16, the value StartMonitoring registers with the
        /// device; otherwise it stays 0. Returns false only when the read itself fails.
        /// </summary>
        public bool ReadMonitoringStatus(out int status)
        {
            status = 0;
            object received;
            byte[] pids = new byte[] { (byte)this.m_CanID };
            if (!((MTBCtrlCan29Device)m_Device).SendReadMultipleCan29Msg(
                (short)((MTBCtrlCanPortDevice)(MTBCtrlCan29Device)m_Device).CanNodeAddress,
                (short)16, (short)21, 
                (short)179, 
                (short)5, pids, out received, ((MTBCtrlCanPortDevice)(MTBCtrlCan29Device)m_Device).CanProcID, 0))
            {
                return false;
            }
            // received is expected to be an object array of byte arrays, one per entry; the loop
            // stops at the first match.
            foreach (object ob in (object[])received)
            {
                byte[] receivedBytes = (byte[])ob;
                if (receivedBytes[1] == 16)
                {
                    status = 1;
                    break;
                }
            }
            return true;
        }

        #endregion
        #region MTBCtrlFocusStabilizerLiveCellScanner Members

        #region Event IMTBFocusStabilizerLiveCellScanner.MTBPeriodicallyOnOffChangedEvent

        /// <summary>
        /// The explicit interface event forwards to the base class event, so subscribers added
        /// through the interface and through the base share one invocation list.
        /// </summary>
        event ZENLELIO.MTB.Api.MTBFocusStabilizer2PeriodicallyOnOffChangedHandler IMTBFocusStabilizerLiveCellScanner.MTBPeriodicallyOnOffChangedEvent
        {
            add
            {
                base.MTBPeriodicallyOnOffChangedEvent += value;
            }
            remove
            {
                base.MTBPeriodicallyOnOffChangedEvent -= value;
            }
        }

        #endregion

        #region Event MTBFocusPositionOffsetChangedEvent

        public event ZENLELIO.MTB.Api.MTBFocusStabilizerLiveCellScannerFocusPositionOffsetChangedHandler MTBFocusPositionOffsetChangedEvent;

        /// <summary>
        /// Raises MTBFocusPositionOffsetChangedEvent only when offset or mode differs from the
        /// cached values, converting the offset to thousandths: 1500 is delivered as 1.5. Each
        /// subscriber is dispatched separately through AsyncHelper.FireAndForget. Callers update
        /// the cache after this call.
        /// </summary>
        public void OnMTBFocusPositionOffsetChanged(int offset, ZENLELIO.MTB.Api.MTBOffsetMode mode)
        {
            if ((offset != this.m_FocusPositionOffset) || (mode != this.m_FocusPositionOffsetMode))
            {
                if (this.MTBFocusPositionOffsetChangedEvent != null)
                {
                    foreach (MTBFocusStabilizerLiveCellScannerFocusPositionOffsetChangedHandler ptr1 in this.MTBFocusPositionOffsetChangedEvent.GetInvocationList())
                    {
                        try
                        {
                            AsyncHelper.FireAndForget(this.m_UniqueName, ptr1, new object[] { ((double)offset) / 1000, mode });
                        }
                        catch (Exception exc)
                        {
                            // A subscriber whose dispatch throws is removed and the exception
                            // traced; the loop runs over the array returned by GetInvocationList,
                            // so removing it does not disturb the remaining iterations and the
                            // other subscribers still get the event.
                            MTBFocusPositionOffsetChangedEvent -= ptr1;
                            AsyncHelper.TraceEventException(exc, MTBFocusPositionOffsetChangedEvent);
                        }
                    }
                }
            }
        }

        #endregion

        #region Event MTBBottomPropertiesChangedEvent

        public event ZENLELIO.MTB.Api.MTBFocusStabilizerLiveCellScannerBottomPropertiesChangedHandler MTBBottomPropertiesChangedEvent;

        /// <summary>
        /// Same pattern as the offset event: fires only when material or thickness changed,
        /// dispatches per subscriber and drops one whose dispatch throws. Material and thickness
        /// are passed through unscaled.
        /// </summary>
        public void OnMTBBottomPropertiesChanged(ZENLELIO.MTB.Api.MTBOpticalMaterial material, int thickness)
        {
            if ((material != this.m_BottomMaterial) || (thickness != this.m_BottomThickness))
            {
                if (this.MTBBottomPropertiesChangedEvent != null)
                {
                    foreach (MTBFocusStabilizerLiveCellScannerBottomPropertiesChangedHandler ptr1 in this.MTBBottomPropertiesChangedEvent.GetInvocationList())
                    {
                        try
                        {
                            AsyncHelper.FireAndForget(this.m_UniqueName, ptr1, new object[] { material, thickness });
                        }
                        catch (Exception exc)
                        {
                            MTBBottomPropertiesChangedEvent -= ptr1;
                            AsyncHelper.TraceEventException(exc, MTBBottomPropertiesChangedEvent);
                        }
                    }
                }
            }
        }

        #endregion

        #region Event MTBStabilizingCycleFinishedEvent

        public event ZENLELIO.MTB.Api.MTBFocusStabilizerLiveCellScannerCycleFinishedHandler MTBStabilizingCycleFinishedEvent;

        /// <summary>
        /// Fires on every call without a change check, but only when a focus axis is attached,
        /// because the position is expanded into a table of scaled positions by
        /// m_Focus.GetScaledPositions before dispatch. focusPosition must already be
        /// offset-corrected, as AnalyseMessage does.
        /// </summary>
        public void OnMTBStabilizingCycleFinished(ZENLELIO.MTB.Api.MTBFocusStabilizer2ResultType result, byte signalQuality, int focusPosition, ZENLELIO.MTB.Api.MTBExceptionCode errorCode)
        {
            if (this.m_Focus == null)
                return;

            Hashtable focusPos = this.m_Focus.GetScaledPositions(focusPosition);

            if (this.MTBStabilizingCycleFinishedEvent != null)
            {
                foreach (MTBFocusStabilizerLiveCellScannerCycleFinishedHandler ptr1 in this.MTBStabilizingCycleFinishedEvent.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForget(m_UniqueName, ptr1, new object[] { result, signalQuality, focusPos, errorCode });
                    }
                    catch (Exception exc)
                    {
                        MTBStabilizingCycleFinishedEvent -= ptr1;
                        AsyncHelper.TraceEventException(exc, MTBStabilizingCycleFinishedEvent);
                    }
                }
            }
        }

        #endregion

        #region Commun Function

        /// <summary>
        /// Reads status and error with sub-number 16 into m_Status and m_Error, the status word at
        /// index 1 and the error word at index 3. It does not evaluate them; callers follow up with
        /// ProcessStatus. A failed read returns false and leaves both fields unchanged.
        /// </summary>
        public bool ReadStatus()
        {
            object received;
            byte[] pids = new byte[] { (byte)this.m_CanID };
            if (!this.SendReadMessage((short)24, (short)179, (short)16, pids, out received, 0))
            {
                return false;
            }
            this.m_Status = MTBTool.ConvertCan29UShort((byte[])received, 1);
            this.m_Error = MTBTool.ConvertCan29UShort((byte[])received, 3);
            return true;
        }

        /// <summary>
        /// Derives the busy state from the status bits and reports any error held in m_Error.
        /// </summary>
        public void ProcessStatus()
        {
            bool moving = ((this.m_Status & 16) == 16);
            bool adjusting = ((this.m_Status & 32) == 32);
            bool demo = ((this.m_Status & 64) == 64);

            // While a command is running (RUNNONSTOP) the status word does not touch the busy
            // state; the class 9 completion in AnalyseMessage resets it instead. Example: status
            // 32 gives adjusting true and Busy, status 0 gives Normal.
            if (m_IsBusy != BusyState.RUNNONSTOP)
                m_Device.UpdateComponentIsBusy(m_ID, moving || adjusting || demo ? BusyState.Busy : BusyState.Normal);

            // the error die the device transmits is for all sub-devices in this (or the other) stand
            // So the error message will every time pass this function
            // Could be seen as a feature
            // Anyway the device should be able to check the errors of his sub-devices itself (later)
            // If the error message is empty (i.e. no new error) GetMTBExceptionCode set it to MTBExceptionCode.Ok -> no exception thrown
            string errorMsg = string.Empty;
            ZENLELIO.MTB.Api.MTBExceptionCode exceptionCode;
            // An error word whose low byte is non-zero maps to a code other than Ok and is raised
            // through base.OnMTBError rather than thrown, so the caller continues normally.
            if ((exceptionCode = GetMTBExceptionCode(this.m_Error, out errorMsg)) != ZENLELIO.MTB.Api.MTBExceptionCode.Ok)
            {
                base.OnMTBError(exceptionCode, errorMsg);
            }
        }

        // MTBExceptionCode.Ok if no error (no errormessage, no error code)
        private ZENLELIO.MTB.Api.MTBExceptionCode GetMTBExceptionCode(ushort errorCode, out string errorMsg)
        {
            ZENLELIO.MTB.Api.MTBExceptionCode mtbErrorCode;
            string baseMsg;
            // Only the low byte of the error word selects the case; the high byte is ignored.
            // Example: 0x0161 has low byte 0x61 = 97 and maps to FocusStabilizerFocusLocked. Low
            // bytes not listed map to FocusStabilizerUnknownError.
            switch (errorCode & 0xff)
            {
                case 0:
                    baseMsg = string.Empty;
                    mtbErrorCode = ZENLELIO.MTB.Api.MTBExceptionCode.Ok;
                    break;
                case 13:
                    baseMsg = MTBResource.Instance.GetResString("errCommandToHardwareNotAllowed");
                    mtbErrorCode = ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotInAdequateState;
                    break;
                case 14:
                    baseMsg = MTBResource.Instance.GetResString("errDeviceNotInitialized");
                    mtbErrorCode = ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotInitialized;
                    break;
                case 37:
                    baseMsg = MTBResource.Instance.GetResString("errDeviceMotionDisabled");
                    mtbErrorCode = ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIllegalAction;
                    break;
                case 96:
                    baseMsg = MTBResource.Instance.GetResString("errFocusStabilizerPositionInit");
                    mtbErrorCode = ZENLELIO.MTB.Api.MTBExceptionCode.FocusStabilizerPositionInit;
                    break;
                case 97:
                    baseMsg = MTBResource.Instance.GetResString("errFocusStabilizerFocusLocked");
                    mtbErrorCode = ZENLELIO.MTB.Api.MTBExceptionCode.FocusStabilizerFocusLocked;
                    break;
                case 98:
                    baseMsg = MTBResource.Instance.GetResString("errFocusStabilizerFocusLockingFailed");
                    mtbErrorCode = ZENLELIO.MTB.Api.MTBExceptionCode.FocusStabilizerFocusLocking;
                    break;
                case 99:
                    baseMsg = MTBResource.Instance.GetResString("errFocusStabilizerFocusOnLimit");
                    mtbErrorCode = ZENLELIO.MTB.Api.MTBExceptionCode.FocusStabilizerFocusOnLimit;
                    break;
                case 100:
                    baseMsg = MTBResource.Instance.GetResString("errFocusStabilizerCamera");
                    mtbErrorCode = ZENLELIO.MTB.Api.MTBExceptionCode.FocusStabilizerCamera;
                    break;
                case 101:
                    baseMsg = MTBResource.Instance.GetResString("errFocusStabilizerMaximum");
                    mtbErrorCode = ZENLELIO.MTB.Api.MTBExceptionCode.FocusStabilizerMaximum;
                    break;
                case 102:
                    baseMsg = MTBResource.Instance.GetResString("errFocusStabilizerAutoexposureFailed");
                    mtbErrorCode = ZENLELIO.MTB.Api.MTBExceptionCode.FocusStabilizerAutoexposureFailed;
                    break;
                case 104:
                    baseMsg = MTBResource.Instance.GetResString("errFocusStabilizerMicroscope");
                    mtbErrorCode = ZENLELIO.MTB.Api.MTBExceptionCode.FocusStabilizerMicroscope;
                    break;
                case 105:
                    baseMsg = MTBResource.Instance.GetResString("errFocusStabilizerCameraAlignement");
                    mtbErrorCode = ZENLELIO.MTB.Api.MTBExceptionCode.FocusStabilizerCameraAlignement;
                    break;
                case 106:
                    baseMsg = MTBResource.Instance.GetResString("errFocusStabilizerGridOutOfRange");
                    mtbErrorCode = ZENLELIO.MTB.Api.MTBExceptionCode.FocusStabilizerGridOutOfRange;
                    break;
                case 107:
                    baseMsg = MTBResource.Instance.GetResString("errFocusStabilizerNosepiecePosition");
                    mtbErrorCode = ZENLELIO.MTB.Api.MTBExceptionCode.FocusStabilizerNosepiecePosition;
                    break;
                case 108:
                    baseMsg = MTBResource.Instance.GetResString("errFocusStabilizerObjective");
                    mtbErrorCode = ZENLELIO.MTB.Api.MTBExceptionCode.FocusStabilizerObjective;
                    break;
                case 121:
                    baseMsg = MTBResource.Instance.GetResString("errFocusStabilizerTooManyStabilizingCycles");
                    mtbErrorCode = ZENLELIO.MTB.Api.MTBExceptionCode.FocusStabilizerMaximumStabilizingCycles;
                    break;
                case 176:
                    baseMsg = MTBResource.Instance.GetResString("errFocusStabilizerDescriptorEntryNotExist");
                    mtbErrorCode = ZENLELIO.MTB.Api.MTBExceptionCode.FocusStabilizerDescriptorEntryNotExists;
                    break;
                case 177:
                    baseMsg = MTBResource.Instance.GetResString("errFocusStabilizerDescriptorNotExist");
                    mtbErrorCode = ZENLELIO.MTB.Api.MTBExceptionCode.FocusStabilizerDescriptorNotExists;
                    break;
                case 178:
                    baseMsg = MTBResource.Instance.GetResString("errFocusStabilizerDeviceNotAdjusted");
                    mtbErrorCode = ZENLELIO.MTB.Api.MTBExceptionCode.DeviceNotAdjusted;
                    break;
                case 179:
                    baseMsg = MTBResource.Instance.GetResString("errFocusStabilizerFileNotExist");
                    mtbErrorCode = ZENLELIO.MTB.Api.MTBExceptionCode.DescriptorFileNotExists;
                    break;
                case 180:
                    baseMsg = MTBResource.Instance.GetResString("errFocusStabilizerOscillation");
                    mtbErrorCode = ZENLELIO.MTB.Api.MTBExceptionCode.FocusStabilizerOscillation;
                    break;
                case 181:
                    baseMsg = MTBResource.Instance.GetResString("errFocusStabilizerCameraChangerPosition");
                    mtbErrorCode = ZENLELIO.MTB.Api.MTBExceptionCode.FocusStabilizerCameraChangerPosition;
                    break;
                case 182:
                    baseMsg = MTBResource.Instance.GetResString("errFocusStabilizerOptovarChangerPosition");
                    mtbErrorCode = ZENLELIO.MTB.Api.MTBExceptionCode.FocusStabilizerOptovarChangerPosition;
                    break;
                case 183:
                    baseMsg = MTBResource.Instance.GetResString("errFocusStabilizerTransactionTimeout");
                    mtbErrorCode = ZENLELIO.MTB.Api.MTBExceptionCode.FocusStabilizerTransactionTimeout;
                    break;
                case 184:
                    baseMsg = MTBResource.Instance.GetResString("errFocusStabilizerWrongMsgLength");
                    mtbErrorCode = ZENLELIO.MTB.Api.MTBExceptionCode.FocusStabilizerWrongMsgLength;
                    break;
                case 185:
                    baseMsg = MTBResource.Instance.GetResString("errFocusStabilizerVerifyPosOutOfRange");
                    mtbErrorCode = ZENLELIO.MTB.Api.MTBExceptionCode.FocusStabilizerVerifyPosOutOfRange;
                    break;
                default:
                    baseMsg = MTBResource.Instance.GetResString("errFocusStabilizer");
                    mtbErrorCode = ZENLELIO.MTB.Api.MTBExceptionCode.FocusStabilizerUnknownError;
                    break;
            }
            // The resource text is used as a format string with the low byte as its {0} argument,
            // written as two hex digits: 97 becomes "0x61". For low byte 0 the base text is empty,
            // so errorMsg comes back empty.
            errorMsg = string.Format(baseMsg, string.Format("0x{0:X2}", (errorCode & 0xff)));
            return mtbErrorCode;
        }

        #endregion

        #region Init MBtrl FocusStabilizer Periodically OnOff Speed

        /// <summary>
        /// Runs base initialisation first and fails if that fails. It then asks whether the device
        /// already reports the value registered by StartMonitoring: if so monitoring is started,
        /// which reads and processes the status itself; otherwise the status is read once. A failed
        /// read marks the configuration as changed and returns false; any exception is wrapped in
        /// an MTBException with code MTB_Err_InitFromHW.
        /// </summary>
        public override bool InitFromHardware()
        {
            if (!base.InitFromHardware())
            {
                return false;
            }
            try
            {
                int status = 0;
                bool read = this.ReadMonitoringStatus(out status);
                if (read)
                {
                    if (status != 0)
                    {
                        this.StartMonitoring("MainCtrl");
                    }
                    else
                    {
                        read = this.ReadStatus();
                    }
                }
                // On the monitoring path read still holds the result of ReadMonitoringStatus, so
                // ProcessStatus runs once more after StartMonitoring.
                if (read)
                {
                    this.ProcessStatus();
                }
                if (!read)
                {
                    base.ConfigurationHasChanged = true;
                    base.TraceConfigChanged("Communication error", string.Empty, string.Empty);
                    return false;
                }
            }
            catch (Exception exception)
            {
                base.ConfigurationHasChanged = true;
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errInitFromHW"), ZENLELIO.MTB.Api.MTBExceptionCode.MTB_Err_InitFromHW, exception);
            }
            return true;
        }

        /// <summary>
        /// Reads the periodic on/off state with sub-number 1: byte 1 is the state and byte 2 the
        /// reason. On a failed read it reports Off with reason afterSwitchOn.
        /// </summary>
        protected override ZENLELIO.MTB.Api.MTBOnOff ReadStabilizePeriodically(out MTBFocusStabilizer2ResultType reason)
        {
            reason = MTBFocusStabilizer2ResultType.afterSwitchOn;
            object o;
            if (!base.SendReadMessage((short)24, (short)179, (short)1, new byte[] { (byte)this.m_CanID }, out o, 0))
            {
                return ZENLELIO.MTB.Api.MTBOnOff.Off;
            }
            byte value = ((byte[])o)[1];
            reason = (MTBFocusStabilizer2ResultType)((byte[])o)[2];
            return (ZENLELIO.MTB.Api.MTBOnOff)value;
        }

        protected override bool StabilizePeriodicallyCmd(MTBOnOff onOff, uint period)
        {
            // Sends on/off and period with sub-number 1, or 129 when locked, plus 128 like the
            // other commands with a locked form. No completion is awaited.
            byte[] pids = MTBTool.ConvertCan29Data(new object[] { (byte)this.m_CanID, (byte)(onOff), period });
            if (!base.SendMessage((short)25, (short)179, (short)(this.m_IsLocked ? 129 : 1), pids))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the period with sub-number 4 as an unsigned value starting at index 1.
        /// </summary>
        protected override uint ReadPeriod()
        {
            object o;
            byte[] pids = new byte[] { (byte)this.m_CanID };
            if (!base.SendReadMessage((short)24, (short)179, (short)4, pids, out o, 0))
            {
                return 0;  // default: "single shot" period = 0, so PeriodicallyOnOffspeed cannot be set to on; everything stops
            }
            return MTBTool.ConvertCan29ULong((byte[])o, 1);
        }

        protected override bool SetPeriodCmd(uint period)
        {
            // Sends the new period with sub-number 4, or 132 when locked; no completion is
            // awaited.
            byte[] pids = MTBTool.ConvertCan29Data(new object[] { (byte)this.m_CanID, period });
            if (!base.SendMessage((short)25, (short)179, (short)(this.m_IsLocked ? 132 : 4), pids))
            {
                return false;
            }
            return true;
        }

        // Interim answer: CAN-Status
        protected override bool StabilizeNowCmd(MTBCmdSetModes mode, int timeout)
        {
            byte[] pids = MTBTool.ConvertCan29Data(new object[] { (byte)this.m_CanID });
            // Marks the component RUNNONSTOP before sending, so ProcessStatus leaves the busy
            // state alone until the class 9 completion (sub-number 3 or 131) resets it to Normal.
            m_Device.UpdateComponentIsBusy(m_ID, BusyState.RUNNONSTOP);
            // Reset before sending so that only the completion of this command, handled in
            // AnalyseMessage after the send, sets the event again.
            m_SettledEvent.Reset();
            if (!base.SendMessage((short)25, (short)179, (short)(this.m_IsLocked ? 131 : 3), pids))
            {
                // A failed send produces no completion, so the busy state is restored here.
                m_Device.UpdateComponentIsBusy(m_ID, BusyState.Normal);
                return false;
            }
            bool synchronCompleted = DoSynchronous(mode, timeout);
            // In synchronous mode a device error in m_Error turns the result into false even when
            // the wait finished; in other modes the wait result is returned as is.
            if (((mode & MTBCmdSetModes.Synchronous) == MTBCmdSetModes.Synchronous) && (this.m_Error != 0))
            {
                return false;
            }
            return synchronCompleted;
        }

        // Interim answer: CAN-Status
        protected bool FindFocusCmd(int offset, MTBCmdSetModes mode, int timeout)
        {
            // The limit, already in device units, is corrected with the focus axis offset in
            // Absolute mode and sent with a trailing byte 1, so m_Focus must be set. Sent with
            // sub-number 15, or 143 when locked, and completed by the class 9 message that also
            // raises the cycle-finished event.
            byte[] pids = MTBTool.ConvertCan29Data(new object[] { (byte)this.m_CanID, m_Focus.UseOffset(offset, MTBCtrlContinual.UseOffsetReturn.Absolute), (byte)1 });
            m_Device.UpdateComponentIsBusy(m_ID, BusyState.RUNNONSTOP);
            m_SettledEvent.Reset();
            if (!base.SendMessage((short)25, (short)179, (short)(this.m_IsLocked ? 143 : 15), pids))
            {
                m_Device.UpdateComponentIsBusy(m_ID, BusyState.Normal);
                return false;
            }
            // Same wait and error rule as StabilizeNowCmd: busy is reset and the event set by the
            // find-focus completion.
            bool synchronCompleted = DoSynchronous(mode, timeout);
            if (((mode & MTBCmdSetModes.Synchronous) == MTBCmdSetModes.Synchronous) && (this.m_Error != 0))
            {
                return false;
            }
            return synchronCompleted;
        }

        /// <summary>
        /// Reads signal quality with sub-number 7 from byte 1; a failed read returns 0.
        /// </summary>
        protected override byte ReadSignalQuality()
        {
            object o;
            byte[] pids = new byte[] { (byte)this.m_CanID };
            if (!base.SendReadMessage((short)24, (short)179, (short)7, pids, out o, 0))
            {
                return 0;
            }
            return ((byte[])o)[1];
        }

        /// <summary>
        /// Reads the operation mode with sub-number 22 from byte 1; a failed read returns the
        /// enum's default value.
        /// </summary>
        protected override ZENLELIO.MTB.Api.MTBFocusStabilizer2OperationMode ReadOperationMode()
        {
            object o;
            byte[] pids = new byte[] { (byte)this.m_CanID };
            if (!base.SendReadMessage((short)24, (short)179, (short)22, pids, out o, 0))
            {
                return default(MTBFocusStabilizer2OperationMode);
            }
            return (ZENLELIO.MTB.Api.MTBFocusStabilizer2OperationMode)((byte[])o)[1];
        }

        /// <summary>
        /// Sends the mode with sub-number 22 whether or not the component is locked; unlike the
        /// commands above it has no locked form and no completion handling.
        /// </summary>
        protected override bool SetOperationModeCmd(ZENLELIO.MTB.Api.MTBFocusStabilizer2OperationMode mode)
        {
            byte[] pids = MTBTool.ConvertCan29Data(new object[] { (byte)this.m_CanID, (byte)mode });
            if (!base.SendMessage((short)25, (short)179, (short)22, pids))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the offset with sub-number 2 using the same layout as the change message: offset
        /// from index 1, mode byte at index 5. A failed read yields 0 and relative.
        /// </summary>
        protected void ReadFocusPositionOffset(out int offset, out ZENLELIO.MTB.Api.MTBOffsetMode offsetMode)
        {
            offset = 0;
            offsetMode = ZENLELIO.MTB.Api.MTBOffsetMode.relative;
            object received;
            byte[] pids = new byte[] { (byte)this.m_CanID };
            if (!base.SendReadMessage((short)24, (short)179, (short)2, pids, out received, 0))
            {
                return;
            }
            offset = MTBTool.ConvertCan29Long((byte[])received, 1);
            offsetMode = ((byte[])received)[5] == 0 ? ZENLELIO.MTB.Api.MTBOffsetMode.absolut : ZENLELIO.MTB.Api.MTBOffsetMode.relative;
        }

        // The SetOffset sends its completion message with a delay
        // This message contains the offsetMode and newOffset
        // Because the CanThreadFunction must not be blocked this function uses Events
        // "SettledEvent" inside the base class is used
        protected bool SetFocusPositionOffsetCmd(int? offset, MTBCmdSetModes mode, int timeout)
        {
            int? newOffset;
            ZENLELIO.MTB.Api.MTBOffsetMode? newOffsetMode;
            return SetFocusPositionOffsetCmd(null, null, mode, timeout, out newOffset, out newOffsetMode);
        }

        /// <summary>
        /// Sends an offset with sub-number 2, or 130 when locked. The outputs are filled from
        /// m_CompletionOffset and m_CompletionOffsetMode only in synchronous mode when the wait
        /// completed and m_Error is 0; in every other case they stay null.
        /// </summary>
        protected bool SetFocusPositionOffsetCmd(int? offset, ZENLELIO.MTB.Api.MTBOffsetMode? offsetMode, MTBCmdSetModes mode, int timeout, out int? newOffset, out ZENLELIO.MTB.Api.MTBOffsetMode? newOffsetMode)
        {
            newOffset = null;
            newOffsetMode = null;
            // Busy is set before the payload is built; the send-failure branch restores Normal,
            // and the class 9 completion does so otherwise.
            m_Device.UpdateComponentIsBusy(m_ID, BusyState.RUNNONSTOP);
            byte[] pids;
            if ((offset != null) && (offsetMode != null))
            {
                // With both offset and mode given, the payload carries the offset and a mode byte,
                // 0 for absolute and 1 for relative, the same coding the device uses in its
                // replies.
                pids = MTBTool.ConvertCan29Data(new object[] { (byte)this.m_CanID, offset.Value, (byte)(offsetMode.Value == ZENLELIO.MTB.Api.MTBOffsetMode.absolut ? 0 : 1) });
            }
            else
            {
                // If either argument is null only the CAN id is sent; the current-position callers
                // use this form.
                pids = MTBTool.ConvertCan29Data(new object[] { (byte)this.m_CanID });
            }
            m_SettledEvent.Reset();
            if (!base.SendMessage((short)25, (short)179, (short)(this.m_IsLocked ? 130 : 2), pids))
            {
                m_Device.UpdateComponentIsBusy(m_ID, BusyState.Normal);
                return false;
            }
            bool synchronCompleted = DoSynchronous(mode, timeout);
            if ((mode & MTBCmdSetModes.Synchronous) == MTBCmdSetModes.Synchronous)
            {
                if (this.m_Error != 0)
                {
                    return false;
                }
                else if (synchronCompleted)
                {
                    newOffset = this.m_CompletionOffset;
                    newOffsetMode = this.m_CompletionOffsetMode;
                }
            }

            // Like the stabilise and find-focus commands, a synchronous wait that timed out
            // returns false.
            return synchronCompleted;
        }

        /// <summary>
        /// Asks the device, with sub-number 24, for the offset range valid for the given changer
        /// positions and bottom properties. Min starts at index 1 and max at index 5 of the reply;
        /// a failed read leaves both 0.
        /// </summary>
        private void ReadCalculatedFocusPositionOffsetRange(out int min, out int max,
            short objectiveChangerPosition, short tubelensChangerPosition, short cameraChangerPosition, ZENLELIO.MTB.Api.MTBOpticalMaterial bottomMaterial, int bottomThickness)
        {
            min = 0;
            max = 0;
            object received;
            // Each changer position and the material are cast to a single byte, so only their low
            // 8 bits are sent; the thickness goes out as an integer.
            byte[] pids = MTBTool.ConvertCan29Data(new object[] { (byte)this.m_CanID, (byte)objectiveChangerPosition, (byte)tubelensChangerPosition, (byte)cameraChangerPosition, (byte)bottomMaterial, bottomThickness });
            if (!base.SendReadMessage((short)24, (short)179, (short)24, pids, out received, 0))
            {
                return;
            }
            min = MTBTool.ConvertCan29Long((byte[])received, 1);
            max = MTBTool.ConvertCan29Long((byte[])received, 5);
        }

        /// <summary>
        /// Follows the same busy, reset, send and wait pattern as StabilizeNowCmd, with sub-number
        /// 10, or 138 when locked; its completion carries only an error word.
        /// </summary>
        public override bool StopCmd(MTBCmdSetModes mode, int timeout)
        {
            m_Device.UpdateComponentIsBusy(m_ID, BusyState.RUNNONSTOP);
            byte[] pids = MTBTool.ConvertCan29Data(new object[] { (byte)this.m_CanID });
            m_SettledEvent.Reset();
            if (!base.SendMessage((short)25, (short)179, (short)(this.m_IsLocked ? 138 : 10), pids))
            {
                m_Device.UpdateComponentIsBusy(m_ID, BusyState.Normal);
                return false;
            }
            bool synchronCompleted = DoSynchronous(mode, timeout);
            if (((mode & MTBCmdSetModes.Synchronous) == MTBCmdSetModes.Synchronous) && (this.m_Error != 0))
            {
                return false;
            }
            return synchronCompleted;
        }

        protected void ReadBottomProperties(out ZENLELIO.MTB.Api.MTBOpticalMaterial material, out int thickness)
        {
            // These defaults are returned for older application versions and for a failed read.
            material = 0;
            thickness = 0;
            // From APPLCATION VERSION.04f this message is answered
            if (this.m_Device.ApplicationVersion >= 0.04f)
            {
                object received;
                byte[] pids = new byte[] { (byte)this.m_CanID };
                if (!base.SendReadMessage((short)24, (short)179, (short)12, pids, out received, 0))
                {
                    return;
                }
                // Byte 1 is the material and the thickness starts at index 2, as in the class 7
                // sub-number 12 message.
                material = (ZENLELIO.MTB.Api.MTBOpticalMaterial)((byte[])received)[1];
                thickness = MTBTool.ConvertCan29Long((byte[])received, 2);
            }
        }

        /// <summary>
        /// Writes material and thickness with sub-number 12 and waits for the reply. Returns false
        /// both for older application versions, where nothing is sent, and for a failed exchange.
        /// The cached values are not touched here.
        /// </summary>
        protected bool SetBottomPropertiesCmd(ZENLELIO.MTB.Api.MTBOpticalMaterial material, int thickness)
        {
            // From APPLCATION VERSION.04f this message is answered
            if (this.m_Device.ApplicationVersion >= 0.04f)
            {
                object received;
                byte[] pids = MTBTool.ConvertCan29Data(new object[] { (byte)this.m_CanID, (byte)material, thickness });
                if (!base.SendReadMessage((short)25, (short)179, (short)12, pids, out received, 0))
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        // Interim answer: CAN-Status
        protected bool SaveCurrentGridPositionAsDefaultCmd(out float gridPosition)
        {
            // Sends sub-number 13 and reads the stored grid position as a float starting at index
            // 1; a failed exchange returns false with 0.
            gridPosition = 0;
            object received;
            byte[] pids = new byte[] { (byte)this.m_CanID };
            if (!base.SendReadMessage((short)25, (short)179, (short)13, pids, out received, 0))
            {
                return false;
            }
            byte[] bytes = received as byte[];
            gridPosition = MTBTool.ConvertCan29Float(bytes, 1);
            return true;
        }

        // Interim answer: CAN-Status
        protected void SaveFactorySettingsCmd()
        {
            // Sends sub-number 25; a 3-byte reply carries an error word at index 1, and a non-zero
            // error is raised through base.OnMTBError, not thrown. A failed exchange, a null reply
            // or a reply of another length reports nothing.
            object received;
            byte[] pids = new byte[] { (byte)this.m_CanID };
            if (base.SendReadMessage((short)25, (short)179, (short)25, pids, out received, 0))
            {
                if (received != null)
                {
                    byte[] bytes = received as byte[];
                    if (bytes.Length == 3)
                    {
                        ushort errorCode = MTBTool.ConvertCan29UShort(bytes, 1);
                        if (errorCode != 0)
                        {
                            string errorMsg = string.Empty;
                            ZENLELIO.MTB.Api.MTBExceptionCode exceptionCode;
                            if ((exceptionCode = GetMTBExceptionCode(errorCode, out errorMsg)) != ZENLELIO.MTB.Api.MTBExceptionCode.Ok)
                            {
                                base.OnMTBError(exceptionCode, errorMsg);
                            }
                        }
                    }
                }
            }
        }

        protected void ResetToFactorySettingsCmd()
        {
            object received;
            byte[] pids = new byte[] { (byte)this.m_CanID };
            // Same handling as SaveFactorySettingsCmd, with sub-number 26.
            if (base.SendReadMessage((short)25, (short)179, (short)26, pids, out received, 0))
            {
                if (received != null)
                {
                    byte[] bytes = received as byte[];
                    if (bytes.Length == 3)
                    {
                        ushort errorCode = MTBTool.ConvertCan29UShort(bytes, 1);
                        if (errorCode != 0)
                        {
                            string errorMsg = string.Empty;
                            ZENLELIO.MTB.Api.MTBExceptionCode exceptionCode;
                            if ((exceptionCode = GetMTBExceptionCode(errorCode, out errorMsg)) != ZENLELIO.MTB.Api.MTBExceptionCode.Ok)
                            {
                                base.OnMTBError(exceptionCode, errorMsg);
                            }
                        }
                    }
                }
            }
        }

        #endregion

        #region Overriding of MTBCtrlBase Methods

        /// <summary>
        /// Starts monitoring in the base class first, then registers value 16 with sub-number 5,
        /// the value ReadMonitoringStatus looks for. Afterwards it reads status, on/off state,
        /// period, operation mode, offset and bottom properties once, so the caches reflect the
        /// device at this moment. Each value goes to its change handler before its cache is set, so
        /// subscribers get an event where the value differs. A failure at the register or status
        /// step returns false; later reads fall back to their defaults.
        /// </summary>
        public override bool StartMonitoring(string clientID)
        {
            if (!base.StartMonitoring(clientID))
            {
                return false;
            }
            byte[] pids = new byte[] { (byte)this.m_CanID, 16 };

            if (!base.SendMessage((short)27, (short)179, (short)5, pids))
            {
                return false;
            }
            if (!this.ReadStatus())
            {
                return false;
            }
            this.ProcessStatus();
            ZENLELIO.MTB.Api.MTBOnOff onOff = this.ReadStabilizePeriodically(out m_Reason);
            OnMTBPeriodicallyOnOffChanged(onOff, MTBFocusStabilizer2ResultType.afterSwitchOn);
            m_OnOff = onOff;
            uint period = this.ReadPeriod();
            OnMTBPeriodChanged(period);
            m_Period = period;
            ZENLELIO.MTB.Api.MTBFocusStabilizer2OperationMode operationMode = this.ReadOperationMode();
            OnMTBOperationModeChanged(operationMode);
            m_OperationMode = operationMode;
            int offset;
            ZENLELIO.MTB.Api.MTBOffsetMode offsetMode;
            this.ReadFocusPositionOffset(out offset, out offsetMode);
            this.OnMTBFocusPositionOffsetChanged(offset, offsetMode);
            m_FocusPositionOffset = offset;
            m_FocusPositionOffsetMode = offsetMode;
            ZENLELIO.MTB.Api.MTBOpticalMaterial material;
            int thickness;
            this.ReadBottomProperties(out material, out thickness);
            this.OnMTBBottomPropertiesChanged(material, thickness);
            m_BottomMaterial = material;
            m_BottomThickness = thickness;
            return true;
        }

        /// <summary>
        /// Stops monitoring in the base class first and then unregisters value 16 with sub-number
        /// 6; the result is that of the send.
        /// </summary>
        public override bool StopMonitoring(string clientID)
        {
            if (!base.StopMonitoring(clientID))
            {
                return false;
            }
            byte[] pids = new byte[] { (byte)this.m_CanID, 16 };
            return base.SendMessage((short)27, (short)179, (short)6, pids);
        }

        /// <summary>
        /// The client id MainCtrl is the one AnalyseMessage uses when the device itself reports a
        /// lock change. For it an existing lock counts as success, no registration with the client
        /// manager is required and nothing is sent to the device.
        /// </summary>
        public override bool Lock(string clientID)
        {
            if (log.IsDebugEnabled) log.Debug("Lock ID " + clientID);
            bool flag = clientID == "MainCtrl";
            // Locking again by the current owner returns false, and locking by another client
            // throws AlreadyLocked.
            if (base.IsLocked)
            {
                if (flag)
                {
                    return true;
                }
                if (this.m_LockerClientID == clientID)
                {
                    return false;
                }
                else
                {
                    throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errAlreadyLocked"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceAlreadyLocked);
                }
            }
            // Any other client must be registered with the client manager before it can lock.
            if (!flag && (!base.MTBClientMgr.Contains(clientID)))
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errClientNotAvailable"), ZENLELIO.MTB.Api.MTBExceptionCode.ClientNotAvailable, new object[] { clientID });
            }
            // Set before the device exchange so a sub-number 17 echo arriving meanwhile is ignored
            // in AnalyseMessage, and cleared once the local state is final.
            this.m_LockingChanging = true;
            // The lock is forwarded to the device (byte 1 = 1, sub-number 17) only for a
            // controllable component and a client other than MainCtrl.
            if (((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) != ZENLELIO.MTB.Api.MTBComponentAccessibility.None) && !flag)
            {
                byte[] pids = new byte[] { (byte)this.m_CanID, 1 }; // 1 = lock
                object r;
                base.SendReadMessage((short)25, (short)179, (short)17, pids, out r, 0);
            }
            // Owner and flag are set before the locking event is raised, so handlers see the new
            // owner.
            this.m_LockerClientID = clientID;
            base.IsLocked = true;
            base.OnMTBLockingChanged(true);
            this.m_LockingChanging = false;
            return true;
        }

        /// <summary>
        /// Returns false when the component is not locked for this client; MainCtrl is never
        /// refused. Otherwise the owner is cleared, the flag reset and the locking event raised.
        /// </summary>
        public override bool Unlock(string clientID)
        {
            if (log.IsDebugEnabled) log.Debug("Unlock ID " + clientID);
            bool flag = clientID == "MainCtrl";
            if ((!flag) && (!base.IsLockedForClient(clientID)))
            {
                return false;
            }
            this.m_LockingChanging = true;
            // Unlock (byte 1 = 0) goes to the device under the same conditions as in Lock.
            if (((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) != ZENLELIO.MTB.Api.MTBComponentAccessibility.None) && !flag)
            {
                byte[] pids = new byte[] { (byte)this.m_CanID, 0 }; // 0 = unlock
                object r;
                base.SendReadMessage((short)25, (short)179, (short)17, pids, out r, 0);
            }
            this.m_LockerClientID = "";
            base.IsLocked = false;
            base.OnMTBLockingChanged(false);
            this.m_LockingChanging = false;
            return true;
        }

        #endregion

        #region IMTBFocusStabilizerLiveCellScanner Members

        /// <summary>
        /// The explicit interface members in this region only forward to the base class
        /// implementations.
        /// </summary>
        ZENLELIO.MTB.Api.MTBOnOff IMTBFocusStabilizerLiveCellScanner.GetStabilizePeriodicallyOnOff(out ZENLELIO.MTB.Api.MTBFocusStabilizer2ResultType reason)
        {
            return base.GetStabilizePeriodicallyOnOff(out reason);
        }

        byte IMTBFocusStabilizerLiveCellScanner.SignalQuality
        {
            get
            {
                return base.SignalQuality;
            }
        }

        // PositionLimit is in "ticks" and is converted to ADC using 'PositionScales'
        public bool FindFocus(ZENLELIO.MTB.Api.MTBCmdSetModes mode, double focusPositionLimit, string unit)
        {
            // Accessibility is checked before locking, so a non-controllable component reports
            // that error even when locked.
            if ((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) == ZENLELIO.MTB.Api.MTBComponentAccessibility.None)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotControllable);
            }
            // Overloads without a client id refuse any lock; the client-id overloads below refuse
            // only a lock held by another client.
            if (base.IsLocked)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errLocked"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsLocked);
            }
            // The limit is converted to device units with the scale for unit, which must be a key
            // in m_Focus.PositionScales; -1 is passed as timeout by the overloads without one.
            return FindFocusCmd(m_Focus.PositionScales[unit].GetADValue(focusPositionLimit), mode, -1);
        }

        public bool FindFocus(ZENLELIO.MTB.Api.MTBCmdSetModes mode, double focusPositionLimit, string unit, int timeout)
        {
            if ((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) == ZENLELIO.MTB.Api.MTBComponentAccessibility.None)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotControllable);
            }
            if (base.IsLocked)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errLocked"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsLocked);
            }
            return FindFocusCmd(m_Focus.PositionScales[unit].GetADValue(focusPositionLimit), mode, timeout);
        }

        public bool FindFocus(string clientID, ZENLELIO.MTB.Api.MTBCmdSetModes mode, double focusPositionLimit, string unit)
        {
            if ((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) == ZENLELIO.MTB.Api.MTBComponentAccessibility.None)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotControllable);
            }
            if (this.IsLockedForOtherClient(clientID))
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), ZENLELIO.MTB.Api.MTBExceptionCode.CorruptedLockingID);
            }
            return FindFocusCmd(m_Focus.PositionScales[unit].GetADValue(focusPositionLimit), mode, -1);
        }

        public bool FindFocus(string clientID, ZENLELIO.MTB.Api.MTBCmdSetModes mode, double focusPositionLimit, string unit, int timeout)
        {
            if ((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) == ZENLELIO.MTB.Api.MTBComponentAccessibility.None)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotControllable);
            }
            if (this.IsLockedForOtherClient(clientID))
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), ZENLELIO.MTB.Api.MTBExceptionCode.CorruptedLockingID);
            }
            return FindFocusCmd(m_Focus.PositionScales[unit].GetADValue(focusPositionLimit), mode, timeout);
        }

        /// <summary>
        /// Asks the device to take the current position as the offset: no offset value is sent and
        /// the resulting offset is not returned.
        /// </summary>
        public bool SetFocusPositionOffsetForCurrentPosition(ZENLELIO.MTB.Api.MTBCmdSetModes mode)
        {
            if ((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) == ZENLELIO.MTB.Api.MTBComponentAccessibility.None)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotControllable);
            }
            if (base.IsLocked)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errLocked"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsLocked);
            }
            return SetFocusPositionOffsetCmd(null, mode, -1);
        }
        public bool SetFocusPositionOffsetForCurrentPosition(ZENLELIO.MTB.Api.MTBCmdSetModes mode, int timeout)
        {
            if ((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) == ZENLELIO.MTB.Api.MTBComponentAccessibility.None)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotControllable);
            }
            if (base.IsLocked)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errLocked"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsLocked);
            }
            return SetFocusPositionOffsetCmd(null, mode, timeout);
        }

        public bool SetFocusPositionOffsetForCurrentPosition(string clientID, ZENLELIO.MTB.Api.MTBCmdSetModes mode)
        {
            if ((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) == ZENLELIO.MTB.Api.MTBComponentAccessibility.None)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotControllable);
            }
            if (this.IsLockedForOtherClient(clientID))
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), ZENLELIO.MTB.Api.MTBExceptionCode.CorruptedLockingID);
            }
            return SetFocusPositionOffsetCmd(null, mode, -1);
        }
        public bool SetFocusPositionOffsetForCurrentPosition(string clientID, ZENLELIO.MTB.Api.MTBCmdSetModes mode, int timeout)
        {
            if ((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) == ZENLELIO.MTB.Api.MTBComponentAccessibility.None)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotControllable);
            }
            if (this.IsLockedForOtherClient(clientID))
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), ZENLELIO.MTB.Api.MTBExceptionCode.CorruptedLockingID);
            }
            return SetFocusPositionOffsetCmd(null, mode, timeout);
        }


        /// <summary>
        /// Always waits synchronously so the resulting offset can be returned. The device value is
        /// divided by 1000, so 2500 becomes 2.5. When no result was received the outputs fall back
        /// to 0 and relative, and the return value tells the cases apart.
        /// </summary>
        public bool SetFocusPositionOffsetForCurrentPosition(out double offset, out ZENLELIO.MTB.Api.MTBOffsetMode offsetMode)
        {
            if ((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) == ZENLELIO.MTB.Api.MTBComponentAccessibility.None)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotControllable);
            }
            if (base.IsLocked)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errLocked"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsLocked);
            }
            int? offsetADValue;
            ZENLELIO.MTB.Api.MTBOffsetMode? offsetModeValue;
            bool ret = SetFocusPositionOffsetCmd(null, null, MTBCmdSetModes.Synchronous, -1, out offsetADValue, out offsetModeValue);
            offset = offsetADValue != null ? offsetADValue.Value / 1000d : 0;
            offsetMode = offsetModeValue != null ? offsetModeValue.Value : ZENLELIO.MTB.Api.MTBOffsetMode.relative;
            return ret;
        }

        public bool SetFocusPositionOffsetForCurrentPosition(out double offset, out ZENLELIO.MTB.Api.MTBOffsetMode offsetMode, int timeout)
        {
            if ((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) == ZENLELIO.MTB.Api.MTBComponentAccessibility.None)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotControllable);
            }
            if (base.IsLocked)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errLocked"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsLocked);
            }
            int? offsetADValue;
            ZENLELIO.MTB.Api.MTBOffsetMode? offsetModeValue;
            bool ret = SetFocusPositionOffsetCmd(null, null, MTBCmdSetModes.Synchronous, timeout, out offsetADValue, out offsetModeValue);
            offset = offsetADValue != null ? offsetADValue.Value / 1000d : 0;
            offsetMode = offsetModeValue != null ? offsetModeValue.Value : ZENLELIO.MTB.Api.MTBOffsetMode.relative;
            return ret;
        }

        public bool SetFocusPositionOffsetForCurrentPosition(string clientID, out double offset, out ZENLELIO.MTB.Api.MTBOffsetMode offsetMode)
        {
            if ((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) == ZENLELIO.MTB.Api.MTBComponentAccessibility.None)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotControllable);
            }
            if (this.IsLockedForOtherClient(clientID))
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), ZENLELIO.MTB.Api.MTBExceptionCode.CorruptedLockingID);
            }
            int? offsetADValue;
            ZENLELIO.MTB.Api.MTBOffsetMode? offsetModeValue;
            bool ret = SetFocusPositionOffsetCmd(null, null, MTBCmdSetModes.Synchronous, -1, out offsetADValue, out offsetModeValue);
            offset = offsetADValue != null ? offsetADValue.Value / 1000d : 0;
            offsetMode = offsetModeValue != null ? offsetModeValue.Value : ZENLELIO.MTB.Api.MTBOffsetMode.relative;
            return ret;
        }

        public bool SetFocusPositionOffsetForCurrentPosition(string clientID, out double offset, out ZENLELIO.MTB.Api.MTBOffsetMode offsetMode, int timeout)
        {
            if ((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) == ZENLELIO.MTB.Api.MTBComponentAccessibility.None)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotControllable);
            }
            if (this.IsLockedForOtherClient(clientID))
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), ZENLELIO.MTB.Api.MTBExceptionCode.CorruptedLockingID);
            }
            int? offsetADValue;
            ZENLELIO.MTB.Api.MTBOffsetMode? offsetModeValue;
            bool ret = SetFocusPositionOffsetCmd(null, null, MTBCmdSetModes.Synchronous, timeout, out offsetADValue, out offsetModeValue);
            offset = offsetADValue != null ? offsetADValue.Value / 1000d : 0;
            offsetMode = offsetModeValue != null ? offsetModeValue.Value : ZENLELIO.MTB.Api.MTBOffsetMode.relative;
            return ret;
        }

        /// <summary>
        /// The offset is scaled by 1000 and rounded to the nearest integer before sending: 1.2346
        /// becomes 1235 and -0.75 becomes -750. This overload does not pass the device's reply
        /// values back.
        /// </summary>
        public bool SetFocusPositionOffset(ZENLELIO.MTB.Api.MTBCmdSetModes mode, double offset, ZENLELIO.MTB.Api.MTBOffsetMode offsetMode)
        {
            if ((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) == ZENLELIO.MTB.Api.MTBComponentAccessibility.None)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotControllable);
            }
            if (base.IsLocked)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errLocked"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsLocked);
            }
            int? newOffset;
            ZENLELIO.MTB.Api.MTBOffsetMode? newOffsetMode;
            return SetFocusPositionOffsetCmd((int)Math.Round(offset * 1000d), offsetMode, mode, -1, out newOffset, out newOffsetMode);
        }

        public bool SetFocusPositionOffset(ZENLELIO.MTB.Api.MTBCmdSetModes mode, double offset, ZENLELIO.MTB.Api.MTBOffsetMode offsetMode, int timeout)
        {
            if ((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) == ZENLELIO.MTB.Api.MTBComponentAccessibility.None)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotControllable);
            }
            if (base.IsLocked)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errLocked"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsLocked);
            }
            int? newOffset;
            ZENLELIO.MTB.Api.MTBOffsetMode? newOffsetMode;
            return SetFocusPositionOffsetCmd((int)Math.Round(offset * 1000d), offsetMode, mode, timeout, out newOffset, out newOffsetMode);
        }

        public bool SetFocusPositionOffset(string clientID, ZENLELIO.MTB.Api.MTBCmdSetModes mode, double offset, ZENLELIO.MTB.Api.MTBOffsetMode offsetMode)
        {
            if ((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) == ZENLELIO.MTB.Api.MTBComponentAccessibility.None)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotControllable);
            }
            if (this.IsLockedForOtherClient(clientID))
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), ZENLELIO.MTB.Api.MTBExceptionCode.CorruptedLockingID);
            }
            int? newOffset;
            ZENLELIO.MTB.Api.MTBOffsetMode? newOffsetMode;
            return SetFocusPositionOffsetCmd((int)Math.Round(offset * 1000d), offsetMode, mode, -1, out newOffset, out newOffsetMode);
        }

        public bool SetFocusPositionOffset(string clientID, ZENLELIO.MTB.Api.MTBCmdSetModes mode, double offset, ZENLELIO.MTB.Api.MTBOffsetMode offsetMode, int timeout)
        {
            if ((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) == ZENLELIO.MTB.Api.MTBComponentAccessibility.None)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotControllable);
            }
            if (this.IsLockedForOtherClient(clientID))
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), ZENLELIO.MTB.Api.MTBExceptionCode.CorruptedLockingID);
            }
            int? newOffset;
            ZENLELIO.MTB.Api.MTBOffsetMode? newOffsetMode;
            return SetFocusPositionOffsetCmd((int)Math.Round(offset * 1000d), offsetMode, mode, timeout, out newOffset, out newOffsetMode);
        }

        /// <summary>
        /// Synchronous variant that also returns the offset and mode reported in the completion,
        /// divided by 1000; on failure or timeout they are 0 and relative.
        /// </summary>
        public bool SetFocusPositionOffset(double offset, ZENLELIO.MTB.Api.MTBOffsetMode offsetMode, out double newOffset, out ZENLELIO.MTB.Api.MTBOffsetMode newOffsetMode)
        {
            if ((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) == ZENLELIO.MTB.Api.MTBComponentAccessibility.None)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotControllable);
            }
            if (base.IsLocked)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errLocked"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsLocked);
            }
            int? newOffsetADValue;
            ZENLELIO.MTB.Api.MTBOffsetMode? newOffsetModeValue;
            bool ret = SetFocusPositionOffsetCmd((int)Math.Round(offset * 1000d), offsetMode, MTBCmdSetModes.Synchronous, -1, out newOffsetADValue, out newOffsetModeValue);
            newOffset = newOffsetADValue != null ? newOffsetADValue.Value / 1000d : 0;
            newOffsetMode = newOffsetModeValue != null ? newOffsetModeValue.Value : ZENLELIO.MTB.Api.MTBOffsetMode.relative;
            return ret;
        }

        public bool SetFocusPositionOffset(double offset, ZENLELIO.MTB.Api.MTBOffsetMode offsetMode, out double newOffset, out ZENLELIO.MTB.Api.MTBOffsetMode newOffsetMode, int timeout)
        {
            if ((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) == ZENLELIO.MTB.Api.MTBComponentAccessibility.None)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotControllable);
            }
            if (base.IsLocked)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errLocked"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsLocked);
            }
            int? newOffsetADValue;
            ZENLELIO.MTB.Api.MTBOffsetMode? newOffsetModeValue;
            bool ret = SetFocusPositionOffsetCmd((int)Math.Round(offset * 1000d), offsetMode, MTBCmdSetModes.Synchronous, timeout, out newOffsetADValue, out newOffsetModeValue);
            newOffset = newOffsetADValue != null ? newOffsetADValue.Value / 1000d : 0;
            newOffsetMode = newOffsetModeValue != null ? newOffsetModeValue.Value : ZENLELIO.MTB.Api.MTBOffsetMode.relative;
            return ret;
        }

        public bool SetFocusPositionOffset(string clientID, double offset, ZENLELIO.MTB.Api.MTBOffsetMode offsetMode, out double newOffset, out ZENLELIO.MTB.Api.MTBOffsetMode newOffsetMode)
        {
            if ((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) == ZENLELIO.MTB.Api.MTBComponentAccessibility.None)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotControllable);
            }
            if (this.IsLockedForOtherClient(clientID))
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), ZENLELIO.MTB.Api.MTBExceptionCode.CorruptedLockingID);
            }
            int? newOffsetADValue;
            ZENLELIO.MTB.Api.MTBOffsetMode? newOffsetModeValue;
            bool ret = SetFocusPositionOffsetCmd((int)Math.Round(offset * 1000d), offsetMode, MTBCmdSetModes.Synchronous, -1, out newOffsetADValue, out newOffsetModeValue);
            newOffset = newOffsetADValue != null ? newOffsetADValue.Value / 1000d : 0;
            newOffsetMode = newOffsetModeValue != null ? newOffsetModeValue.Value : ZENLELIO.MTB.Api.MTBOffsetMode.relative;
            return ret;
        }

        public bool SetFocusPositionOffset(string clientID, double offset, ZENLELIO.MTB.Api.MTBOffsetMode offsetMode, out double newOffset, out ZENLELIO.MTB.Api.MTBOffsetMode newOffsetMode, int timeout)
        {
            if ((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) == ZENLELIO.MTB.Api.MTBComponentAccessibility.None)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotControllable);
            }
            if (this.IsLockedForOtherClient(clientID))
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), ZENLELIO.MTB.Api.MTBExceptionCode.CorruptedLockingID);
            }
            int? newOffsetADValue;
            ZENLELIO.MTB.Api.MTBOffsetMode? newOffsetModeValue;
            bool ret = SetFocusPositionOffsetCmd((int)Math.Round(offset * 1000d), offsetMode, MTBCmdSetModes.Synchronous, timeout, out newOffsetADValue, out newOffsetModeValue);
            newOffset = newOffsetADValue != null ? newOffsetADValue.Value / 1000d : 0;
            newOffsetMode = newOffsetModeValue != null ? newOffsetModeValue.Value : ZENLELIO.MTB.Api.MTBOffsetMode.relative;
            return ret;
        }

        public void GetFocusPositionOffset(out double offset, out ZENLELIO.MTB.Api.MTBOffsetMode offsetMode)
        {
            // User wants to read the offset, but not up to date
            if ((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) == ZENLELIO.MTB.Api.MTBComponentAccessibility.None)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotControllable);
            }
            // With monitoring on, the cache is kept current by class 7 sub-number 2 messages, so
            // no read is made; otherwise the value is read now, the change event raised if it
            // differs, and the cache updated.
            if (!base.IsMonitoring)
            {
                int offsetADValue;
                ZENLELIO.MTB.Api.MTBOffsetMode offsetModeValue;
                ReadFocusPositionOffset(out offsetADValue, out offsetModeValue);
                this.OnMTBFocusPositionOffsetChanged(offsetADValue, offsetModeValue);
                m_FocusPositionOffset = offsetADValue;
                m_FocusPositionOffsetMode = offsetModeValue;
            }
            // Converted from device units: 2500 is returned as 2.5.
            offset = (double)m_FocusPositionOffset / 1000;
            offsetMode = m_FocusPositionOffsetMode;
        }

        /// <summary>
        /// Converts the device's integer range to user units by dividing by 1000: min -3000 and max
        /// 4500 become -3.0 and 4.5. A failed read gives 0 and 0.
        /// </summary>
        public void GetCalculatedFocusPositionOffsetRange(out double minValue, out double maxValue,
            short objectiveChangerPosition, short tubelensChangerPosition, short cameraChangerPosition, ZENLELIO.MTB.Api.MTBOpticalMaterial bottomMaterial, int bottomThickness)
        {
            if ((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) == ZENLELIO.MTB.Api.MTBComponentAccessibility.None)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotControllable);
            }
            int min;
            int max;
            ReadCalculatedFocusPositionOffsetRange(out min, out max, objectiveChangerPosition, tubelensChangerPosition, cameraChangerPosition, bottomMaterial, bottomThickness);
            minValue = ((double)min) / 1000;
            maxValue = ((double)max) / 1000;
        }

        bool IMTBFocusStabilizerLiveCellScanner.SetOperationMode(ZENLELIO.MTB.Api.MTBFocusStabilizer2OperationMode mode)
        {
            return base.SetOperationMode(mode);
        }

        bool IMTBFocusStabilizerLiveCellScanner.SetOperationMode(string clientID, ZENLELIO.MTB.Api.MTBFocusStabilizer2OperationMode mode)
        {
            return base.SetOperationMode(clientID, mode);
        }

        ZENLELIO.MTB.Api.MTBFocusStabilizer2OperationMode IMTBFocusStabilizerLiveCellScanner.GetOperationMode()
        {
            return base.GetOperationMode();
        }

        bool IMTBFocusStabilizerLiveCellScanner.Stop(ZENLELIO.MTB.Api.MTBCmdSetModes mode)
        {
            return base.Stop(mode);
        }

        bool IMTBFocusStabilizerLiveCellScanner.Stop(ZENLELIO.MTB.Api.MTBCmdSetModes mode, int timeout)
        {
            return base.Stop(mode, timeout);
        }

        bool IMTBFocusStabilizerLiveCellScanner.Stop(string clientID, ZENLELIO.MTB.Api.MTBCmdSetModes mode)
        {
            return base.Stop(clientID, mode);
        }

        bool IMTBFocusStabilizerLiveCellScanner.Stop(string clientID, ZENLELIO.MTB.Api.MTBCmdSetModes mode, int timeout)
        {
            return base.Stop(clientID, mode, timeout);
        }

        /// <summary>
        /// Forwards to the base class event, so both access paths share one subscriber list.
        /// </summary>
        event ZENLELIO.MTB.Api.MTBFocusStabilizer2OperationModeChangedHandler IMTBFocusStabilizerLiveCellScanner.MTBOperationModeChangedEvent
        {
            add
            {
                base.MTBOperationModeChangedEvent += value;
            }
            remove
            {
                base.MTBOperationModeChangedEvent -= value;
            }
        }

        /// <summary>
        /// Returns false without an exception for application versions below 0.04f, since
        /// SetBottomPropertiesCmd sends nothing there.
        /// </summary>
        public bool SetBottomProperties(ZENLELIO.MTB.Api.MTBOpticalMaterial material, int thickness)
        {
            if ((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) == ZENLELIO.MTB.Api.MTBComponentAccessibility.None)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotControllable);
            }
            if (base.IsLocked)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errLocked"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsLocked);
            }
            return this.SetBottomPropertiesCmd(material, thickness);
        }

        public bool SetBottomProperties(string clientID, ZENLELIO.MTB.Api.MTBOpticalMaterial material, int thickness)
        {
            if ((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) == ZENLELIO.MTB.Api.MTBComponentAccessibility.None)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotControllable);
            }
            if (this.IsLockedForOtherClient(clientID))
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), ZENLELIO.MTB.Api.MTBExceptionCode.CorruptedLockingID);
            }
            return this.SetBottomPropertiesCmd(material, thickness);
        }

        /// <summary>
        /// Same caching rule as GetFocusPositionOffset: the hardware is read only when monitoring
        /// is off; thickness is returned unscaled.
        /// </summary>
        public void GetBottomProperties(out ZENLELIO.MTB.Api.MTBOpticalMaterial material, out int thickness)
        {
            if ((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) == ZENLELIO.MTB.Api.MTBComponentAccessibility.None)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotControllable);
            }
            // User wants to read the material and thickness, but not up to date
            if (!base.IsMonitoring)
            {
                ZENLELIO.MTB.Api.MTBOpticalMaterial material1;
                int thickness1;
                this.ReadBottomProperties(out material1, out thickness1);
                this.OnMTBBottomPropertiesChanged(material1, thickness1);
                m_BottomMaterial = material1;
                m_BottomThickness = thickness1;
            }
            material = m_BottomMaterial;
            thickness = m_BottomThickness;
        }

        /// <summary>
        /// The wrapper only checks accessibility and locking; the result is whatever
        /// SaveCurrentGridPositionAsDefaultCmd reports.
        /// </summary>
        public bool SaveCurrentGridPositionAsDefault(out float gridPosition)
        {
            if ((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) == ZENLELIO.MTB.Api.MTBComponentAccessibility.None)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotControllable);
            }
            if (base.IsLocked)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errLocked"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsLocked);
            }
            return this.SaveCurrentGridPositionAsDefaultCmd(out gridPosition);
        }

        public bool SaveCurrentGridPositionAsDefault(string clientID, out float gridPosition)
        {
            if ((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) == ZENLELIO.MTB.Api.MTBComponentAccessibility.None)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotControllable);
            }
            if (this.IsLockedForOtherClient(clientID))
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), ZENLELIO.MTB.Api.MTBExceptionCode.CorruptedLockingID);
            }
            return this.SaveCurrentGridPositionAsDefaultCmd(out gridPosition);
        }

        /// <summary>
        /// Device errors are reported through the error event, not through an exception or a return
        /// value.
        /// </summary>
        public void SaveFactorySettings()
        {
            if ((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) == ZENLELIO.MTB.Api.MTBComponentAccessibility.None)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotControllable);
            }
            if (base.IsLocked)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errLocked"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsLocked);
            }
            this.SaveFactorySettingsCmd();
        }

        /// <summary>
        /// Like SaveFactorySettings, errors from the device arrive only through the error event.
        /// </summary>
        public void ResetToFactorySettings()
        {
            if ((this.m_Accessibility & ZENLELIO.MTB.Api.MTBComponentAccessibility.Controllable) == ZENLELIO.MTB.Api.MTBComponentAccessibility.None)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errNotControllable"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsNotControllable);
            }
            if (base.IsLocked)
            {
                throw new ZENLELIO.MTB.Api.MTBException(MTBResource.Instance.GetResString("errLocked"), ZENLELIO.MTB.Api.MTBExceptionCode.DeviceIsLocked);
            }
            this.ResetToFactorySettingsCmd();
        }

        #endregion
        #endregion
    }
}
