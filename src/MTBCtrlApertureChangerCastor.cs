using System;
using System.Collections.Generic;
using MTB.Api.DeviceHelpers;
using ZENLELIO.MTB.Api;
using MTB.Tools;

namespace ZENLELIO.MTB.MicControl
{

    // MTBCtrlApertureChanger

    /// <summary>Represents the changer for a (pseudo) aperture stop.</summary>
    public class MTBCtrlApertureChangerCastor : MTBCtrlCan29StandAloneChanger, IMTBApertureChanger
    {

        #region public attributes

        #endregion

        #region private attributes

        /// <summary>Lookup table from aperture to position.</summary>
        private Dictionary<int, int> m_AperturePositions;

        /// <summary>Associated objective changer.</summary>
        private MTBCtrlObjectiveChangerCastor m_Nosepiece;

        /// <summary>Associated tubelens changer.</summary>
        private MTBCtrlTubelensChangerCastor m_TubelensChanger;

        #endregion

        #region constructors/destructor

        /// <summary>Constructs a new instance.</summary>
        /// <param name="device">Device this changer belongs to.</param>
        public MTBCtrlApertureChangerCastor(MTBCtrlDevice device) : 
			base(device)
		{
            // multiclient monitoring mode combine
            m_BaseCan29StandAloneComponent.MultipleClientMonitoring = MTBCtrlCan29StandAloneChangerComponent.MultipleClientMonitoringType.CombineMonitor;

            // the structure is:
            // [total aperture] = [position number]
            m_AperturePositions = new Dictionary<int, int>();

            // The key is objective magnification x10 times numerical aperture x100 times tube lens
            // magnification x10, as built in SetApertureRelatedPosition; 5x, 0.35 and 0.5x give
            // 50 * 35 * 5 = 8750. Keys must be unique, because Add throws on a duplicate.
            m_AperturePositions.Add(8750, 8);         //  2.5x  /  0.035
            m_AperturePositions.Add(17500, 8);        //  2.5x  /  0.07
            m_AperturePositions.Add(35000, 5);        //  2.5x  /  0.14
            m_AperturePositions.Add(70000, 5);        //  2.5x  /  0.28
            m_AperturePositions.Add(140000, 5);       //  2.5x  /  0.56
            m_AperturePositions.Add(280000, 3);       //  2.5x  /  1.12

            m_AperturePositions.Add(95000, 8);        //  4x    /  0.1
            m_AperturePositions.Add(190000, 6);       //  4x    /  0.2
            m_AperturePositions.Add(380000, 4);       //  4x    /  0.4

            m_AperturePositions.Add(300000, 7);       //  10x   /  0.12
            m_AperturePositions.Add(600000, 4);       //  10x   /  0.25            

            m_AperturePositions.Add(1200000, 2);      //  20x   /  0.45
        }

        #endregion

        #region methods

        /// <summary>
        /// Moves the aperture to the position for the given or current objective and tube lens.
        /// Null arguments use the changer's current position. Returns false when no move is sent:
        /// unknown combination, already at target, or not ready.
        /// </summary>
        public bool SetApertureRelatedPosition(short? nosepiecePos, short? tubelensPos)
		{
			// The defaults stand for a 5x objective with aperture 0.35 and a 0.5x tube lens, used
			// when a changer or element is missing.
			int magnification = 50;
			int numAperture = 35;
			int tlMag = 5;
			if (m_Nosepiece != null)
			{
				IMTBChangerElement element = null;
				short pos = MTBChanger.ChangerPositionNotDefined;
				// The current position must be set (greater than 0) even when an explicit
				// nosepiecePos is given; otherwise the defaults are kept.
				if ((pos = (short)m_Nosepiece.Position) > 0)
				{
					// Changer positions are 1-based and element indices are 0-based, hence the
					// minus one.
					if ((element = m_Nosepiece.GetElement((nosepiecePos ?? pos) - 1)) is IMTBObjective)
					{
						magnification = (int)Math.Round(((IMTBObjective)element).Magnification * 10);
						numAperture = (int)Math.Round(((IMTBObjective)element).Aperture * 100);
					}
				}
			}
			if (m_TubelensChanger != null)
			{
				IMTBChangerElement element = null;
				short pos = MTBChanger.ChangerPositionNotDefined;
				if ((pos = (short)m_TubelensChanger.Position) > 0)
				{
					if ((element = m_TubelensChanger.GetElement((tubelensPos ?? pos) - 1)) is IMTBOptovar)
					{
						tlMag = (int)Math.Round(((IMTBOptovar)element).Magnification * 10);
					}
				}
			}

			// With a 10x, 0.25 objective and a 1x tube lens: 100 * 25 * 10 = 25000. That key is
			// not in the table, so nothing moves.
			int magHash = magnification * numAperture * tlMag;
			int target;
			bool res = false;
			if (m_AperturePositions.TryGetValue(magHash, out target))
			{
				// if current target position does not differ from new one do nothing
				if (m_TargetPosition != target)
				{
					// wait ready to prevent wild changing of target positions
					if (!WaitReady(1000))
						return false;

					// set new target position
					res = SetPositionCmd(target, MTBCmdSetModes.Asynchronous, -1);
				}
			}
			return res;
		}

		#endregion

		#region IMTBChanger methods

		/// <summary>Initializes the changer.</summary>
		public override void Init()
		{
			// The references are resolved after base initialization; either one may be null when
			// the component is not configured, and the null checks above handle that.
			base.Init();
			m_Nosepiece = (MTBCtrlObjectiveChangerCastor)Device.Root.GetComponentFullConfig("MTBObjectiveChanger");
			m_TubelensChanger = (MTBCtrlTubelensChangerCastor)Device.Root.GetComponentFullConfig("MTBOptovarChanger");
		}

        #endregion
    }
}
