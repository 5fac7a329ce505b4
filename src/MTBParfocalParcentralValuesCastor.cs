using CZCANSRVLib;
using System;
using System.Collections.Generic;
using ZENLELIO.MTB.Api;
using MTBTool;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// The microscope stand has parfocal and parcentral correction values for all combinations
    /// of objectives and tubelens changer.
    /// </summary>
    public class MTBParfocalParcentralValuesCastor : MTBParfocalParcentralValues
    {
        #region "Private members.."

        /// <summary>
        /// Erste Unterkommandonummer der Parfokalwerte bei Ständen mit Kameraport.
        /// </summary>
        private const byte ParfocalFirstIndexCamPort = 160;
        /// <summary>
        /// Letzte Unterkommandonummer der Parfokalwerte bei Ständen mit Kameraport.
        /// </summary>
        private const byte ParfocalLastIndexCamPort = 183;
        /// <summary>
        /// Erste Unterkommandonummer der Parzentralwerte X bei Ständen mit Kameraport.
        /// </summary>
        private const byte ParcentralXFirstIndexCamPort = 192;
        /// <summary>
        /// Letzte Unterkommandonummer der Parzentralwerte X bei Ständen mit Kameraport.
        /// </summary>
        private const byte ParcentralXLastIndexCamPort = 215;
        /// <summary>
        /// Erste Unterkommandonummer der Parzentralwerte Y bei Ständen mit Kameraport.
        /// </summary>
        private const byte ParcentralYFirstIndexCamPort = 224;
        /// <summary>
        /// Letzte Unterkommandonummer der Parzentralwerte Y bei Ständen mit Kameraport.
        /// </summary>
        private const byte ParcentralYLastIndexCamPort = 247;

        protected MTBCtrlChanger m_TubelensChanger;
        protected MTBCtrlChanger m_CameraChanger;

        #endregion // End of "Private members..."

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="microscopeManager">Der zugehörige Mikroskopmanager.</param>
        public MTBParfocalParcentralValuesCastor(MTBCtrlMicroscopeManager microscopeManager)
            : base(microscopeManager)
        {
            // The tube lens changer is a component whose values are kept; the camera port is added
            // in FinishInitialization only for newer stands.
            m_ComponentIDsOfValues.Add("MTBOptovarChanger");
        }

        #region "Event function..."

        /// <summary>
        /// Analysiert die ankommende Botschaften und führt dann die jeweilige Funktion aus, die früher im Event-Handler war.
        /// </summary>
        /// <param name="msgType">Typ der Botschaft.</param>
        /// <param name="destAddr">Zieladresse, muss die gleiche wie die Adresse des Gerätes sein.</param>
        /// <param name="sourceAddr">Der Knotennummer von der Quelle der Daten.</param>
        /// <param name="cmdClass">Die Klasse.</param>
        /// <param name="cmdNr">Die Befehlsnummer.</param>
        /// <param name="cmdSubNr">Die Unterbefehlsnummer.</param>
        /// <param name="PID">Die Prozess-ID.</param>
        /// <param name="message">Der Nachrichteninhalt.</param>
        public void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, Object message)
        {
            byte[] msg = null;
            if (message != System.DBNull.Value)
                msg = (byte[])message;
            if ((msg == null) || (msg.Length == 0))
                return;

            // Only get-replies coming from this stand's own CAN node are handled.
            if ((msgType != CZCom_MessageType.msgNormal) || (sourceAddr != ((MTBCtrlCanPortDevice)m_OwnerMicroscopeManager.Device).CanNodeAddress))
                return;
            if ((cmdNr != (short)Command.SingleParam) && (cmdNr != (short)Command.State))
                return;
            if (cmdClass != (short)ClassType.Statistics)
                return;
            if (cmdSubNr != (short)SubCommand.Message)
                return;
            // Together with the check above this leaves only SingleParam replies; State replies
            // pass the first test but stop here.
            if (cmdNr != (short)Command.SingleParam)
                return;

            // Payload starts with a ushort subclass, then a type byte that selects the value or
            // switch, then one more byte.
            object[] data = MTBTool.ConvertCan29Data(msg, new Type[] { typeof(ushort), typeof(byte), typeof(byte) });
            ushort subCmdClass = (ushort)data[0];
            byte cmdType = (byte)data[1];
            if (subCmdClass != (ushort)Can29SubCommandClass.MicMngt)
                return;
            // Both changers are needed to find the current positions, so without them the reply is
            // dropped.
            if ((m_ObjectiveChanger == null) || (m_TubelensChanger == null)) // Sicherheitshalber ist das da :)
                return;

            // On/off replies for the four correction switches are handled first; all other
            // subtypes carry stored correction values.
            if ((cmdType == (byte)SubCmd.nParCorrection) || (cmdType == (byte)SubCmd.nParCorrectionSMOD) || (cmdType == (byte)SubCmd.nParCentCorrectionX) || (cmdType == (byte)SubCmd.nParCentCorrectionY))
            {
                // The fifth byte of the reply is the on/off state of the switch named by cmdType;
                // 0 means off, any other value on.
                MTBOnOff parfocOnOff = (msg[4] == 0x00) ? MTBOnOff.Off : MTBOnOff.On;

                // Only the switch named in the reply takes the new state; the other three keep the
                // manager's current values. Focus is updated for the parfocal types, the stage for
                // the parcentral types.
                UpdateCorrectionsToAxes(m_ObjectiveChanger.Position, m_TubelensChanger.Position, (m_CameraChanger == null) ? 0 : m_CameraChanger.Position,
                    (cmdType == (byte)SubCmd.nParCorrection) ? parfocOnOff : m_OwnerMicroscopeManager.ParfocalCorrection,
                    (cmdType == (byte)SubCmd.nParCentCorrectionX) ? parfocOnOff : m_OwnerMicroscopeManager.ParcentralCorrectionOnOff,
                    (cmdType == (byte)SubCmd.nParCorrectionSMOD) ? parfocOnOff : m_OwnerMicroscopeManager.ParfocalCorrectionSilentModeOnOff,
                    (cmdType == (byte)SubCmd.nParCentCorrectionY) ? parfocOnOff : m_OwnerMicroscopeManager.ParcentralCorrectionSilentModeOnOff,
                    (cmdType == (byte)SubCmd.nParCorrection) || (cmdType == (byte)SubCmd.nParCorrectionSMOD),
                    (cmdType == (byte)SubCmd.nParCentCorrectionX) || (cmdType == (byte)SubCmd.nParCentCorrectionY));
            }
            else
            {
                // Correction values, like the on/off flag, start at byte 4, after the ushort
                // subclass and the type byte.
                int offset = 4; // für Korrektur-Werte und Korrektur-OnOff
                MTBOnOff parfocOnOff = m_OwnerMicroscopeManager.ParfocalCorrection;
                MTBOnOff parcentOnOff = m_OwnerMicroscopeManager.ParcentralCorrectionOnOff;
                MTBOnOff parfocSilentOnOff = m_OwnerMicroscopeManager.ParfocalCorrectionSilentModeOnOff;
                MTBOnOff parcentSilentOnOff = m_OwnerMicroscopeManager.ParcentralCorrectionSilentModeOnOff;

                // Threshold here is 0.041, while the other version checks use "> 0.04"; both split
                // the old and the camera-port layout.
                if (m_OwnerMicroscopeManager.Device.ApplicationVersion < 0.041f)
                {
                    #region old stand-versions
                    // cmdType hat den Wert der Unterkommandonummer
                    if ((cmdType >= (byte)SubCmd.P_O1_1) && (cmdType <= (byte)SubCmd.P_O4_3))
                    {
                        Int32 pc = Convert.ToInt32(MTBTool.ConvertCan29Long(msg, offset));
                        // Old stands have a two-dimensional layout of four per group. Example:
                        // offset 6 gives tl 3 and obj 2.
                        Int32 actualIndex = (int)cmdType - (int)SubCmd.P_O1_1;
                        Int32 numberOfTL = 4;
                        Int32 tlPosition = actualIndex % numberOfTL + 1;
                        Int32 objPosition = actualIndex / numberOfTL + 1;

                        //-----
                        OnParfocalValueChangedEvent(new int[] { tlPosition, objPosition }, pc);
                        //-----

                        m_Values[new ValuesKey(tlPosition, objPosition)][(int)ParfocalArrayIndex.Parfocal] = pc;

                        // The third argument is null here, so no camera port position takes part
                        // in the early-abort test.
                        UpdateCorrectionsToAxes(tlPosition, objPosition, (int?)null,
                                            parfocOnOff, parcentOnOff, parfocSilentOnOff, parcentSilentOnOff, true, false);
                        return;
                    } // end if ((cmdType >= (byte)SubCmdClass.P_O1_1) && (cmdType <= (byte)SubCmdClass.P_O4_3))...

                    // cmdType hat den Wert der Unterkommandonummer
                    if ((cmdType >= (byte)SubCmd.C_X_O1_1) && (cmdType <= (byte)SubCmd.C_X_O4_3))
                    {
                        Int32 pc = Convert.ToInt32(MTBTool.ConvertCan29Long(msg, offset));
                        Int32 actualIndex = (int)cmdType - (int)SubCmd.C_X_O1_1;
                        Int32 numberOfTL = 4;
                        Int32 tlPosition = actualIndex % numberOfTL + 1;
                        Int32 objPosition = actualIndex / numberOfTL + 1;

                        OnParcentralXValueChangedEvent(new int[] { tlPosition, objPosition }, pc);

                        m_Values[new ValuesKey(tlPosition, objPosition)][(int)ParcentralArrayIndex.Parcentral_X] = pc;

                        UpdateCorrectionsToAxes(tlPosition, objPosition, (int?)null,
                                            parfocOnOff, parcentOnOff, parfocSilentOnOff, parcentSilentOnOff, false, true);
                        return;
                    } // end if ((cmdType >= (byte)SubCmdClass.C_X_O1_1) && (cmdType <= (byte)SubCmdClass.C_X_O4_3))...

                    // cmdType hat den Wert der Unterkommandonummer
                    if ((cmdType >= (byte)SubCmd.C_Y_O1_1) && (cmdType <= (byte)SubCmd.C_Y_O4_3))
                    {
                        Int32 pc = Convert.ToInt32(MTBTool.ConvertCan29Long(msg, offset));
                        Int32 actualIndex = (int)cmdType - (int)SubCmd.C_Y_O1_1;
                        Int32 numberOfTL = 4;
                        Int32 tlPosition = actualIndex % numberOfTL + 1;
                        Int32 objPosition = actualIndex / numberOfTL + 1;

                        OnParcentralYValueChangedEvent(new int[] { tlPosition, objPosition }, pc);

                        m_Values[new ValuesKey(tlPosition, objPosition)][(int)ParcentralArrayIndex.Parcentral_Y] = pc;

                        UpdateCorrectionsToAxes(tlPosition, objPosition, (int?)null,
                                            parfocOnOff, parcentOnOff, parfocSilentOnOff, parcentSilentOnOff, false, true);
                        return;
                    } // end if ((cmdType >= (byte)SubCmdClass.C_Y_O1_1) && (cmdType <= (byte)SubCmdClass.C_Y_O4_3))...
                    #endregion // old stand-versions
                }
                else if (m_CameraChanger != null) // if stand is XY and has camera port
                {
                    #region "Parfocal values"
                    if ((cmdType >= ParfocalFirstIndexCamPort) && (cmdType <= ParfocalLastIndexCamPort))
                    {
                        Int32 pc = Convert.ToInt32(MTBTool.ConvertCan29Long(msg, offset));
                        // Decoding here treats the fastest-varying part as tube lens and the next
                        // as port (stride 4, modulo 3), the inverse of a different order than the
                        // index built in ReadValues. Example: 181 - 160 = 21 gives tl 2, cp 3, obj
                        // 2.
                        Int32 actualIndex = (int)cmdType - (int)ParfocalFirstIndexCamPort;
                        Int32 numberOfTL = 4;
                        Int32 numberOfCP = 3;
                        Int32 tlPosition = actualIndex % numberOfTL + 1;
                        Int32 cpPosition = (actualIndex / numberOfTL) % numberOfCP + 1;
                        Int32 objPosition = (actualIndex / (numberOfTL * numberOfCP)) + 1;

                        //-----
                        OnParfocalValueChangedEvent(new int[] { tlPosition, cpPosition, objPosition }, pc);
                        //-----

                        m_Values[new ValuesKey(tlPosition, cpPosition, objPosition)][(int)ParfocalArrayIndex.Parfocal] = pc;

                        // Positions are passed in the order tube lens, port, objective, while the
                        // parameters are named objPos, tlPos, cmPos; they only steer the early
                        // abort, the applied values come from the live changer positions.
                        UpdateCorrectionsToAxes(tlPosition, cpPosition, objPosition,
                                            parfocOnOff, parcentOnOff, parfocSilentOnOff, parcentSilentOnOff, true, false);
                        return;
                    }
                    #endregion

                    #region "Parcentral X values"
                    // cmdType hat den Wert der Unterkommandonummer
                    if ((cmdType >= ParcentralXFirstIndexCamPort) && (cmdType <= ParcentralXLastIndexCamPort))
                    {
                        Int32 pc = Convert.ToInt32(MTBTool.ConvertCan29Long(msg, offset));
                        Int32 actualIndex = (int)cmdType - (int)ParcentralXFirstIndexCamPort;
                        Int32 numberOfTL = 4;
                        Int32 numberOfCP = 3;
                        Int32 tlPosition = actualIndex % numberOfTL + 1;
                        Int32 cpPosition = (actualIndex / numberOfTL) % numberOfCP + 1;
                        Int32 objPosition = (actualIndex / (numberOfTL * numberOfCP)) + 1;

                        OnParcentralXValueChangedEvent(new int[] { tlPosition, cpPosition, objPosition }, pc);

                        m_Values[new ValuesKey(tlPosition, cpPosition, objPosition)][(int)ParcentralArrayIndex.Parcentral_X] = pc;

                        UpdateCorrectionsToAxes(tlPosition, cpPosition, objPosition,
                                            parfocOnOff, parcentOnOff, parfocSilentOnOff, parcentSilentOnOff, false, true);
                        return;
                    }
                    #endregion

                    #region "Parcentral Y values"
                    // cmdType hat den Wert der Unterkommandonummer
                    if ((cmdType >= ParcentralYFirstIndexCamPort) && (cmdType <= ParcentralYLastIndexCamPort))
                    {
                        Int32 pc = Convert.ToInt32(MTBTool.ConvertCan29Long(msg, offset));
                        Int32 actualIndex = (int)cmdType - (int)ParcentralYFirstIndexCamPort;
                        Int32 numberOfTL = 4;
                        Int32 numberOfCP = 3;
                        Int32 tlPosition = actualIndex % numberOfTL + 1;
                        Int32 cpPosition = (actualIndex / numberOfTL) % numberOfCP + 1;
                        Int32 objPosition = (actualIndex / (numberOfTL * numberOfCP)) + 1;

                        OnParcentralYValueChangedEvent(new int[] { tlPosition, cpPosition, objPosition }, pc);

                        m_Values[new ValuesKey(tlPosition, cpPosition, objPosition)][(int)ParcentralArrayIndex.Parcentral_Y] = pc;

                        UpdateCorrectionsToAxes(tlPosition, cpPosition, objPosition,
                                            parfocOnOff, parcentOnOff, parfocSilentOnOff, parcentSilentOnOff, false, true);
                    }
                    #endregion

                }

            }
        }

        #region "Correction functions..."

        /// <summary>
        /// Aktualisiert die Korrekturwerte chaeme und chabbl  der Fokus- 
        /// und Stageachsen.
        /// </summary>
        /// <param name="objPos">Objektivposition, zu der die geänderten Werte gehören, bei null wird immer aktualisiert.</param>
        /// <param name="tlPos">Tubuslinsenposition, zu der die geänderten Werte gehören, bei null wird immer aktualisiert.</param>
        /// <param name="cmPos">Kameraportposition, zu der die geänderten Werte gehören, bei null wird immer aktualisiert.</param>
        /// <param name="parfocOnOff">Wert für die Parfokalkorrektur-On/Off.</param>
        /// <param name="parcentOnOff">Wert für die Parzentralkorrektur-On/Off.</param>
        /// <param name="parfocSilentOnOff">Wert für die Parfokalkorrektur-Silentmode-On/Off.</param>
        /// <param name="parcentSilentOnOff">Wert für die Parzentralkorrektur-Silentmode-On/Off.</param>
        /// <param name="forFocus">if set to <c>true</c> will exec correction for focusing.</param>
        /// <param name="forStage">if set to <c>true</c> will exec correction for staging.</param>
        /// <returns><c>true</c> wenn alles funzt, <c>false</c> sonst.</returns>
        private bool UpdateCorrectionsToAxes(int? objPos, int? tlPos, int? cmPos, MTBOnOff parfocOnOff, MTBOnOff parcentOnOff
            , MTBOnOff parfocSilentOnOff, MTBOnOff parcentSilentOnOff, bool forFocus = true, bool forStage = true)
        {
            // in version 0.04 there isnt a camera port changer
            int objPosition = 0;
            if (m_ObjectiveChanger != null)
                objPosition = m_ObjectiveChanger.Position;
            int tlPosition = 0;
            if (m_TubelensChanger != null)
                tlPosition = m_TubelensChanger.Position;
            int cmPosition = 0;
            if (m_CameraChanger != null)
                cmPosition = m_CameraChanger.Position;

            // Prüfen ob die Parameter gültig sind. Ansonsten ist das eine Initialisierung.
            if ((objPosition == 0) || (tlPosition == 0))
                return true;

            // Stands above application version 0.04 key values by objective, tube lens and camera
            // port; older stands use only objective and tube lens.
            if (m_OwnerMicroscopeManager.Device.ApplicationVersion > 0.04f)
            {
                // A port position of 0 is treated like the other zero positions: still
                // initialising, nothing is applied.
                if (cmPosition == 0)
                    return true;

                // The early return happens only when all three given positions differ from the
                // current ones; a single matching or null position is enough to apply the
                // corrections.
                if (objPos.HasValue && objPos.Value != objPosition && tlPos.HasValue && tlPos.Value != tlPosition
                    && cmPos.HasValue && cmPos.Value != cmPosition)// abort early if no position matches the current one
                    return true;
            }
            else
            {
                if (objPos.HasValue && objPos.Value != objPosition && tlPos.HasValue && tlPos.Value != tlPosition) // abort early if no position matches the current one
                    return true;
            }

            // parfocal correction
            if (m_OwnerMicroscopeManager.HasParfocalCorrection && m_OwnerMicroscopeManager.HasParfocalCorrectionSilentMode && m_Focus != null
                && forFocus)
            {
                // A stored value is applied only when both the correction and its silent mode are
                // on; otherwise the offset is reset to 0 so no stale correction remains.
                if (parfocOnOff == MTBOnOff.On && parfocSilentOnOff == MTBOnOff.On)
                {
                    if (m_OwnerMicroscopeManager.Device.ApplicationVersion > 0.04f)
                        ((MTBCtrlFocusCastor)m_Focus).SetNewCorrectionOffset(m_Values[new ValuesKey(objPosition, tlPosition, cmPosition)][(int)ParfocalArrayIndex.Parfocal], null);
                    else
                        ((MTBCtrlFocusCastor)m_Focus).SetNewCorrectionOffset(m_Values[new ValuesKey(objPosition, tlPosition)][(int)ParfocalArrayIndex.Parfocal], null);
                }
                else
                    ((MTBCtrlFocusCastor)m_Focus).SetNewCorrectionOffset(0, null);
            } // end if  (m_OwnerMicroscopeManager.HasParfocalCorrection && m_OwnerMicroscopeManager.HasParfocalCorrectionSilentMode)...

            // parcentral correction
            if (m_OwnerMicroscopeManager.HasParcentralCorrection && m_OwnerMicroscopeManager.HasParcentralCorrectionSilentMode && m_XAxis != null && m_YAxis != null
                && forStage)
            {
                // Same rule as for focus: X and Y get stored values only when both switches are
                // on, otherwise both are reset to 0.
                if (parcentOnOff == MTBOnOff.On && parcentSilentOnOff == MTBOnOff.On)
                {
                    if (m_OwnerMicroscopeManager.Device.ApplicationVersion > 0.04f)
                    {
                        ((MTBCtrlStageAxisCastor)m_XAxis).SetNewCorrectionOffset(m_Values[new ValuesKey(objPosition, tlPosition, cmPosition)][(int)ParcentralArrayIndex.Parcentral_X], null);

                        ((MTBCtrlStageAxisCastor)m_YAxis).SetNewCorrectionOffset(m_Values[new ValuesKey(objPosition, tlPosition, cmPosition)][(int)ParcentralArrayIndex.Parcentral_Y], null);
                    } // end if (m_OwnerMicroscopeManager.Device.ApplicationVersion > 0.04f)...
                    else
                    {
                        ((MTBCtrlStageAxisCastor)m_XAxis).SetNewCorrectionOffset(m_Values[new ValuesKey(objPosition, tlPosition)][(int)ParcentralArrayIndex.Parcentral_X], null);

                        ((MTBCtrlStageAxisCastor)m_YAxis).SetNewCorrectionOffset(m_Values[new ValuesKey(objPosition, tlPosition)][(int)ParcentralArrayIndex.Parcentral_Y], null);
                    }
                } // end if (parcentOnOff == MTBOnOff.On && parcentSilentOnOff == MTBOnOff.On)...
                else
                {
                    ((MTBCtrlStageAxisCastor)m_XAxis).SetNewCorrectionOffset(0, null);
                    ((MTBCtrlStageAxisCastor)m_YAxis).SetNewCorrectionOffset(0, null);
                }
            } // end if (m_OwnerMicroscopeManager.HasParcentralCorrection && m_OwnerMicroscopeManager.HasParcentralCorrectionSilentMode)...
            return true;
        } // end private bool UpdateCorrectionsToAxes(int? objPos, int? tlPos, int? cmPos)...

        #endregion // End of "Corrections functions..."

        #endregion // end of "Event function..."

        #region "Init/Exit functions..."

        /// <summary>
        /// Startet mit dem Lesen der Statusdaten. Angestoßen vom Konstruktor.
        /// </summary>
        public override void Init()
        {
            base.Init();
            // The tube lens changer is looked up under the configuration name "MTBOptovarChanger".
            m_TubelensChanger = (MTBCtrlChanger)m_OwnerMicroscopeManager.Device.Root.GetComponentFullConfig("MTBOptovarChanger");
        } // end public override void Init()...

        // finishes initialization
        /// <summary>
        /// Setzt Eventhandler für Objektivwechsler und Konsole.
        /// Muss nach <b>Init</b> gerufen werden.
        /// </summary>
        /// <returns>True, wenn alle Events verbunden werden konnten.</returns>
        public override bool FinishInitialization()
        {
            // Base initialisation must succeed before the camera port changer is looked up and
            // corrections are applied.
            if (!base.FinishInitialization())
                return false;

            // Only stands newer than 0.04 have a camera port changer; on older ones it stays null
            // and port position 0 is used.
            if (m_OwnerMicroscopeManager.Device.ApplicationVersion > 0.04f)
            {
                m_ComponentIDsOfValues.Add("MTBCameraPortChanger");
                m_CameraChanger = (MTBCtrlChanger)m_OwnerMicroscopeManager.Device.Root.GetComponentFullConfig("MTBCameraPortChanger");
            }
            // All position arguments are null, so the early abort never fires and the current
            // corrections are pushed to the axes once.
            return UpdateCorrectionsToAxes(null, null, null, m_OwnerMicroscopeManager.ParfocalCorrection, m_OwnerMicroscopeManager.ParcentralCorrectionOnOff
                    , m_OwnerMicroscopeManager.ParfocalCorrectionSilentModeOnOff, m_OwnerMicroscopeManager.ParcentralCorrectionSilentModeOnOff, true, true);
        } // end public override bool FinishInitialization()...

        #endregion // end of "Init/Exit functions..."

        #region Read/Set functions

        /// <summary>
        /// Liest alle Parfokal- und Parzentralwerte neu ein
        /// </summary>
        /// <param name="valuesList">Liste der gelesenen Werte.</param>
        /// <returns>True, wenn erfolgreich ausgeführt; sonst False.</returns>
        protected override bool ReadAllValues(out Dictionary<ValuesKey, int[]> valuesList)
        {
            valuesList = new Dictionary<ValuesKey, Int32[]>();
            Int32[] values = null;

            if (m_OwnerMicroscopeManager.Device.ApplicationVersion > 0.04f)
            {
                // Newer stands read 4 objectives x 3 tube lenses x 2 ports = 24 combinations; a
                // failed read skips that key without failing the whole call.
                for (Int32 obj = 1; obj <= 4; obj++) // von 1 bis Anzahl Objektive
                    for (Int32 tubLens = 1; tubLens <= 3; tubLens++) // von 1 bis Anzahl Tubuslinsen in der Positionsmaschine
                    {
                        for (Int32 camPort = 1; camPort <= 2; camPort++) // von 1 bis Anzahl Kameraports
                        {
                            if (ReadValues(new Int32[] { obj, tubLens, camPort }, out values))
                                valuesList.Add(new ValuesKey(obj, tubLens, camPort), values);
                        }
                    }
            } // end if (m_OwnerMicroscopeManager.Device.ApplicationVersion > 0.04f)...
            else
            {
                for (Int32 obj = 1; obj <= 4; obj++) // von 1 bis Anzahl Objektive
                    for (Int32 tubLens = 1; tubLens <= 3; tubLens++) // von 1 bis Anzahl Tubuslinsen in der Positionsmaschine
                        if (ReadValues(new Int32[] { obj, tubLens }, out values))
                            valuesList.Add(new ValuesKey(obj, tubLens), values);
            }
            // This always returns true, even when some or all combinations could not be read.
            return true;
        }

        /// <summary>
        /// Liest die Parfokal- und Parzentralwerte für die übergebenen Positionen ein
        /// </summary>
        /// <param name="componentPositions">Aktuelle Positionen, Tubuslinsenn und Kameraport.</param>
        /// <param name="values">Werte in der Reihenfoge: parfocal, parcentralX, parcentralY.</param>
        /// <returns>True, wenn erfolgreich ausgeführt; sonst False.</returns>
        protected override bool ReadValues(Int32[] componentPositions, out Int32[] values)
        {
            values = null;
            Byte bParfocalIndex = 0x00;
            Byte bParcentralXIndex = 0x00;
            Byte bParcentralYIndex = 0x00;
            if (m_OwnerMicroscopeManager.Device.ApplicationVersion > 0.04f)
            {
                // Newer stands need at least objective, tube lens and port; positions are 1-based,
                // so 0 or negative is rejected.
                if (componentPositions.Length < 3)
                    return false;
                Int32 obj = componentPositions[0];
                Int32 tubeLens = componentPositions[1];
                Int32 camPort = componentPositions[2];

                if ((obj <= 0) || (tubeLens <= 0) || (camPort <= 0))
                    return false;

                // Camera-port layout: objective varies fastest, then tube lens (stride 4), then
                // camera port (stride 12). Example: obj 2, tube lens 3, port 2 gives 160 + 1 + 8 +
                // 12 = 181, inside 160..183.
                bParfocalIndex = (Byte)(ParfocalFirstIndexCamPort + (obj - 1) + 4 * (tubeLens - 1) + 12 * (camPort - 1));
                bParcentralXIndex = (Byte)(ParcentralXFirstIndexCamPort + (obj - 1) + 4 * (tubeLens - 1) + 12 * (camPort - 1));
                bParcentralYIndex = (Byte)(ParcentralYFirstIndexCamPort + (obj - 1) + 4 * (tubeLens - 1) + 12 * (camPort - 1));
            } // end if (m_OwnerMicroscopeManager.Device.ApplicationVersion > 0.04f)...
            else
            {
                if (componentPositions.Length < 2)
                    return false;
                Int32 obj = componentPositions[0];
                Int32 tubeLens = componentPositions[1];

                if ((obj <= 0) || (tubeLens <= 0))
                    return false;
                
                // Old layout: objective varies fastest, tube lens has stride 4. Example: obj 3,
                // tube lens 2 gives base + 4 + 2 = base + 6.
                bParfocalIndex = (Byte)((byte)SubCmd.P_O1_1 + (tubeLens - 1) * 4 + (obj - 1));
                bParcentralXIndex = (Byte)((byte)SubCmd.C_X_O1_1 + (tubeLens - 1) * 4 + (obj - 1));
                bParcentralYIndex = (Byte)((byte)SubCmd.C_Y_O1_1 + (tubeLens - 1) * 4 + (obj - 1));
            } // end else Teil von if (m_OwnerMicroscopeManager.Device.ApplicationVersion > 0.04f)...
            // Three separate descriptor reads in the order parfocal, parcentral X, parcentral Y,
            // matching the value index order.
            Int32 parfocal = Convert.ToInt32((Int32)((MTBCtrlCan29Device)m_OwnerMicroscopeManager.Device).ReadDescriptorCmd(true, (ushort)Can29SubCommandClass.MicMngt, (ushort)bParfocalIndex, typeof(Int32)));
            Int32 parcentralX = Convert.ToInt32((Int32)((MTBCtrlCan29Device)m_OwnerMicroscopeManager.Device).ReadDescriptorCmd(true, (ushort)Can29SubCommandClass.MicMngt, (ushort)bParcentralXIndex, typeof(Int32)));
            Int32 parcentralY = Convert.ToInt32((Int32)((MTBCtrlCan29Device)m_OwnerMicroscopeManager.Device).ReadDescriptorCmd(true, (ushort)Can29SubCommandClass.MicMngt, (ushort)bParcentralYIndex, typeof(Int32)));
            values = new Int32[] { parfocal, parcentralX, parcentralY };
            return true;
        }

        /// <summary>
        /// Setzt alle erforderlichen Parfokal- und Parzentralwerte für die übergebenen Positionen des
        /// Objektivwechslers und des Tubuslinsenwechslers.
        /// </summary>
        /// <param name="componentPositions">Aktuelle Positionen, Tubuslinsenn und Kameraport.</param>
        /// <param name="values">Liste vom Typ int[] mit drei int-Elementem:
        /// 1. ParfokaleKorrektur; 2. ParzentraleXKorrektur; 3. ParzentraleYKorrektur</param>
        /// <returns><b>True</b>, wenn die Methode erfolgreich ausgeführt wurde; sonst <b>False</b>.</returns>
        protected override bool SetValuesCmd(Int32[] componentPositions, Int32[] values)
        {
            Byte bParfocalIndex = 0x00;
            Byte bParcentralXIndex = 0x00;
            Byte bParcentralYIndex = 0x00;
            if (m_OwnerMicroscopeManager.Device.ApplicationVersion > 0.04f)
            {
                // values must hold at least three entries in the order parfocal, parcentral X,
                // parcentral Y; the length of values is not checked.
                if (componentPositions.Length < 3)
                    return false;
                Int32 obj = componentPositions[0];
                Int32 tubeLens = componentPositions[1];
                Int32 camPort = componentPositions[2];

                if ((obj <= 0) || (tubeLens <= 0) || (camPort <= 0))
                    return false;

                // Index layout is the same as in ReadValues, so a value is written to the same
                // descriptor it is read from.
                bParfocalIndex = (Byte)(ParfocalFirstIndexCamPort + (obj - 1) + 4 * (tubeLens - 1) + 12 * (camPort - 1));
                bParcentralXIndex = (Byte)(ParcentralXFirstIndexCamPort + (obj - 1) + 4 * (tubeLens - 1) + 12 * (camPort - 1));
                bParcentralYIndex = (Byte)(ParcentralYFirstIndexCamPort + (obj - 1) + 4 * (tubeLens - 1) + 12 * (camPort - 1));
            } // end if (m_OwnerMicroscopeManager.Device.ApplicationVersion > 0.04f)...
            else
            {
                if (componentPositions.Length < 2)
                    return false;
                Int32 obj = componentPositions[0];
                Int32 tubeLens = componentPositions[1];

                if ((obj <= 0) || (tubeLens <= 0))
                    return false;

                bParfocalIndex = (Byte)((byte)SubCmd.P_O1_1 + (tubeLens - 1) * 4 + (obj - 1));
                bParcentralXIndex = (Byte)((byte)SubCmd.C_X_O1_1 + (tubeLens - 1) * 4 + (obj - 1));
                bParcentralYIndex = (Byte)((byte)SubCmd.C_Y_O1_1 + (tubeLens - 1) * 4 + (obj - 1));
            } // end else Teil von if (m_OwnerMicroscopeManager.Device.ApplicationVersion > 0.04f)...

            ((MTBCtrlCan29Device)m_OwnerMicroscopeManager.Device).BeginWriteSession("MTBServer");

            ((MTBCtrlCan29Device)m_OwnerMicroscopeManager.Device).WriteDescriptor("MTBServer", true, (ushort)Can29SubCommandClass.MicMngt, (ushort)bParfocalIndex, values[0]);

            ((MTBCtrlCan29Device)m_OwnerMicroscopeManager.Device).WriteDescriptor("MTBServer", true, (ushort)Can29SubCommandClass.MicMngt, (ushort)bParcentralXIndex, values[1]);

            ((MTBCtrlCan29Device)m_OwnerMicroscopeManager.Device).WriteDescriptor("MTBServer", true, (ushort)Can29SubCommandClass.MicMngt, (ushort)bParcentralYIndex, values[2]);

            ((MTBCtrlCan29Device)m_OwnerMicroscopeManager.Device).EndWriteSession("MTBServer");

            return true;
        } // end protected override bool SetValuesCmd(Int32[] componentPositions, Int32[] values)...

        #endregion // end of "Read/Set functions"
    } // end public class MTBParfocalParcentralValuesCastor...
}
