using MTB.Api.DeviceHelpers;
using ZENLELIO.MTB.Api;
using MTB.Tools;


namespace ZENLELIO.MTB.MicControl
{

    // MTBCtrlHalfPupilChanger

    /// <summary>Represents the changer for a half pupil.</summary>
    public class MTBCtrlHalfPupilChangerCastor : MTBCtrlCan29StandAloneChanger, IMTBHalfPupilChanger
    {

        #region private attributes

        /// <summary>Reference Aperture.</summary>
        private MTBCtrlTLApertureStopCastor m_TLAperture;

        #endregion


        #region constructors/destructor

        /// <summary>Constructs a new instance.</summary>
        /// <param name="device">Device this changer belongs to.</param>
        public MTBCtrlHalfPupilChangerCastor(MTBCtrlDevice device) : 
			base(device)
        {
            // Several clients monitoring this changer share one combined monitor.
            m_BaseCan29StandAloneComponent.MultipleClientMonitoring = MTBCtrlCan29StandAloneChangerComponent.MultipleClientMonitoringType.CombineMonitor;
			
        }

        #endregion

        #region IMTBChanger methods

		#region public

		/// <summary>Initializes the changer.</summary>
		public override void Init()
		{
			// m_TLAperture stays null when no TL aperture stop is configured; every use checks for
			// null.
			base.Init();
			m_TLAperture = (MTBCtrlTLApertureStopCastor)Device.Root.GetComponentFullConfig("MTBTLApertureStop");
		}


		/// <summary>Finishes an initialization.</summary>
		public override bool FinishInitialization()
		{
			// if half pupil is mounted set correct magnification factor in aperture lens calculation
			if (m_TLAperture != null)
				m_TLAperture.SetMagnificationRelatedPosition(null, null, null);
			// The aperture magnification is updated before the base finishes initialization.
			return base.FinishInitialization();
		}

		/// <summary>Called when target position changed for update of reference l.</summary>
		/// <param name="targetPosition">New target position.</param>
		public override void OnTargetPositionChanged(short targetPosition)
		{
			// The new target is passed as the first argument; the other two stay null so their
			// current positions are used.
			base.OnTargetPositionChanged(targetPosition);
			// if half pupil is mounted set correct magnification factor in aperture lens calculation
			if (m_TLAperture != null)
				m_TLAperture.SetMagnificationRelatedPosition((short?)targetPosition, null, null);
		}
        #endregion

        #endregion

    }
}
