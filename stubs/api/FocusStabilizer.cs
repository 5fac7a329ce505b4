// Stand-in for the host API: the focus stabiliser's enums, event delegates and interface.
using System;
using System.Collections;

namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// Result of a stabilising cycle, also the reason of an on/off change (a byte on the wire).
    /// </summary>
    public enum MTBFocusStabilizer2ResultType
    {
        afterSwitchOn = 0,
        successful = 1,
        failed = 2
    }

    /// <summary>
    /// Operation mode of the focus stabiliser (a byte on the wire).
    /// </summary>
    public enum MTBFocusStabilizer2OperationMode
    {
    }

    /// <summary>
    /// How an offset is given: 0 absolute, 1 relative on the wire.
    /// </summary>
    public enum MTBOffsetMode
    {
        absolut = 0,
        relative = 1
    }

    /// <summary>
    /// Material of the sample carrier's bottom (a byte on the wire).
    /// </summary>
    public enum MTBOpticalMaterial
    {
    }

    public delegate void MTBFocusStabilizer2PeriodicallyOnOffChangedHandler(MTBOnOff onOff, MTBFocusStabilizer2ResultType reason);

    public delegate void MTBFocusStabilizer2OperationModeChangedHandler(MTBFocusStabilizer2OperationMode mode);

    public delegate void MTBFocusStabilizerLiveCellScannerFocusPositionOffsetChangedHandler(double offset, MTBOffsetMode mode);

    public delegate void MTBFocusStabilizerLiveCellScannerBottomPropertiesChangedHandler(MTBOpticalMaterial material, int thickness);

    public delegate void MTBFocusStabilizerLiveCellScannerCycleFinishedHandler(MTBFocusStabilizer2ResultType result, byte signalQuality, Hashtable focusPosition, MTBExceptionCode errorCode);

    /// <summary>
    /// The live cell scanner's focus stabiliser: the members its driver implements explicitly.
    /// </summary>
    public interface IMTBFocusStabilizerLiveCellScanner
    {
        event MTBFocusStabilizer2PeriodicallyOnOffChangedHandler MTBPeriodicallyOnOffChangedEvent;

        event MTBFocusStabilizer2OperationModeChangedHandler MTBOperationModeChangedEvent;

        byte SignalQuality { get; }

        MTBOnOff GetStabilizePeriodicallyOnOff(out MTBFocusStabilizer2ResultType reason);

        bool SetOperationMode(MTBFocusStabilizer2OperationMode mode);

        bool SetOperationMode(string clientID, MTBFocusStabilizer2OperationMode mode);

        MTBFocusStabilizer2OperationMode GetOperationMode();

        bool Stop(MTBCmdSetModes mode);

        bool Stop(MTBCmdSetModes mode, int timeout);

        bool Stop(string clientID, MTBCmdSetModes mode);

        bool Stop(string clientID, MTBCmdSetModes mode, int timeout);
    }
}
