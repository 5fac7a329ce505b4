/*
 * Drives a microscope over a CAN connection. It maps a fixed table of 27 virtual keys between this
 * layer's indices and the device's key codes, sends key presses, and turns on and off the
 * parfocal, parcentral and objective-corr. focus corrections through descriptor 0x1000. Incoming
 * CAN messages go through AnalyseMessage, which keeps the cached on/off fields current and raises
 * the matching events. It also completes pending key commands and passes the message on to the
 * Castor sub-components made by the Create methods. A key command marks the component busy and
 * resets m_SettledEvent; its reply or timeout clears busy and sets the event again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ZENLELIO.MTB.Api;

using CZCANSRVLib;

namespace ZENLELIO.MTB.MicControl
{
	/// <summary>
	///   Mikroskop-Manager fuer Castor
	/// </summary>
    public class MTBCtrlMicroscopeManagerCastor : MTBCtrlCan29MicroscopeManager
    {
		#region Key management

        /// <summary>
        /// Links one virtual key's index on this layer (MTBIndex) to its device key code
        /// (CastorIndex) and a label. Being a struct, a failed lookup yields a default Key with
        /// Name null and both indices 0.
        /// </summary>
        private struct Key
        {
            internal int MTBIndex;
            internal int CastorIndex;
            internal string Name;

            public Key(int mtbIndex, int castorIndex, string name)
            {
                MTBIndex = mtbIndex;
                CastorIndex = castorIndex;
                Name = name;
            }
        }
        /// <summary>
        /// Holds the fixed key table and does lookups in both directions. Lookup by MTB index
        /// relies on each entry's MTBIndex being equal to its position in the list.
        /// </summary>
        private class CastorKeys
        {
            /// <summary>
            /// Entries must stay in MTBIndex order 0, 1, 2… because FromMTBIndex indexes the list
            /// directly. Device codes run from 0x20 to 0x3A, one per entry; for example, entry 7 is
            /// 0x27.
            /// </summary>
            internal List<Key> ListOfKeys = new List<Key>(new Key[]
            {
                new Key(0, 0x20, "LoadSample"),
                new Key(1, 0x21, "Devices"),
                new Key(2, 0x22, "DevicesOK"),
                new Key(3, 0x23, "DevicesCancel"),
                new Key(4, 0x24, "Status"),
                new Key(5, 0x25, "StatusOK"),
                new Key(6, 0x26, "CloseTray"),
                new Key(7, 0x27, "StartExperiment"),
                new Key(8, 0x28, "UnloadSample"),
                new Key(9, 0x29, "StopExperiment"),
                new Key(10, 0x2A, "PauseExperiment"),
                new Key(11, 0x2B, "ContinueExperiment"),
                new Key(12, 0x2C, "Dispense"),
                new Key(13, 0x2D, "DispenseNext"),
                new Key(14, 0x2E, "ExperimentCompletedOK"),
                new Key(15, 0x2F, "Visualize"),
                new Key(16, 0x30, "CloseVisualization"),
                new Key(17, 0x31, "UVDesinfectionStop"),
                new Key(18, 0x32, "ShutdownOptionsOK"),
                new Key(19, 0x33, "ShutdownOptionsCancel"),
                new Key(20, 0x34, "DispenseCancel"),
                new Key(21, 0x35, "SystemStatusGreenBack"),
                new Key(22, 0x36, "SystemStatusYellowBack"),
                new Key(23, 0x37, "SystemStatusRedBack"),
                new Key(24, 0x38, "GenericPopupOK"),
                new Key(25, 0x39, "PerfusionWarningOK"),
                new Key(26, 0x3A, "PerfusionWarningCancel"),
            });

            public int Count
            {
                get { return ListOfKeys.Count; }
            }

            /// <summary>
            /// Finds the first entry with the given device code by a linear search. When nothing
            /// matches, List.Find returns default(Key), so callers test Name for null.
            /// </summary>
            internal Key FromCastorIndex(int castorIndex)
            {
                return ListOfKeys.Find(delegate(Key key) { return key.CastorIndex == castorIndex; });
            }
            /// <summary>
            /// Indexes the list by position, so an index outside 0..Count-1 throws
            /// ArgumentOutOfRangeException instead of returning a default key.
            /// </summary>
            internal Key FromMTBIndex(int mtbIndex)
            {
                return ListOfKeys[mtbIndex];
            }

            /// <summary>
            /// Returns the labels in table order, so position i in the result is the label of MTB
            /// key i.
            /// </summary>
            internal ArrayList GetListOfNames()
            {
                ArrayList names = new ArrayList();

                foreach (Key key in ListOfKeys)
                {
                    names.Add(key.Name);
                }
                return names;
            }
        }
        /// <summary>
        /// The only key table this manager uses; Init takes the labels from it, and
        /// ExecuteVirtualKeyCmd and AnalyseMessage convert key indices through it.
        /// </summary>
        private CastorKeys m_Keys = new CastorKeys();

		#endregion

		#region Construction / Destruction

        /// <summary>
        ///   Konstruktor
        /// </summary>
        public MTBCtrlMicroscopeManagerCastor(MTBCtrlDevice device)
            : base(device)
        {
            // Registers the virtual-key command as synchronous in the base class's mode table.
            m_AvailableCmdSetModes["EXECUTEVIRTUALKEY"] = MTBCmdSetModes.Synchronous;

            // Set to 27, the number of entries in the key table.
            m_KeyCount = m_Keys.Count;
            m_HasLabeling = true;
            m_HasVirtualKeyExecution = true;

            m_HasParfocalCorrection = true;
            m_HasParfocalCorrectionSilentMode = true;
            m_HasParcentralCorrection = true;
            m_HasParcentralCorrectionSilentMode = true;

            m_HasObjectiveCorrFocusCorrection = true;
        }
		#endregion


        /// <summary>
        /// Freemode Taste kommt zurueck von Castor
        /// </summary>
        private void OnExecuteVirtualKeyCompleted(object dummy)
        {
            // Matches the WaitCallback signature so AnalyseMessage can queue the completion on the
            // thread pool; the state argument is ignored.
            OnExecuteVirtualKeyCompleted();
        }
        /// <summary>
        /// Runs either from a queued reply in AnalyseMessage or as the timeout callback passed to
        /// RequestID in ExecuteVirtualKeyCmd.
        /// </summary>
        private void OnExecuteVirtualKeyCompleted()
        {
            // When CanProcIDs reports RequestedForClient for this component, the busy state and
            // settled event are left as they are.
            if (((MTBCtrlCanPortDevice)m_Device).CanProcIDs.RequestedForClient(m_ID))
            {       // only for monitoring
                return;
            }

            // Busy is cleared before the event is set, so anything released by the event finds the
            // component no longer busy.
            m_Device.UpdateComponentIsBusy(m_ID, BusyState.Normal);
            m_SettledEvent.Set();
        }
        /// <summary>
        ///   nicht abgefangene CAN-Meldungen an Device weiterreichen
        /// </summary>
        protected override void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, 
                                               short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            // Stays null when the message is DBNull.Value; the branches below index data without
            // checking for null.
            byte[] data=null;
            if (message != DBNull.Value)
            {
                data = (byte[])message;
            }

            // Only normal messages from this device's own CAN node address go any further.
            if ((msgType != CZCom_MessageType.msgNormal)
              || (sourceAddr != ((MTBCtrlCanPortDevice)m_Device).CanNodeAddress)) return;

            // Any command number other than 0x15 or 0xA0 returns here, so the sub-components at
            // the end of this method never see those messages either.
            switch (cmdNr)
            {
                case 0x15:          // descriptor read/write
                case 0xA0:          // uiControl set messages
                    break;

                default:
                    return;
            }

            switch (cmdClass)
            {
                case 0x07:          // read or write descriptor
                    switch (cmdSubNr)
                    {
                        case 0x04:  // slave server access
                            if (cmdNr == 0x15)
                            {
                                // The first bytes are decoded as a short descriptor index followed
                                // by a byte sub index.
                                object[] typedData = MTBTool.ConvertCan29Data(data, new Type[] {typeof(short),
                                                                                                typeof(byte)});
                                short descIndex = (short)typedData[0];
                                switch (descIndex)
                                {
                                    case 0x1000:   
                                        // The sub indices 64, 65, 67, 68 and 73 match the ones
                                        // written by the Set…Cmd methods under index 4096
                                        // (0x1000). The new state is taken from data[4]: zero
                                        // means Off, any other value On.
                                        switch ((byte)typedData[1])
                                        {
                                            case 64: // parfocal correction
                                                MTBOnOff onOff = (data[4] == 0) ? MTBOnOff.Off : MTBOnOff.On;

                                                // The event fires before the cached field changes,
                                                // so a handler that reads the field still sees the
                                                // previous state.
                                                OnMTBParfocalCorrectionChangedEvent(onOff);
                                                m_ParfocalCorrectionOnOff = onOff;
                                                break;

                                            case 65: // parfocal correction silent mode
                                                 onOff = (data[4] == 0) ? MTBOnOff.Off : MTBOnOff.On;

                                                OnMTBParfocalCorrectionSilentModeOnOffChangedEvent(onOff);
                                                m_ParfocalCorrectionSilentModeOnOff = onOff;
                                                break;

                                            case 67: // parcentral correction
                                                onOff = (data[4] == 0) ? MTBOnOff.Off : MTBOnOff.On;

                                                OnMTBParcentralCorrectionOnOffChangedEvent(onOff);
                                                m_ParcentralCorrectionOnOff = onOff;
                                                break;

                                            case 68: // parcentral correction silent mode
                                                onOff = (data[4] == 0) ? MTBOnOff.Off : MTBOnOff.On;

                                                OnMTBParcentralCorrectionSilentModeOnOffChangedEvent(onOff);
                                                m_ParcentralCorrectionSilentModeOnOff = onOff;
                                                break;

                                            case 73: // Objective corr. Focus Corr.
                                                onOff = (data[4] == 0) ? MTBOnOff.Off : MTBOnOff.On;

                                                OnMTBObjectiveCorrFocusCorrectionChangedEvent(onOff);
                                                m_ObjectiveCorrFocusCorrectionOnOff = onOff;
                                                break;

                                            default:
                                                break;
                                        }
                                        break;

                                    default:
                                        break;
                                }
                            }
                            break;

                        case 0x54: //KeyCode_KeyGroup_UI_CastorControl_CastorGUISetKeyCode
                            // Codes below 0x20, the first entry in the table, are skipped, and so
                            // are messages whose second byte is 1. For example, data {0x27, 0x00}
                            // maps to the key with MTB index 7 and raises the key event with 7.
                            if (data[0] < 0x20 || data[1] == 1) break;      // up (relais on)
                            {
                                // FromCastorIndex returns a default Key, with a null Name, when no
                                // entry matches, so an unknown code raises no event.
                                Key key = m_Keys.FromCastorIndex(data[0]);

                                if (key.Name != null)
                                {
                                    OnMTBKeyFunctionsExecuteEvent(key.MTBIndex);
                                }
                            }
                            break;

                        default:
                            break;
                    }
                    break;

                case 0x09:
                    switch (cmdSubNr)
                    {
                        case 0x54: //KeyCode_KeyGroup_UI_CastorControl_CastorGUISetKeyCode
                            // The error byte is read only when at least three bytes arrived; a
                            // nonzero value is reported together with the tag stored for this
                            // process ID.
                            if (data.Length >= 3 &&
                                data[2] != 0)
                            {
                                base.OnCan29Error(data[2], ((MTBCtrlCanPortDevice)m_Device).CanProcIDs.GetTag(PID));
                            }
                            ((MTBCtrlCanPortDevice)m_Device).CanProcIDs.ReleaseID(PID);
                            // Completion runs on the thread pool, so the busy update and event
                            // signal happen outside this method.
                            System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(OnExecuteVirtualKeyCompleted));
                            break;

                        default:
                            break;
                    }
                    break;

                default:
                    break;
            }

            // Each sub-component that exists gets the same message after this manager's own
            // handling; each field is cast to its Castor type, which matches what the Create
            // methods below assign.
            if (m_ParfocalParcentralValues != null)
            {
                ((MTBParfocalParcentralValuesCastor) m_ParfocalParcentralValues).AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
            }
            if (m_ImmersionHandling != null)
            {
                ((MTBImmersionHandlingCastor) m_ImmersionHandling).AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
            }
            if (m_Statistics != null)
            {
                ((MTBStatisticsCastor) m_Statistics).AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
            }
            if (m_UIController != null)
            {
                ((MTBUIControllerCastor) m_UIController).AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
            }
        }


        protected override bool CreateParfocalParcentralValues()
        {
            // Creates the instance only once; later calls keep the existing object and still
            // return true.
            if (m_ParfocalParcentralValues == null)
            {
                m_ParfocalParcentralValues = new MTBParfocalParcentralValuesCastor(this);
            }
            return true;
        }
        /// <summary>
        /// MTBStatistics erzeugen
        /// </summary>
        protected override bool CreateStatistics()
        {
            // Unlike CreateParfocalParcentralValues, this replaces any existing instance on every
            // call.
            m_Statistics = new MTBStatisticsCastor(this);
            return true;
        }
        /// <summary>
        /// MTBImmersionHandling erzeugen
        /// </summary>
        protected override bool CreateImmersion()
        {
            // Replaces any existing instance on every call.
            m_ImmersionHandling = new MTBImmersionHandlingCastor(this);
            return true;
        }
        /// <summary>
        /// MTBUIController erzeugen
        /// </summary>
        protected override bool CreateUIController()
        {
            // Replaces any existing instance on every call.
            m_UIController = new MTBUIControllerCastor(this);
            return true;
        }

		#region Init
		/// <summary>
		///  Microscope and Key labels initialisieren
		/// </summary>
		public override void Init () 
		{
			// The base initialisation runs first, then the labels are replaced with the key table
			// names, so label i is the name of MTB key i.
			base.Init ();	
			m_KeyLabels = m_Keys.GetListOfNames();
		}
            

		/// <summary>
		///   Ueberlagerungen je nach Firmware-Version wegschalten
		///   -> InitFromHardware() aufrufen
		/// </summary>
		public override bool InitFromHardware ()
		{
			if (! base.InitFromHardware ()) return false;

			// With firmware below 0.02, the silent-mode capability of the parfocal correction is
			// reported as absent, which agrees with the early returns in its Set and Read methods.
			if (m_Device.ApplicationVersion < 0.02f) 
				m_HasParfocalCorrectionSilentMode = false;

			return true;
		}
		#endregion


        /// <summary>
        ///   Tastenbeschriftung setzen (nicht unterstuetzt)
        /// </summary>
        public override void SetKeyLabelCmd (int keyIndex, string label)
        {}

		/// <summary>
		///  Keylabel holen
		/// </summary>
		protected override string ReadKeyLabel (int keyIndex)
		{
			// Reads the list that Init filled from the key table; keyIndex must lie within 0..26.
			return (string )m_KeyLabels[keyIndex];
		}


        /// <summary>
        ///   explit die Virtuelle Taste keyIndex ausfuehren
        /// </summary> 
        public override bool ExecuteVirtualKeyCmd(int keyIndex, MTBCmdSetModes mode, int timeout)
        {
            // Only one key command can run at a time; a second call while busy fails at once
            // without sending anything.
            if (IsBusyState == BusyState.Busy) return false;

            m_Device.UpdateComponentIsBusy(m_ID, BusyState.Busy);
            m_SettledEvent.Reset();
            // The settled position is set to Int32.MinValue because a key command has no position
            // of its own.
            m_SettledPosition = Int32.MinValue;

            // The process ID lives 100 ms longer than the wait, so the reply normally arrives
            // first. A timeout of 2000 gives a lifetime of 2100; any timeout of 0 or less falls
            // back to m_SyncTimeout plus 100.
            short procID = ((MTBCtrlCanPortDevice)m_Device).CanProcIDs.RequestID((timeout > 0 ? timeout : m_SyncTimeout) + 100,
                                                                                 new ProcessIDTimeoutFunc(OnExecuteVirtualKeyCompleted),
                                                                                 m_ID, keyIndex);
            // Converts this layer's index into the device code. For example, keyIndex 7 becomes
            // 0x27 and is sent as {0x27, 0x00}.
            int castorIndex = m_Keys.FromMTBIndex(keyIndex).CastorIndex;
            byte[] data = new byte[] { (byte)castorIndex, 0x00 };

            // 160 and 84 are 0xA0 and 0x54, the numbers AnalyseMessage tests when the reply comes
            // back.
            if (!SendMessage(25, 160, 84, procID, data))
            {
                ((MTBCtrlCanPortDevice)m_Device).CanProcIDs.ReleaseID(procID);
                // When sending fails, the process ID and busy state are undone so that a later
                // command is not refused as busy.
                m_Device.UpdateComponentIsBusy(m_ID, BusyState.Normal);
                return false;
            }
            // The outcome of DoSynchronous with the caller's mode and timeout becomes the result.
            if (!DoSynchronous(mode, timeout)) return false;
			return true;
        }
        #region ParfocalCorrection

        /// <summary>
        /// Parfokale Korrektur einschalten
        /// </summary>
        /// <param name="onOff"></param>
        protected override void SetParfocalCorrectionOnOffCmd(MTBOnOff onOff)
        {
            // The descriptor write is bracketed by a write session under the same "MTBServer"
            // name.
            m_Device.BeginWriteSession("MTBServer");

            // 4096 is 0x1000, the descriptor index that the Read method and AnalyseMessage use. On
            // is written as 1 and Off as 0.
            m_Device.WriteDescriptor("MTBServer", true, 4096, 64, (byte)((onOff == MTBOnOff.On) ? 1 : 0));

            m_Device.EndWriteSession("MTBServer");
        }
        /// <summary>
        /// Liefert parfokale Korrektur Ein/Aus
        /// </summary>
        /// <returns></returns>
        protected override MTBOnOff ReadParfocalCorrectionOnOff()
        {
            // Only a stored value of exactly 1 counts as On; any other byte reads as Off.
            if ((byte)((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(true, 0x1000, 64, typeof(byte)) == 1)
            {
                return MTBOnOff.On;
            }
            return MTBOnOff.Off;
        }
        /// <summary>
        /// Parfokale Korrektur im silent Modus einschalten
        /// </summary>
        /// <param name="onOff"></param>
        protected override void SetParfocalCorrectionSilentModeOnOffCmd(MTBOnOff onOff)
        {
            // With firmware below 0.02, the request is dropped silently and nothing is written.
            if (m_Device.ApplicationVersion < 0.02f) return;

            m_Device.BeginWriteSession("MTBServer");

            m_Device.WriteDescriptor("MTBServer", true, 4096, 65, (byte)((onOff == MTBOnOff.On) ? 1 : 0));

            m_Device.EndWriteSession("MTBServer");
        }
        /// <summary>
        /// Liefert parfokale Korrektur im silent mode Ein/Aus
        /// </summary>
        /// <returns></returns>
        protected override MTBOnOff ReadParfocalCorrectionSilentModeOnOff()
        {
            // With firmware below 0.02, Off is returned without reading the device.
            if (m_Device.ApplicationVersion < 0.02f) return MTBOnOff.Off;

            if ((byte)((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(true, 0x1000, 65, typeof(byte)) == 1)
            {
                return MTBOnOff.On;
            }
            return MTBOnOff.Off;
        }
        #endregion

        #region ParcentralCorrection

        /// <summary>
        /// Parcentrale Korrektur einschalten
        /// </summary>
        /// <param name="onOff"></param>
        protected override void SetParcentralCorrectionOnOffCmd(MTBOnOff onOff)
        {
            // Same session and write pattern as the parfocal setter, using sub index 67.
            m_Device.BeginWriteSession("MTBServer");

            m_Device.WriteDescriptor("MTBServer", true, 4096, 67, (byte)((onOff == MTBOnOff.On) ? 1 : 0));

            m_Device.EndWriteSession("MTBServer");
        }
        /// <summary>
        /// Liefert parcentrale Korrektur Ein/Aus
        /// </summary>
        /// <returns></returns>
        protected override MTBOnOff ReadParcentralCorrectionOnOff()
        {
            // Only a value of exactly 1 counts as On.
            if ((byte)((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(true, 0x1000, 67, typeof(byte)) == 1)
            {
                return MTBOnOff.On;
            }
            return MTBOnOff.Off;
        }
        /// <summary>
        /// Parcentrale Korrektur im silent Modus einschalten
        /// </summary>
        /// <param name="onOff"></param>
        protected override void SetParcentralCorrectionSilentModeOnOffCmd(MTBOnOff onOff)
        {
            // Sub index 68, the one AnalyseMessage maps to the parcentral silent-mode event.
            m_Device.BeginWriteSession("MTBServer");

            m_Device.WriteDescriptor("MTBServer", true, 4096, 68, (byte)((onOff == MTBOnOff.On) ? 1 : 0));

            m_Device.EndWriteSession("MTBServer");
        }
        /// <summary>
        /// Liefert parcentrale Korrektur im silent mode Ein/Aus
        /// </summary>
        /// <returns></returns>
        protected override MTBOnOff ReadParcentralCorrectionSilentModeOnOff()
        {
            // Only a value of exactly 1 counts as On.
            if ((byte)((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(true, 0x1000, 68, typeof(byte)) == 1)
            {
                return MTBOnOff.On;
            }
            return MTBOnOff.Off;
        }
        #endregion

        #region ObjectiveCorrFocusCorrection
        /// <summary>
        /// Objective Corr. Focus Correction einschalten
        /// </summary>
        /// <param name="onOff"></param>
        protected override void SetObjectiveCorrFocusCorrectionOnOffCmd(MTBOnOff onOff)
        {
            // With firmware below 1.015, the request is dropped without writing.
            if (m_Device.ApplicationVersion < (1.015f)) return;
  
            m_Device.BeginWriteSession("MTBServer");

            m_Device.WriteDescriptor("MTBServer", true, 4096, 73, (byte)((onOff == MTBOnOff.On) ? 1 : 0));

            m_Device.EndWriteSession("MTBServer");
        }
        /// <summary>
        /// Liefert Objective corr. Focus correction Ein/Aus
        /// </summary>
        /// <returns></returns>
        protected override MTBOnOff ReadObjectiveCorrFocusCorrectionOnOff()
        {
            // With firmware below 1.015, Off is returned without reading. In this class, the
            // cached state changes only through AnalyseMessage.
            if (m_Device.ApplicationVersion < (1.015f)) return MTBOnOff.Off;

            if ((byte)((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(true, 0x1000, 73, typeof(byte)) == 1)
            {
                return MTBOnOff.On;
            }
            return MTBOnOff.Off;
        }

        /// <summary>
        /// Liefert true falls Objectcorr. Focus korrektur operationabel ist
        /// (AF4000 in Position Live Cell Widefield, Umschalt-position für objChanger angegeben besetzt, 
        ///  OCFC aktiv)
        /// </summary>
        /// <param name="objChangerPosition"></param>
        /// <returns></returns>
        public override bool ObjectiveCorrFocusCorrectionAllowed(int objChangerPosition)
        {
            // All checks must pass. The capability flag and the cached on/off state come first, so
            // a disabled correction never looks up the other components.
            if (!m_HasObjectiveCorrFocusCorrection || m_ObjectiveCorrFocusCorrectionOnOff == MTBOnOff.Off)
                return false;

            // Position des AF4000 in der LiveCellPresentation pruefen
            MTBCtrlLiveCellScannerCastor laserSys = (MTBCtrlLiveCellScannerCastor)m_Device.Root.GetComponentFullConfig(
                                                                                                                   "MTBLiveCellScanner");
            // A null result stays null through the cast, so a missing scanner gives false.
            if (laserSys == null) return false;

            // Compares enum values by order: any stage position at or after LiveCellWidefield is
            // accepted, but only the Focus4000 focus position passes.
            if (laserSys.StagePosition < MTBLiveCellScannerStagePosition.LiveCellWidefield
             || laserSys.FocusPosition != MTBLiveCellScannerFocusPosition.Focus4000)
            {
                return false;
            }
            // Position im Wechsler pruefen
            MTBCtrlChanger objectiveChanger = (MTBCtrlChanger)m_Device.Root.GetComponentFullConfig("MTBObjectiveChanger");
            // The objective changer must be present and standing exactly on the requested
            // position.
            if (objectiveChanger == null || objectiveChanger.Position != objChangerPosition)
                return false;

            return true;
        }
        #endregion

		#region Monitoring
		/// <summary>
		///   Monitoring aktivieren
		/// </summary>
		public override bool StartMonitoring (string clientID)
		{
			// The base must accept the client first; otherwise nothing is sent to the device.
			if (! base.StartMonitoring (clientID)) return false;

			// The first byte 0x01 switches monitoring on, and StopMonitoring sends the same
			// message with 0x00. The last byte carries the port device's CanProcID.
			byte[] data = new byte[] {0x01, 0x00, 0x10, (byte)((MTBCtrlCanPortDevice)m_Device).CanProcID};

			if (! SendMessage (25, 160, 0x10, data))
				return false;
            // current ParfocalCorrection values 
            MTBOnOff parfocalCorrection = ReadParfocalCorrectionOnOff();
            OnMTBParfocalCorrectionChangedEvent(parfocalCorrection);
            m_ParfocalCorrectionOnOff = parfocalCorrection;

            parfocalCorrection = ReadParfocalCorrectionSilentModeOnOff();
            OnMTBParfocalCorrectionSilentModeOnOffChangedEvent(parfocalCorrection);
            m_ParfocalCorrectionSilentModeOnOff = parfocalCorrection;

            parfocalCorrection = ReadParcentralCorrectionOnOff();
            OnMTBParcentralCorrectionOnOffChangedEvent(parfocalCorrection);
            m_ParcentralCorrectionOnOff = parfocalCorrection;

            parfocalCorrection = ReadParcentralCorrectionSilentModeOnOff();
            OnMTBParcentralCorrectionSilentModeOnOffChangedEvent(parfocalCorrection);
            m_ParcentralCorrectionSilentModeOnOff = parfocalCorrection;

            return true;
		}

		/// <summary>
		///   Monitoring deaktivieren
		/// </summary>
		public override bool StopMonitoring (string clientID)
		{
			// The base must accept the stop first; otherwise the device keeps sending.
			if (! base.StopMonitoring (clientID)) return false;

			// Matches the StartMonitoring message except for the leading 0x00, which switches
			// monitoring off.
			byte[] data = new byte[] {0x00, 0x00, 0x10, (byte)((MTBCtrlCanPortDevice)m_Device).CanProcID};

			if (! SendMessage (25, 160, 0x10, data))
				return false;

			return true;
		}
		#endregion
    }
}
