namespace ZENLELIO.MTB.MicControl
{
    using System;
    using System.Reflection;
    using CZCANSRVLib;
    using System.Threading;
    using ZENLELIO.MTB.Api;
    using log4net;

    /// <summary>
    /// Provides access to the Immersion Handling for Castor
    /// </summary>
    public class MTBImmersionHandlingCastor : MTBImmersionHandling
    {
        /// <summary>
        /// The static log instance of this class (thread-safe)
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Holds the reference to the definite focus
        /// </summary>
        private MTBCtrlFocusStabilizerLiveCellScanner m_DefiniteFocus;

        /// <summary>
        /// Holds the can completer
        /// </summary>
        private ManualResetEvent m_CompletionEvent;

        /// <summary>
        /// Initializes a new instance of the MTBImmersionHandlingCastor class
        /// </summary>
        /// <param name="microscopeManager">The owning microscope manager.</param>
        public MTBImmersionHandlingCastor(MTBCtrlMicroscopeManager microscopeManager)
            : base(microscopeManager)
        {
            // The event starts unsignalled. Each create or remove call resets it, and
            // OnImmersionCompleted sets it.
            this.m_CompletionEvent = new ManualResetEvent(false);
            this.m_HasImmersionCreation = true;
            this.m_HasImmersionRemoval = true;
            this.m_HasAutoImmersion = true;
            // This stand supports creation, removal and auto immersion only. Priming and renewal
            // are reported as unavailable.
            this.m_HasImmersionPriming = false;
            this.m_HasImmersionRenewal = false;
        }

        /// <summary>
        /// This method analyzes incoming messages for this filter.
        /// </summary>
        /// <param name="msgType">The message type.</param>
        /// <param name="destAddr">The destination (own) address.</param>
        /// <param name="sourceAddr">The source address.</param>
        /// <param name="cmdClass">The command class.</param>
        /// <param name="cmdNr">The command number.</param>
        /// <param name="cmdSubNr">The command sub-number.</param>
        /// <param name="PID">The process identification.</param>
        /// <param name="message">The message from the can bus.</param>
        public void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            byte[] messageData = null;
            // The bus delivers DBNull when a message has no payload. Any other non-byte[] payload
            // would throw on the cast.
            if (message != DBNull.Value)
            {
                messageData = (byte[])message;
            }

            if (messageData == null || messageData.Length == 0)
            {
                // Wrong data.
                return;
            }

            // Only events coming from the own stand are of interest
            if (msgType != CZCom_MessageType.msgNormal || sourceAddr != (short)((MTBCtrlCanPortDevice)this.m_OwnerMicroscopeManager.Device).CanNodeAddress)
            {
                return;
            }

            // Only command numbers 21 and 160 carry immersion information. Everything else is
            // dropped early.
            if (cmdNr != 21 && cmdNr != 160)
            {
                return;
            }

            switch (cmdClass)
            {
                case 0x07:
                    switch (cmdSubNr)
                    {
                        case 0x04:
                            // Auto immersion status events
                            if (cmdNr == 21)
                            {
                                // The descriptor class (1 word) and the sub command (1 byte) have to be read
                                object[] parameter = (object[])MTBTool.ConvertCan29Data(messageData, new Type[] { typeof(short), typeof(byte) });
                                // This event carries the descriptor class and the sub command.
                                // Only class 4096 with sub command 95 is the auto immersion flag
                                // written by SetAutoImmersionOnOffCmd.
                                short wClass = (short)parameter[0];
                                byte subCmd = (byte)parameter[1];
                                if (wClass == 4096 && subCmd == 95)
                                {
                                    // Update auto immersion state
                                    MTBOnOff autoImmersionState = (MTBTool.ConvertCan29UShort(messageData, 4) == 0) ? MTBOnOff.Off : MTBOnOff.On;
                                    this.UpdateAutoImmersion(autoImmersionState);
                                }
                            }

                            break;
                        case 0x59:

                            // Immersion available events
                            bool immersionAvailable;
                            MTBImmersionWorkingState immersionState;
                            // The first status byte has these meanings: 0x01 means no immersion
                            // and 0x02 means immersion present, both while idle. 0x11 and 0x12
                            // mean creating and removing, and during those the last known
                            // availability is kept.
                            switch (messageData[0])
                            {
                                case 0x01:
                                    immersionAvailable = false;
                                    immersionState = MTBImmersionWorkingState.Idle;
                                    break;
                                case 0x02:
                                    immersionAvailable = true;
                                    immersionState = MTBImmersionWorkingState.Idle;
                                    break;
                                case 0x11:
                                    immersionAvailable = this.m_ImmersionAvailable;
                                    immersionState = MTBImmersionWorkingState.Creating;
                                    break;
                                case 0x12:
                                    immersionAvailable = this.m_ImmersionAvailable;
                                    immersionState = MTBImmersionWorkingState.Removing;
                                    break;
                                default:
                                    immersionAvailable = this.m_ImmersionAvailable;
                                    immersionState = MTBImmersionWorkingState.Idle;
                                    break;
                            }

                            // Availability is updated before the working state, so a listener
                            // reacting to the state sees the new availability.
                            this.UpdateImmersionAvailable(immersionAvailable);
                            this.UpdateImmersionWorkingState(immersionState);
                            break;
                    }

                    break;

                // Class 0x09 with sub number 0x59 is the completion reply to the create or remove
                // command.
                case 0x09:
                    if (cmdSubNr == 0x59)
                    {
                        // Command is "ready"
                        if (messageData.Length >= 2 && messageData[1] != 0)
                        {
                            // Write error
                            ((MTBCtrlMicroscopeManagerCastor)this.m_OwnerMicroscopeManager).OnCan29Error(messageData[1], ((MTBCtrlCanPortDevice)this.m_OwnerMicroscopeManager.Device).CanProcIDs.GetTag(PID));
                        }

                        ((MTBCtrlCanPortDevice)this.m_OwnerMicroscopeManager.Device).CanProcIDs.ReleaseID(PID);
                        // The process id is released and completion is signalled even when the
                        // reply reports an error. Otherwise a synchronous caller would wait until
                        // its timeout.
                        this.OnImmersionCompleted();
                    }

                    break;
            }
        }

