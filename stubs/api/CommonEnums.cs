// Stand-in for the host API: the general enums (command modes, busy state, accessibility, on/off,
// axis and lamp settings, immersion, statistics and UI controller values) that src/ uses.
using System;

namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// How a command is carried out; flags, tested with &amp;.
    /// </summary>
    [Flags]
    public enum MTBCmdSetModes
    {
        Absolute = 0,
        Synchronous = 1,
        Asynchronous = 2,
        Relative = 4,
        Coarse = 8,
        Fine = 16,
        Limit = 32
    }

    /// <summary>
    /// Busy state of a component. Every non-idle state carries the Busy bit, so
    /// (state &amp; Busy) == Busy means "not idle".
    /// </summary>
    [Flags]
    public enum BusyState
    {
        Normal = 0,
        Busy = 1,
        Changing = 3,
        RUNNONSTOP = 5,
        Initializing = 9
    }

    /// <summary>
    /// On/off switch; the wire byte is 0 for off, 1 for on.
    /// </summary>
    public enum MTBOnOff
    {
        Off = 0,
        On = 1
    }

    /// <summary>
    /// What a client may do with a component; flags (Available = ReadOnly | Controllable).
    /// </summary>
    [Flags]
    public enum MTBComponentAccessibility
    {
        None = 0,
        ReadOnly = 1,
        Controllable = 2,
        Available = 3
    }

    /// <summary>
    /// Calibration modes of an axis.
    /// </summary>
    public enum MTBCalibrationModes
    {
        NONE = 0,
        PrivateAlgorithmic = 1
    }

    /// <summary>
    /// Direction of an axis' coordinates relative to the device's.
    /// </summary>
    public enum MTBDirection
    {
        SameCoordinates = 0
    }

    /// <summary>
    /// Software limits of an axis: none, lower (1), upper (2) or both.
    /// </summary>
    [Flags]
    public enum MTBLimits
    {
        NONE = 0,
        Both = 3
    }

    /// <summary>
    /// Which position the focus uses as its load/work position.
    /// </summary>
    public enum MTBLoadWorkPosition
    {
        Last = 0
    }

    /// <summary>
    /// Kind of lamp.
    /// </summary>
    public enum MTBLampType
    {
        Halogen = 0
    }

    /// <summary>
    /// Where a lamp sits in the light path.
    /// </summary>
    public enum MTBLightPathLocations
    {
        TlPath = 0,
        TfCamera = 1
    }

    /// <summary>
    /// What the immersion handling is doing.
    /// </summary>
    public enum MTBImmersionWorkingState
    {
        Idle = 0,
        Creating = 1,
        Removing = 2
    }

    /// <summary>
    /// Life-period warning level; the stand sends the level as a byte, NotAvailable (-1) means
    /// the level could not be read.
    /// </summary>
    public enum MTBLifePeriodWarningLevel
    {
        NotAvailable = -1
    }

    /// <summary>
    /// Dialogs of the UI controller; flags, combined into the set a stand offers.
    /// </summary>
    [Flags]
    public enum MTBUIControllerDialogs
    {
        DialogIndication = 1,
        DialogInformation = 2,
        DialogWebcam = 4,
        DialogSearchNestException = 8
    }

    /// <summary>
    /// Popups of the UI controller; flags, combined into the set a stand offers. None is no popup.
    /// </summary>
    [Flags]
    public enum MTBUIControllerPopups
    {
        None = 0,
        PopupInformation = 1 << 0,
        PopupZenlelioObserver = 1 << 1,
        PopupInformation2 = 1 << 2,
        PopupAFFDM = 1 << 3,
        PopupLightsheetSystemDataCollection = 1 << 4,
        PopupFocusStabilizerMeniscus = 1 << 5,
        PopupSprayerIndication = 1 << 6,
        PopupSprayerStopClean = 1 << 7,
        PopupObjectiveChange = 1 << 8,
        PopupSearchNestError = 1 << 9,
        PopupModuleFillRinseMedium = 1 << 10,
        PopupModuleRinseResidualMedium = 1 << 11,
        PopupModuleRinseResidualSubstance = 1 << 12,
        PopupModuleSyringeAccept = 1 << 13,
        PopupModuleSyringeUnload = 1 << 14,
        PopupModuleBufferSyringeToRecipient = 1 << 15,
        PopupModuleRinseResidualWaste = 1 << 16,
        PopupModuleTransferPurgeSyringeWait = 1 << 17
    }
}
