// Stand-in for the host kernel: the pulse generator, the microtiter-plate loader and the
// objective-correction controller bases. Each stand supplies the hooks; the base calls them from
// the entries the host's loader and correction workflows use.
using System;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// A pulse generator of the stand.
    /// </summary>
    public class MTBCtrlPulseGeneratorPollux : MTBCtrlCan29Component
    {
        public MTBCtrlPulseGeneratorPollux(MTBCtrlDevice device) : base(device)
        {
        }
    }

    /// <summary>
    /// A loader that takes containers (plates) from magazine slots to the stand. The stand keeps
    /// where the loaded container came from, so a job can resume after a restart.
    /// </summary>
    public class MTBCtrlCan29MTPLoader : MTBCtrlCan29Component
    {
        public MTBCtrlCan29MTPLoader(MTBCtrlDevice device) : base(device)
        {
        }

        /// <summary>
        /// Records the magazine and slot of the container just loaded.
        /// </summary>
        public void StoreLoadedContainer(byte magazine, byte slot)
        {
            StoreLoadedContainerOrigination(magazine, slot);
        }

        /// <summary>
        /// The magazine and slot of the loaded container; false when the stand cannot say.
        /// </summary>
        public bool ReadLoadedContainer(out byte magazine, out byte slot)
        {
            return ReadLoadedContainerOrigination(out magazine, out slot);
        }

        /// <summary>
        /// Brings the stand into the state a resumed loader job starts from.
        /// </summary>
        public void PrepareResume()
        {
            PrepareStandForResume();
        }

        /// <summary>
        /// A loader without persistent storage keeps no origin: false.
        /// </summary>
        protected virtual bool ReadLoadedContainerOrigination(out byte magazine, out byte slot)
        {
            magazine = 0;
            slot = 0;
            return false;
        }

        /// <summary>
        /// A loader without persistent storage has nowhere to keep the origin.
        /// </summary>
        protected virtual void StoreLoadedContainerOrigination(byte magazine, byte slot)
        {
        }

        /// <summary>
        /// A stand that needs nothing before a resume does nothing.
        /// </summary>
        protected virtual void PrepareStandForResume()
        {
        }
    }

    /// <summary>
    /// Corrects for the objective in use with the objective's individual calibration values, which
    /// the stand keeps per objective position.
    /// </summary>
    public class MTBCtrlCan29ObjCorrController : MTBCtrlCan29Component
    {
        private MTBCtrlChanger m_Objective;

        public MTBCtrlCan29ObjCorrController(MTBCtrlDevice device) : base(device)
        {
        }

        /// <summary>
        /// The objective at the objective changer's ("MTBObjectiveChanger") current position, its
        /// Position zero-based; null until Init, when not configured or at no defined position.
        /// </summary>
        public MTBCtrlObjective Objective
        {
            get { return m_Objective != null && m_Objective.Position > 0 ? m_Objective.GetElement(m_Objective.Position - 1) as MTBCtrlObjective : null; }
        }

        public override void Init()
        {
            base.Init();
            m_Objective = m_Device.Root.GetComponentFullConfig("MTBObjectiveChanger") as MTBCtrlChanger;
        }

        /// <summary>
        /// The calibration values of the objective at the changer's current position; the second
        /// is null when the objective has only one.
        /// </summary>
        public void GetCorrCalibrationValues(out int calCorr1, out int? calCorr2)
        {
            if (Objective == null)
            {
                throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.ConfigFileError);
            }
            ReadCorrCalibrationValues(out calCorr1, out calCorr2);
        }

        /// <summary>
        /// Each stand says where it keeps the calibration values.
        /// </summary>
        protected virtual void ReadCorrCalibrationValues(out int calCorr1, out int? calCorr2)
        {
            throw new NotSupportedException(m_ID + " has no objective calibration values");
        }
    }
}
