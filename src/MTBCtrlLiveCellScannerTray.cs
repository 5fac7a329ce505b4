using System;
using MTB.Api.DeviceHelpers;
using ZENLELIO.MTB.Api;
using MTB.Tools;

namespace ZENLELIO.MTB.MicControl
{
    // MTBCtrlLiveCellScannerTray

    /// <summary>Represents a live cell scanner tray.</summary>
    public class MTBCtrlLiveCellScannerTray : MTBCtrlChangerElement, IMTBLiveCellScannerTray
    {

        #region private attributes

        /// <summary>Type of tray.</summary>
        private MTBLiveCellScannerTrayType m_Type;
        /// <summary>Current status of connected scanner tray.</summary>
        private MTBSlideScannerTrayWorkingState m_WorkingState;

        #endregion

        #region constructors/destructor

        /// <summary>Constructs a new instance.</summary>
        /// <param name="changer">Changer this scanner tray belongs to.</param>
        /// <param name="position">Position of this scanner tray in the changer.</param>
        public MTBCtrlLiveCellScannerTray(MTBCtrlChanger changer, int position) : base(changer, position)
        {
            m_ElementType = "MTBLiveCellScannerTray";
            m_Type = MTBLiveCellScannerTrayType.Unknown;
            m_WorkingState = MTBSlideScannerTrayWorkingState.Unknown;
        }

        #endregion

        #region public methods

        /// <summary>Updates the tray type of a scanner tray ( called only by a designated scanner tray changer itself.</summary>
        /// <param name="type"> Type of the scanner tray.</param>
        public void Update(MTBLiveCellScannerTrayType type)
        {
            // The event fires before m_Type is stored, so the handler compares against the old
            // type and returns early when nothing changed; storing first would suppress every
            // notification.
            OnMTBLiveCellScannerTrayChanged(type);
            m_Type = type;
        }

        /// <summary>Updates a scanner tray's working state ( called only by a designated scanner tray changer itself.</summary>
        /// <param name="state">The current status of the scanner tray.</param>
        public void UpdateWorkingState(MTBSlideScannerTrayWorkingState state)
        {
            // Same order as Update: notify first, then store, so the equality check in the handler
            // sees the previous state.
            OnMTBLiveCellScannerTrayWorkingStateChanged(state);
            m_WorkingState = state;
        }

        #endregion

        #region events

        /// <summary>Notifies of a changed tray type.</summary>
        /// <param name="type">New type of scanner tray.</param>
        private void OnMTBLiveCellScannerTrayChanged(MTBLiveCellScannerTrayType type)
        {
            // Repeated updates with an unchanged type raise no event.
            if (type == m_Type)
                return;
            if (MTBLiveCellScannerTrayChangedEvent != null)
            {
                foreach (MTBLiveCellScannerTrayChangedHandler MTBLiveCellScannerTrayChangedEventHandler in MTBLiveCellScannerTrayChangedEvent.GetInvocationList())
                {
                    try
                    {
                        // Each subscriber is invoked separately and asynchronously, so one slow
                        // handler does not block the others or the caller.
                        AsyncHelper.FireAndForget(m_UniqueName, MTBLiveCellScannerTrayChangedEventHandler, new object[] { type });
                    }
                    catch (Exception e)
                    {
                        // A handler that throws while being dispatched is unsubscribed, so it is
                        // not retried on later changes.
                        MTBLiveCellScannerTrayChangedEvent -= MTBLiveCellScannerTrayChangedEventHandler;
                        AsyncHelper.TraceEventException(e, MTBLiveCellScannerTrayChangedEvent);
                    }
                }
            }
        }

        // MTBLiveCellScannerTrayWorkingStateChanged
        /// <summary>Notifies of a changed working state of the tray.</summary>
        /// <param name="state">New current status of the scanner tray.</param>
        private void OnMTBLiveCellScannerTrayWorkingStateChanged(MTBSlideScannerTrayWorkingState state)
        {
            // Repeated updates with an unchanged working state raise no event.
            if (state == m_WorkingState)
                return;
            if (MTBLiveCellScannerTrayWorkingStateChangedEvent != null)
            {
                foreach (MTBSlideScannerTrayWorkingStateChangedHandler MTBLiveCellScannerTrayWorkingStateChangedHandler in MTBLiveCellScannerTrayWorkingStateChangedEvent.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForget(m_UniqueName, MTBLiveCellScannerTrayWorkingStateChangedHandler, new object[] { state });
                    }
                    catch (Exception e)
                    {
                        // A handler that throws while being dispatched is unsubscribed, so it is
                        // not retried on later changes.
                        MTBLiveCellScannerTrayWorkingStateChangedEvent -= MTBLiveCellScannerTrayWorkingStateChangedHandler;
                        AsyncHelper.TraceEventException(e, MTBLiveCellScannerTrayWorkingStateChangedEvent);
                    }
                }
            }
        }

        /// <summary>Occurs if the tray type changed.</summary>
        public event MTBLiveCellScannerTrayChangedHandler MTBLiveCellScannerTrayChangedEvent;

        /// <summary>Occurs if the working state of the tray changed.</summary>
        public event MTBSlideScannerTrayWorkingStateChangedHandler MTBLiveCellScannerTrayWorkingStateChangedEvent;

        #endregion

        #region IMTBIdent properties

        #endregion

        #region IMTBLiveCellScannerTray properties & methods

        /// <summary>Type of scanner tray ( Multiwell plate carrier or dishes carrier).</summary>
        /// <value>Type of scanner tray connected to LiveCell scanner.</value>
        public MTBLiveCellScannerTrayType Type
        {
            get
            {
                return m_Type;
            }
        }

        /// <summary>Gets the current status of connected scanner tray.</summary>
        /// <returns>The actual working state of scanner tray.</returns>
        public MTBSlideScannerTrayWorkingState GetWorkingState()
        {
            // Reading is allowed when the changer is either ReadOnly or Available; throws
            // DeviceIsNotControllable only when neither flag is set.
            if ((m_Changer.Accessibility & (MTBComponentAccessibility.ReadOnly | MTBComponentAccessibility.Available)) == 0)
				throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"), MTBExceptionCode.DeviceIsNotControllable);
            // When the changer is monitoring, m_WorkingState is kept current by
            // UpdateWorkingState, so the hardware is only polled otherwise.
            if (!m_Changer.IsMonitoring)
            {
                // The cast assumes the owning changer is always a MTBCtrlTrayChangerCastor.
                MTBSlideScannerTrayWorkingState state = ((MTBCtrlTrayChangerCastor)m_Changer).ReadWorkingState();
                OnMTBLiveCellScannerTrayWorkingStateChanged(state);
                m_WorkingState = state;
            }
            return m_WorkingState;
        }

        /// <summary>Sets working state of scanner tray.</summary>
        /// <param name="state">New working state.</param>
        public bool SetWorkingState(MTBSlideScannerTrayWorkingState state)
        {
            // This write command needs a Controllable changer; ReadOnly is not enough.
            if ((m_Changer.Accessibility & MTBComponentAccessibility.Controllable) == 0)
				throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"), MTBExceptionCode.DeviceIsNotControllable);
            return ((MTBCtrlTrayChangerCastor)m_Changer).SetWorkingStateCmd(state);
        }

        #endregion
    }
}
