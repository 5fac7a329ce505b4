namespace ZENLELIO.MTB.MicControl
{
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// This class represents the controller/simulation of the motor transportation platform loader for Castor.
    /// </summary>
    internal class MTBCtrlMTPLoaderCastor : MTBCtrlCan29MTPLoader
    {
        /// <summary>
        /// Holds the reference to the microscope manager component in the Castor configuration.
        /// </summary>
        private MTBCtrlMicroscopeManagerCastor m_MicroscopeManager;

        /// <summary>
        /// Holds the reference to the live cell scanner component if it is available.
        /// </summary>
        private MTBCtrlLiveCellScannerCastor m_LiveCellScanner;

        #region constructors and destructors

        /// <summary>
        /// Initializes a new instance of the MTBCtrlMTPLoaderCastor class
        /// </summary>        
        /// <param name="device">The owner-device (port-device)</param>
        public MTBCtrlMTPLoaderCastor(MTBCtrlDevice device)
            : base(device)
        {
        }

        #endregion

        /// <summary>
        /// Initalize this component.
        /// </summary>
        public override void Init()
        {
            base.Init();
            // The casts throw if the configuration holds a different type under these names. The
            // microscope manager is dereferenced later without a null check, so it must be
            // present.
            this.m_MicroscopeManager = (MTBCtrlMicroscopeManagerCastor)this.Device.Root.GetComponentFullConfig("MTBMicroscopeManager");
            // The scanner may be null. PrepareStandForResume checks for that case.
            this.m_LiveCellScanner = (MTBCtrlLiveCellScannerCastor)this.Device.Root.GetComponentFullConfig("MTBLiveCellScanner");
        }

        /// <summary>
        /// This method is used to read the loaded container origin.
        /// </summary>
        /// <param name="magazine">Magazine identification.</param>
        /// <param name="slot">Slot in magazine.</param>
        /// <returns>true if the container origin could be read, otherwise false.</returns>
        protected override bool ReadLoadedContainerOrigination(out byte magazine, out byte slot)
        {
            magazine = 0;
            slot = 0;
            // Firmware older than 1.028 has no origin descriptors. The outputs stay 0 and false is
            // returned, so callers must not trust the zeros.
            if (this.m_MicroscopeManager.Device.ApplicationVersion < 1.028f)
            {
                // Do nothing with older firmware.
                return false;
            }

            // Descriptor class 4096 holds the magazine at index 50 and the slot at index 51.
            // StoreLoadedContainerOrigination writes to the same indices, so the two methods must
            // change together.
            magazine = (byte)((MTBCtrlCan29Device)this.m_MicroscopeManager.Device).ReadDescriptorCmd(true, (ushort)4096, (ushort)50, typeof(byte));
            slot = (byte)((MTBCtrlCan29Device)this.m_MicroscopeManager.Device).ReadDescriptorCmd(true, (ushort)4096, (ushort)51, typeof(byte));
            return true;
        }

        /// <summary>
        /// This method is used to store the loaded container origin in a persistent storage.
        /// </summary>
        /// <param name="magazine">Magazine identification.</param>
        /// <param name="slot">Slot in magazine.</param>
        protected override void StoreLoadedContainerOrigination(byte magazine, byte slot)
        {
            if (this.m_MicroscopeManager.Device.ApplicationVersion < 1.028f)
            {
                // Do nothing with older firmware.
                return;
            }

            // Both descriptor writes sit inside one write session. Begin and End must stay paired
            // with the same session name.
            this.m_MicroscopeManager.Device.BeginWriteSession("MTBServer");
            this.m_MicroscopeManager.Device.WriteDescriptor("MTBServer", true, (ushort)4096, (ushort)50, magazine);
            this.m_MicroscopeManager.Device.WriteDescriptor("MTBServer", true, (ushort)4096, (ushort)51, slot);
            this.m_MicroscopeManager.Device.EndWriteSession("MTBServer");
        }

        /// <summary>
        /// This method prepares the stand for resume.
        /// </summary>
        protected override void PrepareStandForResume()
        {
            // A stand without a live cell scanner needs no preparation.
            if (this.m_LiveCellScanner == null)
            {
                return;
            }

            // Only a stage left at AfterStorage is moved. Any other position is left alone.
            if (this.m_LiveCellScanner.StagePosition == MTBLiveCellScannerStagePosition.AfterStorage)
            {
                // This call is synchronous with a 5000 ms timeout, so resume blocks until the
                // stage reaches AfterLoad.
                this.m_LiveCellScanner.SetStagePositionCmd(MTBLiveCellScannerStagePosition.AfterLoad, null, null, MTBCmdSetModes.Synchronous, 5000, true);
            }
        }
    }
}
