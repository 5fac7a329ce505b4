/*
 * Declares which dialogs and popups this user-interface controller supports and translates each of
 * them between its API enum value and the integer ID used on the device. The constructor fills the
 * two masks of supported items. The four conversion overrides form two pairs, API-to-device and
 * device-to-API, which are inverse to each other for every listed value. Values outside the listed
 * cases fall back to a default: the indication dialog (ID 0) for dialogs, and no popup (ID 0) for
 * popups.
 */
namespace ZENLELIO.MTB.MicControl
{
    using ZENLELIO.MTB.Api;

    /// <summary>
    /// Provides access to the UI controller for castor.
    /// </summary>
    public class MTBUIControllerCastor : MTBCan29UIController
    {
        /// <summary>
        /// Initializes a new instance of the MTBUIControllerCastor class.
        /// </summary>
        /// <param name="microscopeManager">The owning microscope manager that contains this ui controller.</param>
        public MTBUIControllerCastor(MTBCtrlMicroscopeManager microscopeManager)
            : base(microscopeManager)
        {
            // Combines the four supported dialogs into one mask with bitwise OR. Each of them has
            // a device ID in ConvertToDeviceDialog and ConvertToMTBDialog, so a dialog added here
            // also needs a case in both methods.
            this.m_PossibleDialogs = MTBUIControllerDialogs.DialogIndication |
                                     MTBUIControllerDialogs.DialogInformation |
                                     MTBUIControllerDialogs.DialogWebcam |
                                     MTBUIControllerDialogs.DialogSearchNestException;

            // The order of this mask has no effect, because OR does not depend on order, and it
            // does not follow the device numbering. Each of the eighteen popups listed here has a
            // device ID from 1 to 18 in the two popup conversion methods.
            this.m_PossiblePopups = MTBUIControllerPopups.PopupAFFDM |
                                    MTBUIControllerPopups.PopupLightsheetSystemDataCollection |
                                    MTBUIControllerPopups.PopupFocusStabilizerMeniscus |
                                    MTBUIControllerPopups.PopupInformation |
                                    MTBUIControllerPopups.PopupInformation2 |
                                    MTBUIControllerPopups.PopupModuleBufferSyringeToRecipient |
                                    MTBUIControllerPopups.PopupModuleFillRinseMedium |
                                    MTBUIControllerPopups.PopupModuleRinseResidualMedium |
                                    MTBUIControllerPopups.PopupModuleRinseResidualSubstance |
                                    MTBUIControllerPopups.PopupModuleRinseResidualWaste |
                                    MTBUIControllerPopups.PopupModuleSyringeAccept |
                                    MTBUIControllerPopups.PopupModuleSyringeUnload |
                                    MTBUIControllerPopups.PopupModuleTransferPurgeSyringeWait |
                                    MTBUIControllerPopups.PopupObjectiveChange |
                                    MTBUIControllerPopups.PopupSearchNestError |
                                    MTBUIControllerPopups.PopupSprayerIndication |
                                    MTBUIControllerPopups.PopupSprayerStopClean |
                                    MTBUIControllerPopups.PopupZenlelioObserver;
        }

