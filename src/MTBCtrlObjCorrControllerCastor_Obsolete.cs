namespace ZENLELIO.MTB.MicControl
{
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// This class represents the simulation for the objective correction controller
    /// </summary>
    public class MTBCtrlObjCorrControllerCastor_Obsolete : MTBCtrlCan29ObjCorrController
    {
        /// <summary>
        /// Initializes a new instance of the MTBCtrlObjCorrControllerCastor_Obsolete class
        /// </summary>
        /// <param name="device">The owner-device (port-device).</param>
        public MTBCtrlObjCorrControllerCastor_Obsolete(MTBCtrlDevice device)
            : base(device)
        {
        }

        /// <summary>
        /// This method reads the individual calibration values for the objective correction
        /// </summary>
        /// <param name="calCorr1">out parameter, contains the first parameter of the individual values for the objective correction</param>
        /// <param name="calCorr2">out parameter, contains the second parameter of the individual values for the objective correction</param>
        protected override void ReadCorrCalibrationValues(out int calCorr1, out int? calCorr2)
        {
            // The table is indexed by the objective position, so only positions 0 to 3 are valid.
            // Any other position throws IndexOutOfRangeException.
            byte[] ma_uiCalIndex = new byte[] { 65, 65, 67, 69 };
            // The first calibration value is read at the table index of the position.
            calCorr1 = (ushort)((MTBCtrlCan29Device)this.m_Device).ReadDescriptorCmd(true, (ushort)CzDes.vp_Cal, (ushort)ma_uiCalIndex[this.Objective.Position], typeof(ushort));
            // The second calibration value is read at the next descriptor index.
            calCorr2 = (ushort)((MTBCtrlCan29Device)this.m_Device).ReadDescriptorCmd(true, (ushort)CzDes.vp_Cal, (ushort)(1 + ma_uiCalIndex[this.Objective.Position]), typeof(ushort));
        }
    }
}
