// Stand-in for the host's CAN29 protocol enums (namespace MTBTool): command numbers, classes,
// sub-commands, descriptor sub-classes and indexes.
namespace MTBTool
{
    /// <summary>
    /// Command numbers (cmdNr).
    /// </summary>
    public enum Command
    {
        SingleParam = 21,
        State = 160
    }

    /// <summary>
    /// Command classes (cmdClass) of messages from the stand.
    /// </summary>
    public enum ClassType
    {
        Statistics = 7
    }

    /// <summary>
    /// Sub-command numbers (cmdSubNr).
    /// </summary>
    public enum SubCommand
    {
        Message = 4,
        LifePeriodWarningLevelState = 0x5E
    }

    /// <summary>
    /// Descriptor sub-class (address) of the microscope manager's values, as used for reads and
    /// writes.
    /// </summary>
    public enum Can29SubCommandClass
    {
        MicMngt = 0x1000
    }

    /// <summary>
    /// Descriptor indexes inside MicMngt: the correction switches and, for old firmware, the
    /// parfocal (P) and parcentral X/Y (C_X, C_Y) values per objective (O1..O4) and tube lens
    /// (_1.._3); index = *_O1_1 + 4 * (tube lens - 1) + (objective - 1).
    /// </summary>
    public enum SubCmd
    {
        nParCorrection = 64,
        nParCorrectionSMOD = 65,
        nParCentCorrectionX = 67,
        nParCentCorrectionY = 68,
        P_O1_1 = 100,
        P_O4_3 = 111,
        C_X_O1_1 = 112,
        C_X_O4_3 = 123,
        C_Y_O1_1 = 136,
        C_Y_O4_3 = 147
    }
}
