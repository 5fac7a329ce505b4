// Stand-in for the host kernel's incubation temperature channels: a channel of the stand
// electronics (ME) and a channel of a PeCon incubation system, each a standalone CAN29 component
// of the stand (cmdNr 80, sub 1: the set value; the stand reports and reads back that value).
using CZCANSRVLib;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// A temperature channel driven by the stand: SetPositionCmd sends the set value (device units)
    /// with a process id and clears busy on the stand's completion; ReadPosition and
    /// ReadTargetPosition read the channel's value back from the stand.
    /// </summary>
    public class MTBCtrlIncubationTemperatureChannelME : MTBCtrlCan29Component, IMTBIncubationTemperatureChannel
    {
        protected MTBCtrlCan29StandAloneComponent m_BaseCan29StandAloneComponent;

        public MTBCtrlIncubationTemperatureChannelME(MTBCtrlDevice device) : base(device)
        {
            m_BaseCan29StandAloneComponent = new MTBCtrlCan29StandAloneComponent(this);
        }

        /// <summary>
        /// The channel's value, read from the stand.
        /// </summary>
        public int Position
        {
            get { return ReadPosition(); }
        }

        /// <summary>
        /// The channel's set value, read from the stand.
        /// </summary>
        public int TargetPosition
        {
            get { return ReadTargetPosition(); }
        }

        public bool SetPosition(int position, MTBCmdSetModes mode, int timeout)
        {
            CheckControllable();
            return SetPositionCmd(position, mode, timeout);
        }

        /// <summary>
        /// Sends the set value; with the Synchronous bit it waits for the stand's completion. A
        /// timeout of 0 or less means the component's default.
        /// </summary>
        public virtual bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            m_Device.UpdateComponentIsBusy(m_ID, BusyState.Busy);
            m_SettledEvent.Reset();
            if (!m_BaseCan29StandAloneComponent.SendPosition(position, 0, timeout > 0 ? timeout : m_SyncTimeout, OnSetCompleted))
            {
                OnSetCompleted(false, 0);
                return false;
            }
            return DoSynchronous(mode, timeout);
        }

        private void OnSetCompleted(bool success, int position)
        {
            m_Device.UpdateComponentIsBusy(m_ID, BusyState.Normal);
            m_SettledEvent.Set();
        }

        /// <summary>
        /// The channel's value in device units; throws when the stand does not answer.
        /// </summary>
        public virtual int ReadPosition()
        {
            return ReadValue();
        }

        /// <summary>
        /// The channel's set value in device units; throws when the stand does not answer.
        /// </summary>
        public virtual int ReadTargetPosition()
        {
            return ReadValue();
        }

        private int ReadValue()
        {
            int value;
            if (!m_BaseCan29StandAloneComponent.ReadValue(MTBCtrlCan29StandAloneComponent.SubPosition, out value))
            {
                throw new MTBException(string.Format(MTBResource.Instance.GetResString("errCan29"), m_ID), MTBExceptionCode.Can29Failed);
            }
            return value;
        }

        protected override void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            m_BaseCan29StandAloneComponent.Analyse(sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message, position => { });
        }
    }

    /// <summary>
    /// A component of a PeCon incubation system. It carries its value on the stand like a stand
    /// channel; when it has a lower-level PeCon component (GetBasePeConComponent), the value goes
    /// through that one instead.
    /// </summary>
    public class MTBCtrlComponentPeCon : MTBCtrlIncubationTemperatureChannelME
    {
        public MTBCtrlComponentPeCon(MTBCtrlDevice device) : base(device)
        {
        }

        /// <summary>
        /// The lowest-level PeCon component below this one; null when this component talks to the
        /// stand itself.
        /// </summary>
        protected virtual MTBCtrlComponentPeCon GetBasePeConComponent()
        {
            return null;
        }

        private MTBCtrlComponentPeCon Lower
        {
            get
            {
                MTBCtrlComponentPeCon lower = GetBasePeConComponent();
                return lower == this ? null : lower;
            }
        }

        public override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            MTBCtrlComponentPeCon lower = Lower;
            return lower != null ? lower.SetPositionCmd(position, mode, timeout) : base.SetPositionCmd(position, mode, timeout);
        }

        public override int ReadPosition()
        {
            MTBCtrlComponentPeCon lower = Lower;
            return lower != null ? lower.ReadPosition() : base.ReadPosition();
        }

        public override int ReadTargetPosition()
        {
            MTBCtrlComponentPeCon lower = Lower;
            return lower != null ? lower.ReadTargetPosition() : base.ReadTargetPosition();
        }
    }

    /// <summary>
    /// An incubation temperature channel of a PeCon system.
    /// </summary>
    public class MTBCtrlIncubationChannelPeCon : MTBCtrlComponentPeCon, IMTBIncubationTemperatureChannel
    {
        public MTBCtrlIncubationChannelPeCon(MTBCtrlDevice device) : base(device)
        {
        }
    }
}