        /// <summary>
        /// Called when the create/remove immersion has been completed.
        /// </summary>
        private void OnImmersionCompleted()
        {
            // This clears the Initializing busy state set by the create and remove commands, then
            // wakes any waiting caller.
            this.m_OwnerMicroscopeManager.Device.UpdateComponentIsBusy(this.m_OwnerMicroscopeManager.ID, BusyState.Normal);
            this.m_CompletionEvent.Set();
        }

        /// <summary>
        /// Performs the final step for initialization by contacting the real hardware.
        /// </summary>
        /// <returns>True on success, false on error.</returns>
        public override bool InitFromHardware()
        {
            if (!base.InitFromHardware())
            {
                return false;
            }

            // The focus component may be missing. The commands check it for null before stopping
            // it.
            this.m_DefiniteFocus = (MTBCtrlFocusStabilizerLiveCellScanner)this.m_OwnerMicroscopeManager.Device.Root.GetComponentFullConfig("MTBFocusStabilizerLiveCellScanner");
            return true;
        }

        /// <summary>
        /// Triggers the creation of the immersion on the hardware.
        /// </summary>
        /// <param name="mode">The mode with which the command is to be executed.</param>
        /// <returns>True if the command was scheduled successfully for execution, false otherwise.</returns>
        protected override bool CreateImmersionCmd(MTBCmdSetModes mode)
        {
            // The Initializing busy state doubles as the "immersion running" marker, so a second
            // command is refused while one is in progress.
            if (this.m_OwnerMicroscopeManager.IsBusyState == BusyState.Initializing)
            {
                return false;
            }

            // The busy state must be set before sending, so a concurrent call is rejected. Every
            // failure path after this point must reset it to Idle.
            this.m_OwnerMicroscopeManager.Device.UpdateComponentIsBusy(this.m_OwnerMicroscopeManager.ID, BusyState.Initializing);

            // Turn off the autofocus
            if (this.m_DefiniteFocus != null)
            {
                // The focus stabilizer is stopped synchronously, within 2000 ms, before the fluid
                // changes.
                this.m_DefiniteFocus.StopCmd(MTBCmdSetModes.Synchronous, 2000);
            }

            // Define this call for synchronizing
            this.m_CompletionEvent.Reset();
            // Creation is given 240000 ms, both for the process id and for the synchronous wait
            // below. Keep the two values equal.
            short pid = ((MTBCtrlCanPortDevice)this.m_OwnerMicroscopeManager.Device).CanProcIDs.RequestID(240000, this.OnImmersionCompleted, this.m_OwnerMicroscopeManager.ID, null);
            // Payload 2 requests creation and payload 1 requests removal, on the same command
            // 160/89.
            byte[] preData = new byte[] { 2 };
            if (!this.m_OwnerMicroscopeManager.SendMessage((short)25, (short)160, (short)89, pid, preData))
            {
                ((MTBCtrlCanPortDevice)this.m_OwnerMicroscopeManager.Device).CanProcIDs.ReleaseID(pid);
                this.m_OwnerMicroscopeManager.Device.UpdateComponentIsBusy(this.m_OwnerMicroscopeManager.ID, BusyState.Normal);
                return false;
            }

            if ((mode & MTBCmdSetModes.Synchronous) == MTBCmdSetModes.Synchronous)
            {
                if (!this.m_CompletionEvent.WaitOne(240000, false))
                {
                    log.ErrorFormat("Timeout on creating immersion for {0}", this.m_OwnerMicroscopeManager.ID);
                    // On timeout the busy state stays Initializing until a completion message
                    // arrives, so further commands are refused until then.
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Triggers the removal of the immersion on the hardware.
        /// </summary>
        /// <param name="mode">The mode with which the command is to be executed.</param>
        /// <returns>True if the command was scheduled successfully for execution, false otherwise.</returns>
        protected override bool RemoveImmersionCmd(MTBCmdSetModes mode)
        {
            if (this.m_OwnerMicroscopeManager.IsBusyState == BusyState.Initializing)
            {
                return false;
            }

            this.m_OwnerMicroscopeManager.Device.UpdateComponentIsBusy(this.m_OwnerMicroscopeManager.ID, BusyState.Initializing);

            // Turn off the autofocus
            if (this.m_DefiniteFocus != null)
            {
                this.m_DefiniteFocus.StopCmd(MTBCmdSetModes.Synchronous, 2000);
            }

            // Define this call for synchronizing
            this.m_CompletionEvent.Reset();
            // Removal is given 20000 ms, both for the process id and for the wait below.
            short pid = ((MTBCtrlCanPortDevice)this.m_OwnerMicroscopeManager.Device).CanProcIDs.RequestID(20000, this.OnImmersionCompleted, this.m_OwnerMicroscopeManager.ID, null);
            byte[] preData = new byte[] { 1 };
            if (!this.m_OwnerMicroscopeManager.SendMessage((short)25, (short)160, (short)89, pid, preData))
            {
                ((MTBCtrlCanPortDevice)this.m_OwnerMicroscopeManager.Device).CanProcIDs.ReleaseID(pid);
                this.m_OwnerMicroscopeManager.Device.UpdateComponentIsBusy(this.m_OwnerMicroscopeManager.ID, BusyState.Normal);
                return false;
            }

            if ((mode & MTBCmdSetModes.Synchronous) == MTBCmdSetModes.Synchronous)
            {
                if (!this.m_CompletionEvent.WaitOne(20000, false))
                {
                    log.ErrorFormat("Timeout on removing immersion for {0}", this.m_OwnerMicroscopeManager.ID);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads whether the immersion is available on the current hardware.
        /// </summary>
        /// <returns>True if immersion is available, false otherwise.</returns>
        protected override bool ReadImmersionAvailable()
        {
            object data;
            // A failed read is reported as "not available" rather than as an error.
            if (!this.m_OwnerMicroscopeManager.SendReadMessage((short)24, (short)160, (short)89, null, out data, 0))
            {
                return false;
            }

            // Only status 0x02 counts as available, which matches the event handling for 0x02.
            // This includes the creating and removing states 0x11 and 0x12 being read as not
            // available.
            return ((byte[])data)[0] == 0x2;
        }

        /// <summary>
        /// This method sets the state of auto immersion onto the hardware for given device
        /// </summary>
        /// <param name="onOff">sets the value for auto immersion onto the device</param>
        protected override void SetAutoImmersionOnOffCmd(MTBOnOff onOff)
        {
            ((MTBCtrlCan29Device)this.m_OwnerMicroscopeManager.Device).BeginWriteSession("MTBServer");
            ((MTBCtrlCan29Device)this.m_OwnerMicroscopeManager.Device).WriteDescriptor("MTBServer", true, (ushort)4096, (ushort)95, (ushort)(onOff == MTBOnOff.On ? 1 : 0));
            ((MTBCtrlCan29Device)this.m_OwnerMicroscopeManager.Device).EndWriteSession("MTBServer");
        }

        /// <summary>
        /// This method reads the current auto immersion state from the device.
        /// </summary>
        /// <returns>The current auto immersion state.</returns>
        protected override MTBOnOff ReadAutoImmersionOnOff()
        {
            // Any value other than 1, including a failed or odd read, is treated as Off.
            if ((ushort)((MTBCtrlCan29Device)this.m_OwnerMicroscopeManager.Device).ReadDescriptorCmd(true, (ushort)4096, (ushort)95, typeof(ushort)) != 1)
            {
                return MTBOnOff.Off;
            }

            return MTBOnOff.On;
        }

        /// <summary>
        /// This method reads the current immersion working state from the device.
        /// </summary>
        /// <returns>The current immersion working state.</returns>
        protected override MTBImmersionWorkingState ReadImmersionWorkingState()
        {
            object data;
            if (!this.m_OwnerMicroscopeManager.SendReadMessage((short)24, (short)160, (short)89, null, out data, 0))
            {
                // A failed read is reported as Idle.
                return MTBImmersionWorkingState.Idle;
            }

            switch (((byte[])data)[0])
            {
                case 0x11:
                    return MTBImmersionWorkingState.Creating;
                case 0x12:
                    return MTBImmersionWorkingState.Removing;
                default:
                    return MTBImmersionWorkingState.Idle;
            }
        }
    }
}
