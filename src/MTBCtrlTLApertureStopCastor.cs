namespace ZENLELIO.MTB.MicControl
{
    using System;
    using System.Collections.Generic;
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// This class represents the simulation of the TL condensor aperture stop.
    /// </summary>
    public class MTBCtrlTLApertureStopCastor : MTBCtrlCan29StandAloneServo
    {
        /// <summary>
        /// Holds the reference to the half pupil changer.
        /// </summary>
        private MTBCtrlHalfPupilChangerCastor m_HalfPupilChanger;

        /// <summary>
        /// Holds the reference to the objective changer.
        /// </summary>
        private MTBCtrlObjectiveChangerCastor m_Nosepiece;

        /// <summary>
        /// Holds the reference to the tubelens changer.
        /// </summary>
        private MTBCtrlTubelensChangerCastor m_TubelensChanger;

        /// <summary>
        /// Holds the dictionary with the electrical positions of the aperture.
        /// </summary>
        private Dictionary<int, int> m_AperturePositions;

        #region constructors and destructors

        /// <summary>
        /// Initializes a new instance of the MTBCtrlTLApertureStopCastor class
        /// </summary>
        /// <param name="device">The owner-device (port-device).</param>
        public MTBCtrlTLApertureStopCastor(MTBCtrlDevice device)
            : base(device)
        {
            // Several clients may monitor this servo at once.
            this.m_BaseCan29StandAloneComponent.UseMultipleClientMonitoring = true;
            this.m_AperturePositions = new Dictionary<int, int>();
        }

        #endregion

        /// <summary>
        /// This method changes the magnification of the condensor arm.
        /// </summary>
        /// <param name="halfPupilChangerPos">The position in the half pupil changer.</param>
        /// <param name="nosepiecePos">The position in the nosepiece.</param>
        /// <param name="tubelensPos">The position in the tubelens changer.</param>
        /// <returns>True if the procedure was started, false otherwise.</returns>
        public bool SetMagnificationRelatedPosition(short? halfPupilChangerPos, short? nosepiecePos, short? tubelensPos)
        {
            // The value 100 is the default objective magnification of 10 times 10. It is used when
            // no changer or element is found.
            int objMag = 100;
            int optMag = 100;
            bool halfPupil = false;

            // Gets the half pupil.
            if (this.m_HalfPupilChanger != null)
            {
                IMTBChangerElement elem = null;
                // The half pupil is the only input that may use a requested position when the
                // changer's current position is 0 or less.
                short pos = halfPupilChangerPos ?? this.m_HalfPupilChanger.Position;
                if (pos > 0)
                {
                    elem = this.m_HalfPupilChanger.GetElement(pos - 1);
                    if (elem != null && elem is MTBCtrlInOutState && ((MTBCtrlInOutState)elem).InOut)
                    {
                        halfPupil = true;
                    }
                }
            }

            // The aperture is only driven while the half pupil element is in. Otherwise the method
            // returns false without moving.
            if (!halfPupil)
            {
                // Do nothing if the half pupil is not in
                return false;
            }

            // Gets the objective magnification.
            if (this.m_Nosepiece != null)
            {
                IMTBChangerElement elem = null;
                short pos = this.m_Nosepiece.Position;
                if (pos > 0)
                {
                    // The requested nosepiece position is used only when the current position is
                    // valid, above 0. Positions are 1-based, so the element index is the position
                    // minus 1.
                    short posRqst = nosepiecePos ?? pos;
                    IMTBChangerElement elemRqst = this.m_Nosepiece.GetElement(posRqst - 1);
                    elem = elemRqst;
                    if (elem != null && elem is IMTBObjective)
                    {
                        // Magnification times 10 keeps one decimal as an integer. For example, 2.5
                        // becomes 25.
                        objMag = (int)Math.Round(((IMTBObjective)elem).Magnification * 10);
                    }
                }
            }

            // Gets the tubelens magnification.
            if (this.m_TubelensChanger != null)
            {
                IMTBChangerElement elem = null;
                short pos = this.m_TubelensChanger.Position;
                if (pos > 0)
                {
                    short posRqst = tubelensPos ?? pos;
                    IMTBChangerElement elemRqst = this.m_TubelensChanger.GetElement(posRqst - 1);
                    elem = elemRqst;
                    if (elem != null && elem is IMTBOptovar)
                    {
                        optMag = (int)Math.Round(((IMTBOptovar)elem).Magnification * 10);
                    }
                }
            }

            // Gets the magnification an sets the posistioner towards the new goal
            int mag = objMag * optMag;
            bool successfull = false;
            int goalPos;
            if (!this.m_AperturePositions.TryGetValue(mag, out goalPos))
            {
                // Any magnification without an entry opens the stop fully.
                goalPos = this.m_MaxPositionADValue;
            }

            // If the target is already set, nothing is sent and false is returned, so false does
            // not always mean failure.
            if (this.m_TargetPosition != goalPos)
            {
                // The method waits up to 1000 ms for a previous move to finish before starting a
                // new one.
                if (!this.WaitReady(1000))
                {
                    // Timeout.
                    return false;
                }

                successfull = this.SetPositionCmd(goalPos, MTBCmdSetModes.Asynchronous, -1);
            }

            return successfull;
        }

        /// <summary>
        /// Initializes the component after the configuration has been instantiated but before the
        /// device is open.
        /// </summary>
        public override void Init()
        {
            base.Init();
            this.m_HalfPupilChanger = (MTBCtrlHalfPupilChangerCastor)this.Device.Root.GetComponentFullConfig("MTBHalfPupilChanger");
            this.m_Nosepiece = (MTBCtrlObjectiveChangerCastor)this.Device.Root.GetComponentFullConfig("MTBObjectiveChanger");
            this.m_TubelensChanger = (MTBCtrlTubelensChangerCastor)this.Device.Root.GetComponentFullConfig("MTBOptovarChanger");
        }

        /// <summary>
        /// This method performs some actions which have to be done after the initialization is
        /// finished.
        /// </summary>
        /// <returns>True if all actions were done, false on error.</returns>
        public override bool FinishInitialization()
        {
            if (!base.FinishInitialization())
            {
                return false;
            }

            // Add positions to the aperture dictionary.
            this.m_AperturePositions.Add(250, (int)Math.Round(this.m_MaxPositionADValue * 0.5));
            this.m_AperturePositions.Add(500, (int)Math.Round(this.m_MaxPositionADValue * 0.6));
            this.m_AperturePositions.Add(10000, this.m_MaxPositionADValue);
            return true;
        }
    }
}
