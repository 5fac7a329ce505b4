/*
 * Drives a motorized objective changer over CAN. It reads per-position descriptors from the stand,
 * builds objective elements from configuration or from those descriptors, and keeps the shared
 * magnification and aperture data current. A move runs in three steps. OnTargetPositionChanged
 * records the old position, the scanner focus and Z, and parks the scanner focus at Scanning. The
 * base class then moves the changer. OnSetPositionCompleted re-centres the stage, restores focus
 * with parfocal and parcentral differences and refreshes the correction offsets. Init must run
 * before any move, since it resolves the focus, stage axes, scanner and aperture components used
 * there, and AnalyseMessage filters incoming CAN traffic.
 */
using System;
using System.Xml;
using System.Threading;
using CZCANSRVLib;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// The MTBCtrlObjectiveChangerCastor class controls the objective changer in the Castor system.
    /// </summary>
    /// <threadsafety static="true" instance="false" />
    public class MTBCtrlObjectiveChangerCastor : MTBCtrlCan29StandAloneChanger, IMTBObjectiveChanger
    {
        //logger
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Fired if the oilstop magnet is moved.
        /// </summary>
        public event MTBObjectiveChangerOilStopChangedHandler MTBOilStopChangedEvent;

        // <summary>
        // The objective changer has an oil stop sensor.
        // </summary>
        private bool m_HasOilStop;
        /// <summary>
        /// Compared with incoming states in OnOilStopChanged so that the event fires only on a real
        /// change; it is written through the OilStopActive setter.
        /// </summary>
        protected bool m_OilStopActive;

        // Dictionary to cache descriptor entries
        protected System.Collections.Generic.Dictionary<int, MTBCan29Descriptor> m_DescriptorEntries;

        // Microscope Manager
        private MTBCtrlMicroscopeManagerCastor m_MicroscopeManager;
        
        //------------------------------------------------
        // Data needed to access required components
        //------------------------------------------------
        private MTBCtrlFocusCastor m_Focus;
        /// <summary>
        /// X and Y stage axes taken from the stage component in Init; after a move their positions
        /// can be shifted by parcentral values, and their correction offsets are re-applied
        /// whenever the objective data changes.
        /// </summary>
        private MTBCtrlStageAxisCastor m_XAxis;
        private MTBCtrlStageAxisCastor m_YAxis;
        private MTBCtrlLiveCellScannerCastor m_Scanner;
        private MTBCtrlApertureChangerCastor m_ApertureChanger;
        private MTBCtrlFocusStabilizerLiveCellScanner m_DefiniteFocus;
        private MTBCtrlTLApertureStopCastor m_TLAperture;
        private MTBCtrlTubelensChangerCastor m_TubelensChanger;
        /// <summary>
        /// One-based position before the current move, captured in OnTargetPositionChanged;
        /// OnSetPositionCompleted uses it as the old key into the parfocal/parcentral table, and a
        /// value of 0 there disables the lookup.
        /// </summary>
        private int m_LastPosition;

        /// <summary>
        /// Handle returned by MTBThreadPool for the worker that runs SetPositionCmdAsync on
        /// non-synchronous moves.
        /// </summary>
        private int m_SetPositionThreadID;
        /// <summary>
        /// Scanner focus state saved before a move; if it was not Scanning, OnSetPositionCompleted
        /// drives the scanner focus back to it, and a Staining value also restores Z.
        /// </summary>
        private MTBLiveCellScannerFocusPosition m_ScannerFocusPosToRestore;
        /// <summary>
        /// Focus position read before the move; it is the base for the restored, parfocal-adjusted
        /// Z.
        /// </summary>
        private int m_FocusPosToRestore;
        /// <summary>
        /// True if the scanner stage position lay between Scanning and CompoundPanel when the move
        /// began; stage and focus compensation run only if both this and the state after the move
        /// fall in that range.
        /// </summary>
        private bool m_StageWasOnScanPosition;

        /// <summary>
        /// Set when leaving an objective whose magnification rounds to 50 for one that does not; it
        /// makes OnSetPositionCompleted wait on the timer before restoring the scanner focus.
        /// </summary>
        private bool m_WaitOnCompletion;
        /// <summary>
        /// One-shot timer armed in OnSetPositionCompleted; its tick signals the event below.
        /// </summary>
        private System.Threading.Timer m_CompletionWaitTimer;
        /// <summary>
        /// Manual-reset event that is reset when the timer is armed and set by
        /// OnCompletionTimerTick; the focus restore waits on it for at most 10 seconds.
        /// </summary>
        private System.Threading.ManualResetEvent m_CompletionWaitEvent;

        /// <summary>
        /// Create a new MTBCtrlObjectiveChangerCastor class object.
        /// </summary>
        /// <param name="device"></param>
        public MTBCtrlObjectiveChangerCastor(MTBCtrlDevice device) : base(device)
        {
            //Set a better conflict mode
            this.m_BaseCan29StandAloneComponent.MultipleClientMonitoring = MTBCtrlCan29StandAloneChangerComponent.MultipleClientMonitoringType.AcceptingExclusiveClient;

            //Oilstop
            m_HasOilStop = false;
            m_OilStopActive = false;
            
            // Cache of descriptor replies keyed by descriptor index, which is position * 0x10 plus
            // an offset; for example offset 0x17 at position 2 is key 0x37. InitFromHardware and
            // DescriptorChanged fill it, and each objective build receives the whole dictionary.
            this.m_DescriptorEntries = new System.Collections.Generic.Dictionary<int, MTBCan29Descriptor>();

            // Registers SetPositionCmdAsync as a pooled worker once; SetPositionCmd later starts
            // it with a parameter array. The lambda drops the bool result because WaitCallback
            // returns nothing.
            this.m_SetPositionThreadID = MTBThreadPool.RequestThread(new System.Threading.WaitCallback(p => this.SetPositionCmdAsync(p)));
            // Created with no due time or period, so it does not tick until Change arms it.
            this.m_CompletionWaitTimer = new Timer(this.OnCompletionTimerTick);
            // Starts unsignaled, so a wait blocks until the timer tick sets it.
            this.m_CompletionWaitEvent = new ManualResetEvent(false);
        }

        /// <summary>
        /// Called when oilstop state is changed.
        /// Fires an event when another state is assigned.
        /// </summary>
        /// <param name="state"></param>
        public void OnOilStopChanged(bool state)
        {
            // An unchanged state raises nothing. The method does not store the new state itself;
            // the flag is written through OilStopActive.
            if (state == m_OilStopActive)
                return;

            if (MTBOilStopChangedEvent != null)
            {
                // Each subscriber is dispatched separately through AsyncHelper.FireAndForget, so
                // one handler does not hold up the others; a handler whose dispatch throws is
                // unsubscribed and the exception is traced.
                foreach (MTBObjectiveChangerOilStopChangedHandler h in MTBOilStopChangedEvent.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForget(m_UniqueName, h, state);
                    }
                    catch (Exception ex)
                    {
                        MTBOilStopChangedEvent -= h;
                        AsyncHelper.TraceEventException(ex, MTBOilStopChangedEvent);
                    }
                }
            }
        }

        private void OnCompletionTimerTick(object stateInfo)
        {
            // Releases the thread waiting in OnSetPositionCompleted once the delay given by
            // m_SleepIfStatusByteChanged has passed.
            this.m_CompletionWaitEvent.Set();
        }

        /// <summary>
        /// Handles a descriptor reply arriving as a CAN message. msgBytes[2] is the descriptor
        /// index and is cached as is, and p recovers the zero-based position from it. Example:
        /// index 0x37 = 55 gives 55 / 16 - 1 = 2, and 55 - 2 * 16 = 23 = 0x17, so the ID entry of
        /// position 2 arrived and that objective is rebuilt from the ID string at byte 4.
        /// </summary>
        protected void DescriptorChanged(byte[] msgBytes)
        {
            short p = (short)(msgBytes[2] / 16 - 1);
            this.m_DescriptorEntries[msgBytes[2]] = new MTBCan29Descriptor(msgBytes);
            if (msgBytes[2] - (p * 16) == 0x17)
            {
                string id = MTBTool.ConvertCan29String(msgBytes, 4);
                CreateObjectiveType(id, this.m_DescriptorEntries, p);
            }
        }

        /// <summary>
        /// Builds the element for one zero-based position. A non-null id is looked up in the
        /// Castor_Objective section of MTBComponents_Castor.xml. A matching objective is wrapped in
        /// MTBCtrlObjectiveCan29Stands and refreshed from the descriptors, and other element types
        /// are used as created. Without an ID or a matching node, the element is built from the
        /// descriptor dictionary alone. A built element is published through OnElementChanged with
        /// events enabled; false means nothing was built.
        /// </summary>
        protected bool CreateObjectiveType(string id, System.Collections.Generic.Dictionary<int, MTBCan29Descriptor> descriptorEntries, short position)
        {
            XmlNode objNode = null;
            if (id != null)
                objNode = Device.Root.Configuration.ReadXMLComponentsNode("MTBComponents_Castor.xml", "Castor_Objective", id);
            
            MTBCtrlChangerElement element = null;
            // First try to create the objective from the configuration
            if (objNode != null)
            {
                element = CreateElementFromXML(position, objNode);
                if (element is MTBCtrlObjective)
                {
                    var objective = new MTBCtrlObjectiveCan29Stands(this, position, (MTBCtrlObjective)element);
                    objective.Update(descriptorEntries);
                    element = objective;
                }
            }
            // If that's not possible use the information from the CAN message
            else if (descriptorEntries != null)
            {
                element = new MTBCtrlObjectiveCan29Stands(this, position, descriptorEntries);
            }

            if (element != null)
            {
                this.OnElementChanged(element, true);
                return true;
            }
            else
                return false;
        }       

        /// <summary>
        /// Worker body for both paths of SetPositionCmd; the array holds position, mode and timeout
        /// in that order, matching what SetPositionCmd packs.
        /// </summary>
        private bool SetPositionCmdAsync(object param)
        {
            int position = (int)((object[])param)[0];
            MTBCmdSetModes mode = (MTBCmdSetModes)((object[])param)[1];
            int timeout = (int)((object[])param)[2];

            // The focus stabilizer is stopped synchronously, waiting up to 2000 ms, before the
            // objective moves.
            if (m_DefiniteFocus != null)
            {
                m_DefiniteFocus.StopCmd(MTBCmdSetModes.Synchronous, 2000);
            }

            // Calls the base directly; calling this class's SetPositionCmd would repeat the busy
            // check and the dispatch.
            return base.SetPositionCmd(position, mode, timeout);
        }

        /// <summary>
        /// Maps positions in both directions. 0 stays 0. With toMTB set, anything at or above 4
        /// becomes 4, so 5 and 6 both give 4. In the other direction only 5 becomes 4. Other
        /// values, negatives included, pass unchanged.
        /// </summary>
        protected override int ConvertPosition(int position, bool toMTB)
        {
            if (position == 0) return 0;

            int result = position;
            if (toMTB)
            {
                if (result >= 4)
                    result = 4;
            }
            else 
            {
                if (result == 5)
                    result = 4;
            }
            return result;
        }

        /// <summary>
        /// Filters raw CAN frames before the base class sees them; any frame dropped here is never
        /// passed on.
        /// </summary>
        protected override void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            byte[] msgBytes = null;
            if (message != DBNull.Value)
                msgBytes = (byte[])message;
            // DBNull or empty payloads carry nothing to parse.
            if (msgBytes == null || msgBytes.Length == 0)
                return;

            if (msgType == CZCom_MessageType.msgNormal)
            {
                // Only normal messages from address 25 or from this device's own node address get
                // through.
                if ((sourceAddr == 25) ||
                    (sourceAddr == (Device as MTBCtrlCanPortDevice).CanNodeAddress))
                {
                    // Of those, only command numbers 21 and 80 are handled, and for 80 the first
                    // payload byte must match m_CanID.
                    if ((cmdNr == 21) ||
                        (cmdNr == 80))
                    {
                        if ((cmdNr == 80) &&
                            (msgBytes[0] != m_CanID))
                            return;
                        // For class 7, command 21, sub-number 4, the leading short is read; when
                        // it equals 0x1410 the frame is handled as a descriptor reply.
                        if ((cmdClass == 7) &&
                            (cmdNr == 21) &&
                            (cmdSubNr == 0x04))
                        {
                            short type = (short)((object[])MTBTool.ConvertCan29Data(msgBytes, new Type[] { typeof(short), typeof(byte) }))[0];
                            if (type == 0x1410)
                                this.DescriptorChanged(msgBytes);
                        }
                        // Frames that pass the filter still reach the base, descriptor replies
                        // included.
                        base.AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the optional HasOilStop element on top of the base configuration; when the element
        /// is absent the flag keeps its current value.
        /// </summary>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            if (log.IsDebugEnabled) log.Debug("InitFromXML");
            base.InitFromXML(node, toCompare);

            //Checking from configuration-file
            try
            {
                XmlNode oilstop = node["HasOilStop"];
                if (oilstop != null)
                {
                    string hasOilStop = oilstop.InnerXml;
                    // Convert.ToBoolean accepts "True" or "False" in any case; other text throws
                    // and is rethrown as a configuration-file exception.
                    m_HasOilStop = Convert.ToBoolean(hasOilStop);
                }
            }
            catch (Exception ex)
            {
                throw MTBExceptionConfigFile.CreateException(GetType().FullName, ex);
            }

            // When reinitialising against an earlier instance, a different oil-stop setting marks
            // the configuration as changed; the cast expects toCompare to be of this class.
            if ((toCompare != null) && (!ConfigurationHasChanged))
            {
                MTBCtrlObjectiveChangerCastor comp = (MTBCtrlObjectiveChangerCastor)toCompare;
                if (m_HasOilStop != comp.m_HasOilStop)
                    ConfigurationHasChanged = true;
            }
        }

        /// <summary>
        /// Resolves the other components this changer coordinates with by their configured names.
        /// Focus, stage axes and scanner are used directly during moves, while the aperture
        /// components, tube lens changer and stabilizer are null-checked before use.
        /// </summary>
        public override void Init()
        {
            base.Init();

            m_MicroscopeManager = (MTBCtrlMicroscopeManagerCastor)Device.Root.GetComponentFullConfig("MTBMicroscopeManager");

            m_Focus = (MTBCtrlFocusCastor)Device.Root.GetComponentFullConfig("MTBFocus");
            MTBCtrlStageCastor stage = (MTBCtrlStageCastor)Device.Root.GetComponentFullConfig("MTBStage");
            m_XAxis = (MTBCtrlStageAxisCastor)stage.XAxis;
            m_YAxis = (MTBCtrlStageAxisCastor)stage.YAxis;
            m_Scanner = (MTBCtrlLiveCellScannerCastor)Device.Root.GetComponentFullConfig("MTBLiveCellScanner");
            m_ApertureChanger = (MTBCtrlApertureChangerCastor)Device.Root.GetComponentFullConfig("MTBRLApertureStopChanger");
            m_DefiniteFocus = (MTBCtrlFocusStabilizerLiveCellScanner)Device.Root.GetComponentFullConfig("MTBFocusStabilizerLiveCellScanner");
            m_TLAperture = (MTBCtrlTLApertureStopCastor)Device.Root.GetComponentFullConfig("MTBTLApertureStop");
            m_TubelensChanger = (MTBCtrlTubelensChangerCastor)Device.Root.GetComponentFullConfig("MTBOptovarChanger");
        }

        public override bool InitFromHardware()
        {
            // The base init runs with m_MaxPosition forced to 5, and the configured value is
            // restored afterwards, so the descriptor loop below covers only the configured count.
            short maxPozitions = this.m_MaxPosition;
            this.m_MaxPosition = 5; //Override value from XML-file
            bool retVal = base.InitFromHardware();
            this.m_MaxPosition = maxPozitions;
            if (!retVal)
                return false;

            try
            {
                // In simulation no descriptors are read and no elements are built here.
                if (!this.m_Device.Simulated)
                {
                    for (short i = 0; i < this.m_MaxPosition; i++)
                    {
                        // Each position owns a block of 0x10 descriptor indices, and offset 0x17
                        // holds the objective ID string at byte 4. For i = 1 the reads are 0x27,
                        // 0x24 and 0x25, all in group 0x1410 on the microscope manager's device.
                        int descriptor = 0x17 + (i * 0x10);
                        byte[] descRes = (byte[])((MTBCtrlCan29Device)((MTBCtrlMicroscopeManagerCastor)this.m_MicroscopeManager).Device).ReadDescriptorCmd(
                           true, (ushort)0x1410, (ushort)descriptor);
                        this.m_DescriptorEntries[descriptor] = new MTBCan29Descriptor(descRes);
                        string objectiveId = MTBTool.ConvertCan29String(descRes, 4);

                        descriptor = 0x14 + (i * 0x10);
                        descRes = (byte[])((MTBCtrlCan29Device)((MTBCtrlMicroscopeManagerCastor)this.m_MicroscopeManager).Device).ReadDescriptorCmd(
                            true, (ushort)0x1410, (ushort)descriptor);
                        this.m_DescriptorEntries[descriptor] = new MTBCan29Descriptor(descRes);

                        descriptor = 0x15 + (i * 0x10);
                        descRes = (byte[])((MTBCtrlCan29Device)((MTBCtrlMicroscopeManagerCastor)this.m_MicroscopeManager).Device).ReadDescriptorCmd(
                            true, (ushort)0x1410, (ushort)descriptor);
                        this.m_DescriptorEntries[descriptor] = new MTBCan29Descriptor(descRes);

                        // If the first attempt yields no element, the rest of the block is
                        // fetched: offsets 0x10 to 0x1D, minus the three already read. The build
                        // is then retried without an ID, from descriptors only, and a position
                        // that still fails is logged and skipped.
                        if (!CreateObjectiveType(objectiveId, this.m_DescriptorEntries, i))
                        {
                            for (int j = 0x10; j <= 0x1d; j++)
                            {
                                if ((j != 0x14) && (j != 0x15) && (j != 0x17))
                                {
                                    descriptor = (i * 0x10) + j;
                                    descRes = (byte[])((MTBCtrlCan29Device)((MTBCtrlMicroscopeManagerCastor)this.m_MicroscopeManager).Device).ReadDescriptorCmd(
                                        true, (ushort)0x1410, (ushort)descriptor);
                                    this.m_DescriptorEntries[descriptor] = new MTBCan29Descriptor(descRes);
                                }
                            }
                            if (!CreateObjectiveType(null, this.m_DescriptorEntries, i))
                            {
                                if (log.IsErrorEnabled) log.Error("Error: Not possible to create objective at position " + i);
                                continue;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any read or build error aborts the whole scan and is wrapped with the
                // errInitFromHW resource text; otherwise the result is true even if some positions
                // were skipped.
                throw new MTBException(MTBResource.Instance.GetResString("errInitFromHW"),
                    MTBExceptionCode.MTB_Err_InitFromHW, ex);
            }
            return true;
        }

        /// <summary>
        /// Sets initial aperture-related positions on both aperture components, with null
        /// arguments, before the base completes initialization.
        /// </summary>
        public override bool FinishInitialization()
        {
            // Initial value
            if (m_ApertureChanger != null)
                m_ApertureChanger.SetApertureRelatedPosition(null, null);

            // Initial value
            if (m_TLAperture != null)
                m_TLAperture.SetMagnificationRelatedPosition(null, null, null);

            return base.FinishInitialization();
        }

        protected override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            // The move is refused with false while this changer or the tube lens changer is busy.
            if (IsBusy ||
                ((m_TubelensChanger != null) && m_TubelensChanger.IsBusy))
                return false;

            object[] param = new object[] { position, mode, timeout };
            // Synchronous requests run on the caller's thread and return the base result. Other
            // requests are handed to the worker thread and true is returned at once, so true here
            // only means the move was handed off.
            if ((mode & MTBCmdSetModes.Synchronous) == MTBCmdSetModes.Synchronous)
            {
                //Call Async
                return SetPositionCmdAsync(param);
            }
            else
            {
                //Call Async by thread, so caller can not be blocked (XYStage <-> ObjChanger)
                MTBThreadPool.StartThread(m_SetPositionThreadID, param);
            }

            return true;
        }

        /// <summary>
        /// Runs when an element's data changes. Element positions are zero-based and m_Position is
        /// one-based, so only a change to the objective now in place touches magnification. The
        /// total is rescaled by dividing out the stored objective magnification and multiplying in
        /// the new one: total 200, stored 20, new 40 gives 200 / 20 * 40 = 400. A non-objective
        /// element counts as magnification 1 and aperture -1.
        /// </summary>
        public override void OnElementChanged(MTBCtrlChangerElement elem, bool enableEvents)
        {
            if (elem != null)
            {
                int chPos = elem.Position + 1;
                if ((chPos > 0) && (chPos == m_Position))
                {
                    double magnification = 1.0;
                    double eyeMagnification = 1.0;
                    double objAperture = -1.0;

                    lock (MagnificationParametersSynchronizer)
                    {
                        magnification = this.m_MagnificationParameters.ObjectiveMagnification;
                        if (elem is MTBCtrlObjective)
                        {
                            eyeMagnification = ((MTBCtrlObjective)elem).Magnification;
                            objAperture = ((MTBCtrlObjective)elem).Aperture;
                        }

                        //Calculate overall magnification
                        double multi = this.m_MagnificationParameters.TotalMagnification / magnification * eyeMagnification;
                        this.m_MagnificationParameters.TotalMagnification = multi;
                        this.m_MagnificationParameters.ObjectiveNumericalAperture = objAperture;
                        // Total aperture comes from ApertureLookup when a tube lens magnification
                        // is known and otherwise equals the objective aperture; the update event
                        // is raised while the lock is still held.
                        this.m_MagnificationParameters.ObjectiveMagnification = eyeMagnification;

                        //Update total aperture
                        if (this.m_MagnificationParameters.TubelensMagnification > 0.0)
                            this.m_MagnificationParameters.TotalAperture = ApertureLookup.GetTotalAperture(eyeMagnification, objAperture, this.m_MagnificationParameters.TubelensMagnification);
                        else
                            this.m_MagnificationParameters.TotalAperture = objAperture;

                        //Fire event
                        base.UpdateTotalMagnification(this.m_MagnificationParameters);
                    }
                    // After the update the aperture changer and the focus and XY correction
                    // offsets are re-applied with their current values, so they follow the new
                    // objective data.
                    if (m_ApertureChanger != null)
                        m_ApertureChanger.SetApertureRelatedPosition(null, null);

                    m_Focus.SetNewCorrectionOffset(m_Focus.CorrectionOffset, null);
                    m_XAxis.SetNewCorrectionOffset(m_XAxis.CorrectionOffset, null);
                    m_YAxis.SetNewCorrectionOffset(m_YAxis.CorrectionOffset, null);
                }
            }
            base.OnElementChanged(elem, enableEvents);
        }

        public override void OnTargetPositionChanged(short targetPosition)
        {
            // Captured before the base call so that the old position is kept;
            // OnSetPositionCompleted uses it as the previous-objective key.
            m_LastPosition = m_Position;
            base.OnTargetPositionChanged(targetPosition);

            // The aperture changer and the transmitted-light aperture are given the target
            // position before the move starts.
            if (m_ApertureChanger != null)
                m_ApertureChanger.SetApertureRelatedPosition(targetPosition, null);

            if (m_TLAperture != null)
                m_TLAperture.SetMagnificationRelatedPosition(null, targetPosition, null);

            // Waits up to 20 s for the scanner, then saves its focus state and the Z position for
            // restoring after the move.
            m_Scanner.WaitReady(20000);
            m_ScannerFocusPosToRestore = m_Scanner.FocusPosition;
            m_FocusPosToRestore = m_Focus.Position;
            // Check in which compound of the stage the scanner is, in this area the objective may be changed and Z is not safe
            m_StageWasOnScanPosition = ((m_Scanner.StagePosition >= MTBLiveCellScannerStagePosition.Scanning) && (m_Scanner.StagePosition <= MTBLiveCellScannerStagePosition.CompoundPanel));
            
            //check if the scanning objective is changed active
            if ((m_Position > 0) && (m_Elements[m_Position - 1] is MTBCtrlObjective) && (m_Elements[targetPosition - 1] is MTBCtrlObjective))
            {
                //Get mag. of both objectives and if mag. of active == 50 and target == != 50 so wait on completion to set focus position
                var activeObj = (MTBCtrlObjective)m_Elements[m_Position - 1];
                double activeMag = activeObj.Magnification;

                var targetObj = (MTBCtrlObjective)m_Elements[targetPosition - 1];
                double targetMag = targetObj.Magnification;

                // Rounding makes 49.6 count as 50. The flag is rewritten only when the current
                // position is non-zero and both positions hold objectives; otherwise it keeps its
                // earlier value.
                m_WaitOnCompletion = (Math.Round(activeMag) == 50.0) && (Math.Round(targetMag) != 50.0);
            }

            // Unless the scanner focus is already at Scanning, the focus gets up to 2 s to settle,
            // and the scanner focus is then driven to Scanning synchronously, for up to 30 s,
            // before the objective moves.
            if (m_ScannerFocusPosToRestore != MTBLiveCellScannerFocusPosition.Scanning)
            {
                m_Focus.WaitReady(2000);
                m_Scanner.SetFocusPositionCmd(MTBLiveCellScannerFocusPosition.Scanning, null, MTBCmdSetModes.Synchronous, 30000);
            }
        }

        public override void OnPositionChanged(int nPosition)
        {
            // A repeated report of the current position does nothing; the base is notified before
            // magnification is recomputed.
            if (nPosition == m_Position) return;
            base.OnPositionChanged(nPosition);
            // Negative positions skip the magnification update.
            if (nPosition >= 0)
            {
                double magnification = 1.0;
                double eyeMagnification = 1.0;
                double objAperture = -1.0;

                lock (MagnificationParametersSynchronizer)
                {
                    magnification = this.m_MagnificationParameters.ObjectiveMagnification;
                    // Position 0 means no objective, so magnification is 1 and aperture -1. The
                    // total then loses the old factor, for example 400 / 40 * 1 = 10.
                    if (nPosition > 0)
                    {
                        if (m_Elements[nPosition - 1] is MTBCtrlObjective)
                        {
                            eyeMagnification = ((MTBCtrlObjective)m_Elements[nPosition - 1]).Magnification;
                            objAperture = ((MTBCtrlObjective)m_Elements[nPosition - 1]).Aperture;
                        }
                    }

                    //Calculate overall magnification
                    double multi = this.m_MagnificationParameters.TotalMagnification / magnification * eyeMagnification;
                    this.m_MagnificationParameters.TotalMagnification = multi;
                    this.m_MagnificationParameters.ObjectiveNumericalAperture = objAperture;
                    this.m_MagnificationParameters.ObjectiveMagnification = eyeMagnification;

                    //Update total aperture
                    if (this.m_MagnificationParameters.TubelensMagnification > 0.0)
                        this.m_MagnificationParameters.TotalAperture = ApertureLookup.GetTotalAperture(eyeMagnification, objAperture, this.m_MagnificationParameters.TubelensMagnification);
                    else
                        this.m_MagnificationParameters.TotalAperture = objAperture;

                    //Fire event
                    base.UpdateTotalMagnification(this.m_MagnificationParameters);
                }
            }
        }

        protected override void OnSetPositionCompleted(bool success)
        {
            // A failed move or an empty position completes the base as failed, with no
            // compensation.
            if (!success || (m_Position == 0))
            {
                base.OnSetPositionCompleted(false);
                return;
            }

            // Without the Busy bit the completion is ignored here. It is also ignored when
            // CanProcIDs reports a client request for m_ID, and in both cases the base completion
            // is not called.
            if ((IsBusyState & BusyState.Busy) != BusyState.Busy)
                return;

            if (((MTBCtrlCanPortDevice)m_Device).CanProcIDs.RequestedForClient(m_ID))
                return;

            #region ParfocalParcentralValues
            System.Collections.Generic.Dictionary<MTBParfocalParcentralValues.ValuesKey, int[]> parfocalParcentralValues = null;
            MTBParfocalParcentralValues.ValuesKey valuesKeyActPos = null;
            MTBParfocalParcentralValues.ValuesKey valuesKeyLastPos = null;
            // Builds keys into the parfocal/parcentral table from the new and old positions and
            // the optovar position; with application versions above 0.04 the camera port is added.
            // No keys are built when the old position or optovar is 0, or on newer versions when
            // the port is 0. All later corrections then fall back to plain offsets.
            if (m_MicroscopeManager.ParfocalParcentralValues != null)
            {
                int optoval = 0;
                MTBCtrlChanger optovalChanger = null;
                if ((optovalChanger = (MTBCtrlChanger)m_Device.Root.GetComponentFullConfig("MTBOptovarChanger")) != null)
                {
                    optoval = optovalChanger.Position;
                }

                int camport = 0;
                if (m_MicroscopeManager.Device.ApplicationVersion > 0.04f)
                {
                    MTBCtrlChanger camportChanger = null;
                    if ((camportChanger = (MTBCtrlChanger)m_Device.Root.GetComponentFullConfig("MTBCameraPortChanger")) != null)
                    {
                        camport = camportChanger.Position;
                    }
                }

                if ((m_LastPosition > 0) && (optoval > 0))
                {
                    // Below, each entry's array is read as Z at index 0, X at index 1 and Y at
                    // index 2.
                    parfocalParcentralValues = ((MTBParfocalParcentralValues)m_MicroscopeManager.ParfocalParcentralValues).Values;
                    if (m_MicroscopeManager.Device.ApplicationVersion > 0.04f)
                    {
                        // PFNPV im MTBMicroscopeManager auch abhaengig von Kamera Port
                        if (camport > 0)
                        {
                            valuesKeyActPos = new MTBParfocalParcentralValues.ValuesKey(new int[] { m_Position, optoval, camport });
                            valuesKeyLastPos = new MTBParfocalParcentralValues.ValuesKey(new int[] { m_LastPosition, optoval, camport });
                        }
                    }
                    else
                    {
                        valuesKeyActPos = new MTBParfocalParcentralValues.ValuesKey(new int[] { m_Position, optoval });
                        valuesKeyLastPos = new MTBParfocalParcentralValues.ValuesKey(new int[] { m_LastPosition, optoval });
                    }
                }
            }
            #endregion

            // Stage state after the move; compensation needs both this and the saved pre-move
            // state inside the Scanning to CompoundPanel range.
            bool scannerStateIsOnScanPosition = ((m_Scanner.StagePosition >= MTBLiveCellScannerStagePosition.Scanning) && (m_Scanner.StagePosition <= MTBLiveCellScannerStagePosition.CompoundPanel));
            bool waitEventFired = false;
            //Compensate XY-Stage values if scanner is on a scanning position and the stage was on a scanning position
            if (m_StageWasOnScanPosition && scannerStateIsOnScanPosition)
            {
                // Arms the one-shot delay now so it runs alongside the stage move; the wait itself
                // happens just before the focus restore.
                if (m_WaitOnCompletion)
                {
                    m_CompletionWaitEvent.Reset();
                    m_CompletionWaitTimer.Change(this.m_SleepIfStatusByteChanged, Timeout.Infinite);
                    waitEventFired = true;
                }

                // Positions are converted to absolute units, shifted by the difference of
                // parcentral values between the new and old keys, then converted back. Example: X
                // at 1000 with new value 30 and old value 10 gives 1020. The scanner stage is then
                // re-sent to its current stage position with these coordinates, synchronously,
                // with a 10 s timeout.
                int xPos = m_XAxis.UseOffset(m_XAxis.Position, MTBCtrlContinual.UseOffsetReturn.Absolute);
                int yPos = m_YAxis.UseOffset(m_YAxis.Position, MTBCtrlContinual.UseOffsetReturn.Absolute);

                //Compensation of parcentral value
                if (m_MicroscopeManager.HasParcentralCorrection && m_MicroscopeManager.ParcentralCorrectionOnOff == MTBOnOff.On
                    && parfocalParcentralValues != null && valuesKeyActPos != null && valuesKeyLastPos != null)
                {
                    xPos += parfocalParcentralValues[valuesKeyActPos][1] - parfocalParcentralValues[valuesKeyLastPos][1];
                    yPos += parfocalParcentralValues[valuesKeyActPos][2] - parfocalParcentralValues[valuesKeyLastPos][2];
                }
                xPos = m_XAxis.UseOffset(xPos, MTBCtrlContinual.UseOffsetReturn.FromHardware);
                yPos = m_YAxis.UseOffset(yPos, MTBCtrlContinual.UseOffsetReturn.FromHardware);
                m_Scanner.SetStagePositionCmd(m_Scanner.StagePosition, xPos, yPos, MTBCmdSetModes.Synchronous, 10000, false);
            }

            //Restore scanner focus position if scanner was nor moved and stage was on a scanning position
            int? adaptedLastReferencedZPosition = null;
            // Z is restored only if the scanner focus was Staining before the move. The saved Z
            // gets the parfocal Z difference in the same way, so 5000 with new 12 and old 4 gives
            // 5008.
            if ((m_ScannerFocusPosToRestore == MTBLiveCellScannerFocusPosition.Staining) && m_StageWasOnScanPosition && scannerStateIsOnScanPosition)
            {
                adaptedLastReferencedZPosition = m_Focus.UseOffset(m_FocusPosToRestore, MTBCtrlContinual.UseOffsetReturn.Absolute);
                //Parfocal compensation
                if (m_MicroscopeManager.HasParfocalCorrection && m_MicroscopeManager.ParfocalCorrection == MTBOnOff.On
                    && parfocalParcentralValues != null && valuesKeyActPos != null && valuesKeyLastPos != null)
                {
                    adaptedLastReferencedZPosition = adaptedLastReferencedZPosition + (parfocalParcentralValues[valuesKeyActPos][0] - parfocalParcentralValues[valuesKeyLastPos][0]);
                }
                adaptedLastReferencedZPosition = m_Focus.UseOffset(adaptedLastReferencedZPosition.Value, MTBCtrlContinual.UseOffsetReturn.FromHardware);
            }
            // Any saved focus state other than Scanning is reinstated. If the timer was armed, the
            // restore first waits up to 10 s for it, and on timeout a warning is logged and the
            // restore proceeds anyway.
            if (m_ScannerFocusPosToRestore != MTBLiveCellScannerFocusPosition.Scanning)
            {
                if (waitEventFired)
                {
                    if (!m_CompletionWaitEvent.WaitOne(10000))
                        log.WarnFormat("Timeout on waiting for restored focus position for {0}", ID);
                }
                m_Scanner.SetFocusPositionCmd(m_ScannerFocusPosToRestore, adaptedLastReferencedZPosition, MTBCmdSetModes.Synchronous, 120000);
            }


            //Parfocal
            if (m_MicroscopeManager.HasParfocalCorrection && m_MicroscopeManager.ParfocalCorrection == MTBOnOff.On
                && m_MicroscopeManager.HasParfocalCorrectionSilentMode && m_MicroscopeManager.ParfocalCorrectionSilentModeOnOff == MTBOnOff.On
                && parfocalParcentralValues != null && valuesKeyActPos != null && valuesKeyLastPos != null)
                m_Focus.SetNewCorrectionOffset(parfocalParcentralValues[valuesKeyActPos][0], parfocalParcentralValues[valuesKeyLastPos][0]);
            else
                m_Focus.SetNewCorrectionOffset(m_Focus.CorrectionOffset, null);


            //Parcentral
            if (m_MicroscopeManager.HasParcentralCorrection && m_MicroscopeManager.ParcentralCorrectionOnOff == MTBOnOff.On
                && m_MicroscopeManager.HasParcentralCorrectionSilentMode && m_MicroscopeManager.ParcentralCorrectionSilentModeOnOff == MTBOnOff.On
                && parfocalParcentralValues != null && valuesKeyActPos != null && valuesKeyLastPos != null)
            {
                // With correction and silent mode both on and valid keys, the axes get the new and
                // old X and Y table values, as the focus did with Z just above; otherwise their
                // current offsets are re-applied with no previous value.
                m_XAxis.SetNewCorrectionOffset(parfocalParcentralValues[valuesKeyActPos][1], parfocalParcentralValues[valuesKeyLastPos][1]);
                m_YAxis.SetNewCorrectionOffset(parfocalParcentralValues[valuesKeyActPos][2], parfocalParcentralValues[valuesKeyLastPos][2]);
            }
            else
            {
                m_XAxis.SetNewCorrectionOffset(m_XAxis.CorrectionOffset, null);
                m_YAxis.SetNewCorrectionOffset(m_YAxis.CorrectionOffset, null);
            }

            // Waits up to 1 s for the aperture changer before completing the base; a timeout is
            // only logged.
            if (m_ApertureChanger != null && !m_ApertureChanger.WaitReady(1000))
                log.WarnFormat("Timeout on waiting for aperture changer while setting objective changer for {0}", ID);
            base.OnSetPositionCompleted(success);
        }

        /// <summary>
        /// Called as the magnification chain is recomputed. The caller's total is multiplied by the
        /// current objective's magnification, the objective fields are written into magnParams
        /// itself, and the result is passed on under the lock. Example: an incoming total of 10
        /// with a 40x objective becomes 400; at position 0 it stays 10 and aperture is -1.
        /// </summary>
        public override void UpdateTotalMagnification(MagnificationParameters magnParams)
        {
            double eyeMagnification = 1.0;
            double objAperture = -1.0;

            lock (MagnificationParametersSynchronizer)
            {
                if ((m_Position > 0) && (m_Elements[m_Position - 1] is MTBCtrlObjective))
                {
                    eyeMagnification = ((MTBCtrlObjective)m_Elements[m_Position - 1]).Magnification;
                    objAperture = ((MTBCtrlObjective)m_Elements[m_Position - 1]).Aperture;
                }

                //Calculate overall magnification
                magnParams.TotalMagnification *= eyeMagnification;
                magnParams.ObjectiveNumericalAperture = objAperture;
                magnParams.ObjectiveMagnification = eyeMagnification;

                // The tube lens factor comes from this instance's stored parameters, not from
                // magnParams.
                if (this.m_MagnificationParameters.TubelensMagnification > 0.0)
                    magnParams.TotalAperture = ApertureLookup.GetTotalAperture(eyeMagnification, objAperture, this.m_MagnificationParameters.TubelensMagnification);
                else
                    magnParams.TotalAperture = objAperture;

                base.UpdateTotalMagnification(magnParams);
            }
        }

        /// <summary>
        /// The objective changer has an oil stop sensor
        /// </summary>
        public bool HasOilStop
        {
            // False unless InitFromXML read a HasOilStop value.
            get { return this.m_HasOilStop; }
        }

        /// <summary>
        /// If the oilstop magnet is moved then active is <c>true</c>.
        /// </summary>
        public bool OilStopActive
        {
            get { return this.m_OilStopActive; }
            set { this.m_OilStopActive = value; }
        }
    }
}
