using CZCANSRVLib;
using System;
using ZENLELIO.MTB.Api;
using MTBTool;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Class MTBStatisticsCastor.
    /// Erbt von der Klasse <see cref="ZENLELIO.MTB.MicControl.MTBStatistics"/>.
    /// </summary>
    public class MTBStatisticsCastor : MTBStatistics
    {
        /// <summary>
        /// Initialisiert eine neue Instanz der <see cref="MTBStatisticsCastor"/> Klasse.
        /// </summary>
        /// <param name="microscopeManager">Das zu diesem Statistik-Element gehörige Mikroskopmanagerobjekt.</param>
        public MTBStatisticsCastor(MTBCtrlMicroscopeManager microscopeManager)
            : base(microscopeManager)
        {
            // This stand always reports a lifetime warning level.
            m_HasLifePeriodWarningLevel = true;
        }

        #region "Event functions..."

        /// <summary>
        /// Methode AnalyseMessage.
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

            if ((msgType != CZCom_MessageType.msgNormal) || (sourceAddr != ((MTBCtrlCanPortDevice)m_OwnerMicroscopeManager.Device).CanNodeAddress))
                return;
            // Only state replies of the statistics class with the warning-level subcommand, coming
            // from this stand's node, are handled.
            if (cmdNr != (short)Command.State)
                return;
            if (cmdClass != (short)ClassType.Statistics)
                return;
            if ((cmdSubNr != (short)SubCommand.LifePeriodWarningLevelState)) // Analyse-Eigenschaftsstatus
                return;
            
            // The first payload byte is cast straight to the warning level; the event is raised
            // before the stored level is replaced, so handlers still see the previous value there.
            MTBLifePeriodWarningLevel level = (MTBLifePeriodWarningLevel)msg[0];
            OnLifePeriodWarningLevelChanged(level);
            m_LifePeriodWarningLevel = level;
        } // end public void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, Object message)...

        #region "ReadAccessFunctions..."

        /// <summary>
        /// Liest die LifePeriodWarningLevel.
        /// </summary>
        /// <returns>Der Warninglevel.</returns>
        protected override MTBLifePeriodWarningLevel ReadLifePeriodWarningLevel()
        {
            object rcObj;
            // A failed read returns NotAvailable instead of throwing.
            if (!((MTBCtrlComponent)m_OwnerMicroscopeManager).SendReadMessage(24, (short)Command.State, (short)SubCommand.LifePeriodWarningLevelState, null, out rcObj))
                return MTBLifePeriodWarningLevel.NotAvailable;

            // The level is the first byte of the reply, as in AnalyseMessage.
            return (MTBLifePeriodWarningLevel)((byte[])rcObj)[0];
        }
        #endregion // end of #region "ReadAccessFunctions..."
        #endregion // end of "Event functions..."
    }
}
