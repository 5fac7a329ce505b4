using System.Threading;
using MTB.Api.DeviceHelpers;
using ZENLELIO.MTB.Api;
using MTB.Tools;

namespace ZENLELIO.MTB.MicControl
{

	// Implementation of changer for objective and intermediate/tubelens positions (0,2,4,5)

    // MTBCtrlObjectiveIntermediatePositionChangerCastor


    /// <summary>Represents the changer for objective and intermediate/tubelens positions.</summary>
    public class MTBCtrlObjectiveIntermediatePositionChangerCastor : MTBCtrlCan29StandAloneChanger, IMTBInOutChanger
    {

        #region constructors/destructor

        /// <summary>Constructs a new instance.</summary>
        /// <param name="device">Device this changer belongs to.</param>
        public MTBCtrlObjectiveIntermediatePositionChangerCastor(MTBCtrlDevice device) : 
			base(device)
        {
            // Several clients monitoring this changer share one combined monitor.
            m_BaseCan29StandAloneComponent.MultipleClientMonitoring = MTBCtrlCan29StandAloneChangerComponent.MultipleClientMonitoringType.CombineMonitor;
			// Device position 0 means no device position has been reported yet.
			m_DevicePosition = 0;
        }

        #endregion

		#region private attributes

		/// <summary>DevicePosition (0, 2, 4, 5).</summary>
		private int m_DevicePosition;

		#endregion



		/// <summary>Converts a position value.</summary>
		/// <param name="position">Position to convert.</param>
		/// <param name="toMTB">True converts a device position to a MTB position, otherwise the other way round.</param>
		/// <returns>The converted position.</returns>
		protected override int ConvertPosition(int position, bool toMTB)
		{
			// Remarks:
			// Conversion from MTB conform coding to device internal values and back
			// The device has standard values 1..6 but uses 5 positions only

			if (position == 0)
				return 0;

			// Element 0's InOut flag decides which of the first two elements holds the
			// intermediate position and which holds the objective position.
			int retVal = position;

			// Element positions are 0-based, hence the plus one to get the changer position.
			int intPos = (((MTBCtrlInOutState)m_Elements[0]).InOut ? m_Elements[0].Position : m_Elements[1].Position) + 1;
			int objPos = (((MTBCtrlInOutState)m_Elements[0]).InOut ? m_Elements[1].Position : m_Elements[0].Position) + 1;

			// Device position 5 maps to the intermediate element's position; every other device
			// position maps to the objective element's position.
			if(toMTB)
			{
				// save device position
				m_DevicePosition = retVal;

				// calculate changer position
				if(retVal == 5)
					retVal = intPos;
				else
					retVal = objPos;
			}
			else
			{
				// In the reverse direction, only device positions 4 and 5 are translated; any
				// other position returns the last reported device position unchanged, so commands
				// never leave positions 0 or 2.
				if(m_DevicePosition != 4 && m_DevicePosition != 5)
					return m_DevicePosition;
				else if(retVal == intPos)
					retVal = 5;
				else
					retVal = 4;
			}
			return retVal;
		}


		#region IMTBChanger methods

		/// <summary>Initializes the change only.</summary>
		public override bool InitFromHardware()
		{
			// The maximum is raised only while reading the hardware and then restored, so the
			// configured range still applies to clients.
			short temp = m_MaxPosition;
			m_MaxPosition = 5;	// because intermediate positions are 4 and 5
			bool result = base.InitFromHardware();
			m_MaxPosition = temp;
			return result;
		}
		/// <summary>Locks the changer for manipulation restraint.</summary>
		/// <param name="clientID">Who locks the changer.</param>
		/// <returns>True if the changer could be locked, otherwise false.</returns>
		public override bool Lock(string clientID)
		{
			// this device can be locked silently
			return true;
		}

		/// <summary>Unlocks a locked changer.</summary>
		/// <param name="clientID">Who unlocks the changer.</param>
		/// <returns>True if the changer could be unlocked, otherwise false.</returns>
		public override bool Unlock(string clientID)
		{
			// this device can be locked silently
			return true;
		}

        /// <summary>Sends an asynchronous position change to a changer. This is protected so it can be called by completion.</summary>
        /// <param name="position">New position.</param>
        /// <param name="mode">Behavior of method while executing.</param>
        /// <param name="timeout">Timeout of command in ms, -1 is infinite.</param>
        /// <returns>True if sending was successful, false otherwise.</returns>
        protected override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
		{
			// because here we only want to move to targetposition that is defined by the opposite changer
			bool oldLocked = m_IsLocked;
			// Locked is set only for the duration of the base command and then restored to its
			// previous value, whatever the result.
			m_IsLocked = true;
			bool retval = base.SetPositionCmd(position, mode, timeout);
			m_IsLocked = oldLocked;
			return retval;
		}
		#endregion

    }
}
