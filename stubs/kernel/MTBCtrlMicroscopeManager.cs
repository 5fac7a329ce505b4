// Stand-in for the host kernel: the microscope manager (virtual keys and their labels, the
// parfocal/parcentral/objective-correction switches, and its parts: parfocal/parcentral values,
// statistics, immersion handling and UI controller) and its CAN29 variant with the CAN29 error report.
using System;
using System.Collections;
using System.Collections.Generic;
using log4net;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// The microscope manager. A stand's manager declares what it has (m_Has*), creates its parts
    /// in the Create* factories and does the hardware work in the *Cmd and Read* hooks; this base
    /// runs the parts' init hooks, keeps the switch states and raises the events.
    /// Public entries: ExecuteVirtualKey, GetKeyLabel/SetKeyLabel, Set* and the getters of the five
    /// switches (the states InitFromHardware reads through the Read* hooks and the stand's reports
    /// keep).
    /// </summary>
    public abstract class MTBCtrlMicroscopeManager : MTBCtrlCan29Component
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(MTBCtrlMicroscopeManager));

        /// <summary>
        /// The command mode key of ExecuteVirtualKey in m_AvailableCmdSetModes.
        /// </summary>
        public const string ExecuteVirtualKeyModes = "EXECUTEVIRTUALKEY";

        protected int m_KeyCount;
        protected ArrayList m_KeyLabels = new ArrayList();
        protected int m_SettledPosition;

        protected bool m_HasLabeling;
        protected bool m_HasVirtualKeyExecution;
        protected bool m_HasParfocalCorrection;
        protected bool m_HasParfocalCorrectionSilentMode;
        protected bool m_HasParcentralCorrection;
        protected bool m_HasParcentralCorrectionSilentMode;
        protected bool m_HasObjectiveCorrFocusCorrection;

        protected MTBOnOff m_ParfocalCorrectionOnOff = MTBOnOff.Off;
        protected MTBOnOff m_ParfocalCorrectionSilentModeOnOff = MTBOnOff.Off;
        protected MTBOnOff m_ParcentralCorrectionOnOff = MTBOnOff.Off;
        protected MTBOnOff m_ParcentralCorrectionSilentModeOnOff = MTBOnOff.Off;
        protected MTBOnOff m_ObjectiveCorrFocusCorrectionOnOff = MTBOnOff.Off;

        protected MTBParfocalParcentralValues m_ParfocalParcentralValues;
        protected MTBStatistics m_Statistics;
        protected MTBImmersionHandling m_ImmersionHandling;
        protected MTBCan29UIController m_UIController;

        public event MTBOnOffChangedHandler MTBParfocalCorrectionChangedEvent;
        public event MTBOnOffChangedHandler MTBParfocalCorrectionSilentModeOnOffChangedEvent;
        public event MTBOnOffChangedHandler MTBParcentralCorrectionOnOffChangedEvent;
        public event MTBOnOffChangedHandler MTBParcentralCorrectionSilentModeOnOffChangedEvent;
        public event MTBOnOffChangedHandler MTBObjectiveCorrFocusCorrectionChangedEvent;
        public event MTBKeyFunctionsExecuteHandler MTBKeyFunctionsExecuteEvent;

        protected MTBCtrlMicroscopeManager(MTBCtrlDevice device) : base(device)
        {
        }

        #region What the manager has

        public int KeyCount
        {
            get { return m_KeyCount; }
        }

        public bool HasParfocalCorrection
        {
            get { return m_HasParfocalCorrection; }
        }

        public bool HasParfocalCorrectionSilentMode
        {
            get { return m_HasParfocalCorrectionSilentMode; }
        }

        public bool HasParcentralCorrection
        {
            get { return m_HasParcentralCorrection; }
        }

        public bool HasParcentralCorrectionSilentMode
        {
            get { return m_HasParcentralCorrectionSilentMode; }
        }

        public MTBParfocalParcentralValues ParfocalParcentralValues
        {
            get { return m_ParfocalParcentralValues; }
        }

        public MTBStatistics Statistics
        {
            get { return m_Statistics; }
        }

        public MTBImmersionHandling ImmersionHandling
        {
            get { return m_ImmersionHandling; }
        }

        public MTBCan29UIController UIController
        {
            get { return m_UIController; }
        }

        #endregion

        #region Init hooks

        /// <summary>
        /// Creates the parts (Create* factories) and runs the parfocal/parcentral values' Init,
        /// which looks up the other components (all registered by now).
        /// </summary>
        public override void Init()
        {
            base.Init();
            if (!CreateParfocalParcentralValues())
                log.ErrorFormat("{0}: creating the parfocal/parcentral values failed", m_ID);
            if (!CreateStatistics())
                log.ErrorFormat("{0}: creating the statistics failed", m_ID);
            if (!CreateImmersion())
                log.ErrorFormat("{0}: creating the immersion handling failed", m_ID);
            if (!CreateUIController())
                log.ErrorFormat("{0}: creating the UI controller failed", m_ID);
            if (m_ParfocalParcentralValues != null)
                m_ParfocalParcentralValues.Init();
        }

        /// <summary>
        /// Reads the switch states the manager has, all parfocal/parcentral values, and the
        /// immersion's and statistics' states. A read the stand refuses fails the init.
        /// </summary>
        public override bool InitFromHardware()
        {
            if (!base.InitFromHardware())
                return false;
            try
            {
                if (m_HasParfocalCorrection)
                    m_ParfocalCorrectionOnOff = ReadParfocalCorrectionOnOff();
                if (m_HasParfocalCorrectionSilentMode)
                    m_ParfocalCorrectionSilentModeOnOff = ReadParfocalCorrectionSilentModeOnOff();
                if (m_HasParcentralCorrection)
                    m_ParcentralCorrectionOnOff = ReadParcentralCorrectionOnOff();
                if (m_HasParcentralCorrectionSilentMode)
                    m_ParcentralCorrectionSilentModeOnOff = ReadParcentralCorrectionSilentModeOnOff();
                if (m_HasObjectiveCorrFocusCorrection)
                    m_ObjectiveCorrFocusCorrectionOnOff = ReadObjectiveCorrFocusCorrectionOnOff();
            }
            catch (MTBException ex)
            {
                log.Error(m_ID + ": reading the correction switches failed", ex);
                return false;
            }
            if (m_ParfocalParcentralValues != null && !m_ParfocalParcentralValues.InitFromHardware())
                return false;
            if (m_ImmersionHandling != null && !m_ImmersionHandling.InitFromHardware())
                return false;
            if (m_Statistics != null && !m_Statistics.InitFromHardware())
                return false;
            return true;
        }

        public override bool FinishInitialization()
        {
            if (!base.FinishInitialization())
                return false;
            if (m_ParfocalParcentralValues != null)
                return m_ParfocalParcentralValues.FinishInitialization();
            return true;
        }

        #endregion

        #region Factories of the parts (a manager without a part creates nothing)

        protected virtual bool CreateParfocalParcentralValues()
        {
            return true;
        }

        protected virtual bool CreateStatistics()
        {
            return true;
        }

        protected virtual bool CreateImmersion()
        {
            return true;
        }

        protected virtual bool CreateUIController()
        {
            return true;
        }

        #endregion

        #region Virtual keys and labels

        /// <summary>
        /// Executes the key function keyIndex (0 .. KeyCount-1) as if its key had been pressed.
        /// False when the manager has no virtual keys, the index is out of range, the mode is not
        /// one of the modes the manager allows (m_AvailableCmdSetModes["EXECUTEVIRTUALKEY"]) or the
        /// stand did not execute it (in time).
        /// </summary>
        public bool ExecuteVirtualKey(int keyIndex, MTBCmdSetModes mode, int timeout)
        {
            CheckControllable();
            if (!m_HasVirtualKeyExecution || keyIndex < 0 || keyIndex >= m_KeyCount)
                return false;
            MTBCmdSetModes allowed;
            if (m_AvailableCmdSetModes.TryGetValue(ExecuteVirtualKeyModes, out allowed) && (mode & ~allowed) != 0)
                return false;
            return ExecuteVirtualKeyCmd(keyIndex, mode, timeout);
        }

        public abstract bool ExecuteVirtualKeyCmd(int keyIndex, MTBCmdSetModes mode, int timeout);

        /// <summary>
        /// The label of key keyIndex; null when the manager has no labels.
        /// </summary>
        public string GetKeyLabel(int keyIndex)
        {
            if (!m_HasLabeling)
                return null;
            return ReadKeyLabel(keyIndex);
        }

        /// <summary>
        /// Gives key keyIndex a new label; false when the manager has no labels.
        /// </summary>
        public bool SetKeyLabel(int keyIndex, string label)
        {
            CheckControllable();
            if (!m_HasLabeling)
                return false;
            SetKeyLabelCmd(keyIndex, label);
            return true;
        }

        /// <summary>
        /// Without a stand of its own the labels are kept in m_KeyLabels.
        /// </summary>
        public virtual void SetKeyLabelCmd(int keyIndex, string label)
        {
            while (m_KeyLabels.Count <= keyIndex)
                m_KeyLabels.Add(string.Empty);
            m_KeyLabels[keyIndex] = label;
        }

        protected virtual string ReadKeyLabel(int keyIndex)
        {
            return (string)m_KeyLabels[keyIndex];
        }

        #endregion

        #region Correction switches

        public MTBOnOff ParfocalCorrection
        {
            get { return m_ParfocalCorrectionOnOff; }
        }

        public MTBOnOff ParfocalCorrectionSilentModeOnOff
        {
            get { return m_ParfocalCorrectionSilentModeOnOff; }
        }

        public MTBOnOff ParcentralCorrectionOnOff
        {
            get { return m_ParcentralCorrectionOnOff; }
        }

        public MTBOnOff ParcentralCorrectionSilentModeOnOff
        {
            get { return m_ParcentralCorrectionSilentModeOnOff; }
        }

        public MTBOnOff ObjectiveCorrFocusCorrection
        {
            get { return m_ObjectiveCorrFocusCorrectionOnOff; }
        }

        /// <summary>
        /// Switches the parfocal correction; false when the manager has none. The new state comes
        /// back with the stand's report.
        /// </summary>
        public bool SetParfocalCorrection(MTBOnOff onOff)
        {
            CheckControllable();
            if (!m_HasParfocalCorrection)
                return false;
            SetParfocalCorrectionOnOffCmd(onOff);
            return true;
        }

        public bool SetParfocalCorrectionSilentModeOnOff(MTBOnOff onOff)
        {
            CheckControllable();
            if (!m_HasParfocalCorrectionSilentMode)
                return false;
            SetParfocalCorrectionSilentModeOnOffCmd(onOff);
            return true;
        }

        public bool SetParcentralCorrectionOnOff(MTBOnOff onOff)
        {
            CheckControllable();
            if (!m_HasParcentralCorrection)
                return false;
            SetParcentralCorrectionOnOffCmd(onOff);
            return true;
        }

        public bool SetParcentralCorrectionSilentModeOnOff(MTBOnOff onOff)
        {
            CheckControllable();
            if (!m_HasParcentralCorrectionSilentMode)
                return false;
            SetParcentralCorrectionSilentModeOnOffCmd(onOff);
            return true;
        }

        public bool SetObjectiveCorrFocusCorrection(MTBOnOff onOff)
        {
            CheckControllable();
            if (!m_HasObjectiveCorrFocusCorrection)
                return false;
            SetObjectiveCorrFocusCorrectionOnOffCmd(onOff);
            return true;
        }

        protected abstract void SetParfocalCorrectionOnOffCmd(MTBOnOff onOff);

        protected abstract MTBOnOff ReadParfocalCorrectionOnOff();

        protected abstract void SetParfocalCorrectionSilentModeOnOffCmd(MTBOnOff onOff);

        protected abstract MTBOnOff ReadParfocalCorrectionSilentModeOnOff();

        protected abstract void SetParcentralCorrectionOnOffCmd(MTBOnOff onOff);

        protected abstract MTBOnOff ReadParcentralCorrectionOnOff();

        protected abstract void SetParcentralCorrectionSilentModeOnOffCmd(MTBOnOff onOff);

        protected abstract MTBOnOff ReadParcentralCorrectionSilentModeOnOff();

        protected abstract void SetObjectiveCorrFocusCorrectionOnOffCmd(MTBOnOff onOff);

        protected abstract MTBOnOff ReadObjectiveCorrFocusCorrectionOnOff();

        /// <summary>
        /// Whether the objective-correction focus correction may act with the objective changer at
        /// that position; a manager that knows no more conditions allows it while it is on.
        /// </summary>
        public virtual bool ObjectiveCorrFocusCorrectionAllowed(int objChangerPosition)
        {
            return m_HasObjectiveCorrFocusCorrection && m_ObjectiveCorrFocusCorrectionOnOff == MTBOnOff.On;
        }

        #endregion

        #region Events

        protected void OnMTBParfocalCorrectionChangedEvent(MTBOnOff onOff)
        {
            AsyncHelper.FireAndForget(m_UniqueName, MTBParfocalCorrectionChangedEvent, onOff);
        }

        protected void OnMTBParfocalCorrectionSilentModeOnOffChangedEvent(MTBOnOff onOff)
        {
            AsyncHelper.FireAndForget(m_UniqueName, MTBParfocalCorrectionSilentModeOnOffChangedEvent, onOff);
        }

        protected void OnMTBParcentralCorrectionOnOffChangedEvent(MTBOnOff onOff)
        {
            AsyncHelper.FireAndForget(m_UniqueName, MTBParcentralCorrectionOnOffChangedEvent, onOff);
        }

        protected void OnMTBParcentralCorrectionSilentModeOnOffChangedEvent(MTBOnOff onOff)
        {
            AsyncHelper.FireAndForget(m_UniqueName, MTBParcentralCorrectionSilentModeOnOffChangedEvent, onOff);
        }

        protected void OnMTBObjectiveCorrFocusCorrectionChangedEvent(MTBOnOff onOff)
        {
            AsyncHelper.FireAndForget(m_UniqueName, MTBObjectiveCorrFocusCorrectionChangedEvent, onOff);
        }

        protected void OnMTBKeyFunctionsExecuteEvent(int keyIndex)
        {
            AsyncHelper.FireAndForget(m_UniqueName, MTBKeyFunctionsExecuteEvent, keyIndex);
        }

        #endregion
    }

    /// <summary>
    /// The microscope manager of a CAN29 stand.
    /// </summary>
    public abstract class MTBCtrlCan29MicroscopeManager : MTBCtrlMicroscopeManager
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(MTBCtrlCan29MicroscopeManager));

        protected MTBCtrlCan29MicroscopeManager(MTBCtrlDevice device) : base(device)
        {
        }

        /// <summary>
        /// A command of the manager (or one of its parts) completed with a non-zero CAN29 status:
        /// reported through the error event as Can29Failed with the status in hex; tag is what the
        /// command's process id carried.
        /// </summary>
        public void OnCan29Error(byte status, object tag)
        {
            log.DebugFormat("{0}: CAN29 status 0x{1:X2} (tag {2})", m_ID, status, tag);
            OnMTBError(MTBExceptionCode.Can29Failed, string.Format(MTBResource.Instance.GetResString("errCan29"), status.ToString("X2")));
        }
    }
}