        /// <summary>
        /// Converts the dialog to the required device format.
        /// </summary>
        /// <param name="dialog">The dialog</param>
        /// <returns>The device representation of the dialog</returns>
        protected override int ConvertToDeviceDialog(MTBUIControllerDialogs dialog)
        {
            // Maps a single dialog value to its device ID, 0 to 3. A value that matches no case,
            // such as several dialogs combined in one argument, takes the default branch.
            switch (dialog)
            {
                // ID 0 is shared with the default branch, so the device receives an unrecognized
                // dialog as the indication dialog.
                case MTBUIControllerDialogs.DialogIndication:
                    return 0;
                case MTBUIControllerDialogs.DialogInformation:
                    return 1;
                case MTBUIControllerDialogs.DialogWebcam:
                    return 2;
                case MTBUIControllerDialogs.DialogSearchNestException:
                    return 3;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Converts the device dialog type into the mtb representation.
        /// </summary>
        /// <param name="dialogID">The id of the dialog</param>
        /// <returns>The mtb dialog type</returns>
        protected override MTBUIControllerDialogs ConvertToMTBDialog(int dialogID)
        {
            // Reverses ConvertToDeviceDialog for IDs 0 to 3. For example, ID 2 gives the webcam
            // dialog, and ConvertToDeviceDialog turns that back into 2.
            switch (dialogID)
            {
                case 0:
                    return MTBUIControllerDialogs.DialogIndication;
                case 1:
                    return MTBUIControllerDialogs.DialogInformation;
                case 2:
                    return MTBUIControllerDialogs.DialogWebcam;
                case 3:
                    return MTBUIControllerDialogs.DialogSearchNestException;
                // A negative ID or any ID above 3 is read as the indication dialog, which is the
                // same result as ID 0.
                default:
                    return MTBUIControllerDialogs.DialogIndication;
            }
        }

        /// <summary>
        /// Converts the popup to the required device format.
        /// </summary>
        /// <param name="popup">The popup</param>
        /// <returns>The device representation of the popup</returns>
        protected override int ConvertToDevicePopup(MTBUIControllerPopups popup)
        {
            // Gives each supported popup a device ID. None is 0 and the others run from 1 to 18
            // with no gaps. ConvertToMTBPopup uses the same table in reverse, so changing an ID
            // here needs the matching change there, or a round trip returns a different popup.
            switch (popup)
            {
                // None and the default branch both produce 0, so the device receives a popup
                // missing from this table the same way as no popup.
                case MTBUIControllerPopups.None:
                    return 0;
                case MTBUIControllerPopups.PopupInformation:
                    return 1;
                // The observer popup is last in the constructor mask but has ID 2 here. The device
                // IDs come only from this switch.
                case MTBUIControllerPopups.PopupZenlelioObserver:
                    return 2;
                case MTBUIControllerPopups.PopupInformation2:
                    return 3;
                case MTBUIControllerPopups.PopupAFFDM:
                    return 4;
                case MTBUIControllerPopups.PopupLightsheetSystemDataCollection:
                    return 5;
                case MTBUIControllerPopups.PopupFocusStabilizerMeniscus:
                    return 6;
                case MTBUIControllerPopups.PopupSprayerIndication:
                    return 7;
                case MTBUIControllerPopups.PopupSprayerStopClean:
                    return 8;
                case MTBUIControllerPopups.PopupObjectiveChange:
                    return 9;
                case MTBUIControllerPopups.PopupSearchNestError:
                    return 10;
                case MTBUIControllerPopups.PopupModuleFillRinseMedium:
                    return 11;
                case MTBUIControllerPopups.PopupModuleRinseResidualMedium:
                    return 12;
                case MTBUIControllerPopups.PopupModuleRinseResidualSubstance:
                    return 13;
                case MTBUIControllerPopups.PopupModuleSyringeAccept:
                    return 14;
                case MTBUIControllerPopups.PopupModuleSyringeUnload:
                    return 15;
                case MTBUIControllerPopups.PopupModuleBufferSyringeToRecipient:
                    return 16;
                case MTBUIControllerPopups.PopupModuleRinseResidualWaste:
                    return 17;
                case MTBUIControllerPopups.PopupModuleTransferPurgeSyringeWait:
                    return 18;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Converts the device popup type into the mtb representation.
        /// </summary>
        /// <param name="popupID">The id of the popup</param>
        /// <returns>The mtb popup type</returns>
        protected override MTBUIControllerPopups ConvertToMTBPopup(int popupID)
        {
            // Reverses ConvertToDevicePopup. For example, ID 14 gives the syringe-accept module
            // popup, and ConvertToDevicePopup maps that back to 14.
            switch (popupID)
            {
                case 0:
                    return MTBUIControllerPopups.None;
                case 1:
                    return MTBUIControllerPopups.PopupInformation;
                case 2:
                    return MTBUIControllerPopups.PopupZenlelioObserver;
                case 3:
                    return MTBUIControllerPopups.PopupInformation2;
                case 4:
                    return MTBUIControllerPopups.PopupAFFDM;
                case 5:
                    return MTBUIControllerPopups.PopupLightsheetSystemDataCollection;
                case 6:
                    return MTBUIControllerPopups.PopupFocusStabilizerMeniscus;
                case 7:
                    return MTBUIControllerPopups.PopupSprayerIndication;
                case 8:
                    return MTBUIControllerPopups.PopupSprayerStopClean;
                case 9:
                    return MTBUIControllerPopups.PopupObjectiveChange;
                case 10:
                    return MTBUIControllerPopups.PopupSearchNestError;
                case 11:
                    return MTBUIControllerPopups.PopupModuleFillRinseMedium;
                case 12:
                    return MTBUIControllerPopups.PopupModuleRinseResidualMedium;
                case 13:
                    return MTBUIControllerPopups.PopupModuleRinseResidualSubstance;
                case 14:
                    return MTBUIControllerPopups.PopupModuleSyringeAccept;
                case 15:
                    return MTBUIControllerPopups.PopupModuleSyringeUnload;
                case 16:
                    return MTBUIControllerPopups.PopupModuleBufferSyringeToRecipient;
                case 17:
                    return MTBUIControllerPopups.PopupModuleRinseResidualWaste;
                case 18:
                    return MTBUIControllerPopups.PopupModuleTransferPurgeSyringeWait;
                // Any ID outside 0 to 18 is reported as no popup, the same as ID 0.
                default:
                    return MTBUIControllerPopups.None;
            }
        }
    }
}
