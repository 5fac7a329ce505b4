// Stand-in for the host kernel: the UI controller of a CAN29 stand (the dialogs and popups the
// stand shows on its own display).
//
// The message (chosen here; src/ leaves all UI controller traffic to this base), on cmdNr 0xA0,
// sub 0x60 (96; 0x5F is the focus mapping's sub):
//   show:   host -> stand  25/0xA0/0x60 [kind, id], kind 1 = dialog, 2 = popup, id = the stand's id
//           (ConvertToDeviceDialog / ConvertToDevicePopup); the stand completes it with
//           9/0xA0/0x60 [kind, id, status], status 0 = shown.
//   report: stand -> host  7/0xA0/0x60 (or 7/0x15/0x60 as the answer to a read) [kind, id]: the
//           dialog or popup the stand shows now, converted back with ConvertToMTBDialog /
//           ConvertToMTBPopup into the dialog / popup events (and CurrentPopup).
using CZCANSRVLib;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// The UI controller. A stand sets the dialogs and popups it offers (m_PossibleDialogs,
    /// m_PossiblePopups) and converts them to and from its own ids.
    /// Public entries: ShowDialog(dialog), ShowPopup(popup), CurrentPopup, the two events;
    /// AnalyseMessage takes the stand's reports.
    /// </summary>
    public abstract class MTBCan29UIController
    {
        public const short CmdNr = 0xA0;
        public const short SubNr = 0x60;
        public const byte KindDialog = 1;
        public const byte KindPopup = 2;

        protected MTBCtrlMicroscopeManager m_OwnerMicroscopeManager;
        protected MTBUIControllerDialogs m_PossibleDialogs;
        protected MTBUIControllerPopups m_PossiblePopups = MTBUIControllerPopups.None;
        protected MTBUIControllerPopups m_CurrentPopup = MTBUIControllerPopups.None;

        public event MTBUIControllerDialogChangedHandler MTBDialogChangedEvent;
        public event MTBUIControllerPopupChangedHandler MTBPopupChangedEvent;

        protected MTBCan29UIController(MTBCtrlMicroscopeManager microscopeManager)
        {
            m_OwnerMicroscopeManager = microscopeManager;
        }

        /// <summary>
        /// The popup of the stand's last report (None before any).
        /// </summary>
        public MTBUIControllerPopups CurrentPopup
        {
            get { return m_CurrentPopup; }
        }

        /// <summary>
        /// Shows one dialog the stand offers; false for no, several or an unoffered dialog, or when
        /// the stand did not show it.
        /// </summary>
        public bool ShowDialog(MTBUIControllerDialogs dialog)
        {
            m_OwnerMicroscopeManager.CheckControllable();
            if (!IsSingle((int)dialog) || (m_PossibleDialogs & dialog) != dialog)
                return false;
            return Send(KindDialog, ConvertToDeviceDialog(dialog));
        }

        /// <summary>
        /// Shows one popup the stand offers (None: no popup); false for several or an unoffered
        /// popup, or when the stand did not show it.
        /// </summary>
        public bool ShowPopup(MTBUIControllerPopups popup)
        {
            m_OwnerMicroscopeManager.CheckControllable();
            if (popup != MTBUIControllerPopups.None && (!IsSingle((int)popup) || (m_PossiblePopups & popup) != popup))
                return false;
            return Send(KindPopup, ConvertToDevicePopup(popup));
        }

        private static bool IsSingle(int flags)
        {
            return flags != 0 && (flags & (flags - 1)) == 0;
        }

        private bool Send(byte kind, int id)
        {
            object reply;
            if (!m_OwnerMicroscopeManager.SendReadMessage(25, CmdNr, SubNr, new byte[] { kind, (byte)id }, out reply))
                return false;
            byte[] data = reply as byte[];
            if (data == null || data.Length < 3)
                return false;
            byte status = data[data.Length - 1];
            if (status != 0)
            {
                MTBCtrlCan29MicroscopeManager can29Manager = m_OwnerMicroscopeManager as MTBCtrlCan29MicroscopeManager;
                if (can29Manager != null)
                    can29Manager.OnCan29Error(status, id);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Takes the stand's report of the dialog or popup it shows (7/0xA0 or 7/0x15, sub 0x60,
        /// [kind, id]) from the manager's node; everything else is left alone.
        /// </summary>
        public void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            byte[] data = message as byte[];
            if (data == null || data.Length < 2 || cmdClass != 7 || cmdSubNr != SubNr || (cmdNr != CmdNr && cmdNr != 0x15))
                return;
            if (msgType != CZCom_MessageType.msgNormal || sourceAddr != ((MTBCtrlCanPortDevice)m_OwnerMicroscopeManager.Device).CanNodeAddress)
                return;
            switch (data[0])
            {
                case KindDialog:
                    AsyncHelper.FireAndForget(m_OwnerMicroscopeManager.UniqueName, MTBDialogChangedEvent, ConvertToMTBDialog(data[1]));
                    break;
                case KindPopup:
                    m_CurrentPopup = ConvertToMTBPopup(data[1]);
                    AsyncHelper.FireAndForget(m_OwnerMicroscopeManager.UniqueName, MTBPopupChangedEvent, m_CurrentPopup);
                    break;
                default:
                    break;
            }
        }

        protected abstract int ConvertToDeviceDialog(MTBUIControllerDialogs dialog);

        protected abstract MTBUIControllerDialogs ConvertToMTBDialog(int dialogID);

        protected abstract int ConvertToDevicePopup(MTBUIControllerPopups popup);

        protected abstract MTBUIControllerPopups ConvertToMTBPopup(int popupID);
    }
}
