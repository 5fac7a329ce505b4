// Stand-in for the host API: the live cell scanner's and its tray's enums and event delegates.
using System;

namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// Reference stage position of the scanner (a byte on the wire). The load positions lie below
    /// LiveCellWidefield; Scanning (32) .. CompoundPanel (87) are the scan positions.
    /// </summary>
    public enum MTBLiveCellScannerStagePosition
    {
        AfterStorage = 1,
        AfterLoad = 2,
        LiveCellWidefield = 16,
        Scanning = 32,
        CompoundPanel = 87
    }

    /// <summary>
    /// Focus position of the scanner (a byte on the wire); 0 is not defined.
    /// </summary>
    public enum MTBLiveCellScannerFocusPosition
    {
        None = 0,
        Scanning = 1,
        LiveImaging = 2,
        Plane = 3,
        Staining = 4,
        CameraPort = 5,
        Focus4000 = 6
    }

    /// <summary>
    /// System working state of the scanner (a byte on the wire).
    /// </summary>
    public enum MTBLiveCellScannerSystemWorkingState
    {
    }

    /// <summary>
    /// Hardware switches that are on; switch n is bit n-1.
    /// </summary>
    [Flags]
    public enum MTBLiveCellScannerHardwareSwitches
    {
    }

    /// <summary>
    /// Shape of the stage software limits (a byte on the wire).
    /// </summary>
    public enum MTBSoftwareLimitShape
    {
    }

    /// <summary>
    /// Type of the tray in the scanner (a byte on the wire).
    /// </summary>
    public enum MTBLiveCellScannerTrayType
    {
        Unknown = 0
    }

    /// <summary>
    /// Working state of the tray (a byte on the wire).
    /// </summary>
    public enum MTBSlideScannerTrayWorkingState
    {
        Unknown = 0
    }

    public delegate void MTBLiveCellScannerStagePositionChangedHandler(MTBLiveCellScannerStagePosition position);

    public delegate void MTBLiveCellScannerSystemWorkingStateChangedHandler(MTBLiveCellScannerSystemWorkingState state);

    public delegate void MTBLiveCellScannerFocusPositionChangedHandler(MTBLiveCellScannerFocusPosition position);

    public delegate void MTBLiveCellScannerMaximumFocusPositionsChangedHandler(double[] maximumFocusPositions);

    public delegate void MTBLiveCellScannerHardwareSwitchesChangedHandler(MTBLiveCellScannerHardwareSwitches hardwareSwitches);

    public delegate void MTBLiveCellScannerStageSoftwareLimitsChangedHandler(MTBSoftwareLimitShape shape, double[] lowerSWLimitX, double[] lowerSWLimitY, double[] upperSWLimitX, double[] upperSWLimitY);

    public delegate void MTBLiveCellScannerTrayChangedHandler(MTBLiveCellScannerTrayType type);

    public delegate void MTBSlideScannerTrayWorkingStateChangedHandler(MTBSlideScannerTrayWorkingState state);

    public delegate void MTBObjectiveChangerOilStopChangedHandler(bool oilStopActive);
}
