// Stand-in for the host API: the event delegates of the microscope manager and its parts
// (correction switches, virtual keys, statistics, immersion, parfocal/parcentral values, UI
// controller) and the focus stabiliser's period event, which the kernel stand-ins fire.
namespace ZENLELIO.MTB.Api
{
    /// <summary>
    /// A switch of the microscope manager (a correction, auto immersion) was turned on or off.
    /// </summary>
    public delegate void MTBOnOffChangedHandler(MTBOnOff onOff);

    /// <summary>
    /// A key function (MTB key index) was executed on the stand.
    /// </summary>
    public delegate void MTBKeyFunctionsExecuteHandler(int keyIndex);

    public delegate void MTBLifePeriodWarningLevelChangedHandler(MTBLifePeriodWarningLevel level);

    public delegate void MTBImmersionAvailableChangedHandler(bool available);

    public delegate void MTBImmersionWorkingStateChangedHandler(MTBImmersionWorkingState state);

    /// <summary>
    /// A parfocal or parcentral value of one combination of changer positions changed.
    /// </summary>
    public delegate void MTBParfocalParcentralValueChangedHandler(int[] positions, int value);

    public delegate void MTBUIControllerDialogChangedHandler(MTBUIControllerDialogs dialog);

    public delegate void MTBUIControllerPopupChangedHandler(MTBUIControllerPopups popup);

    public delegate void MTBFocusStabilizer2PeriodChangedHandler(uint period);
}
