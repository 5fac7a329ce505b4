// Issue 4: the microscope manager (virtual and hardware keys, correction switches, monitoring),
// its statistics and its UI controller, on the started stand.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CZCANSRVLib;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;

namespace MTBCastorTests
{
    /// <summary>Holds the bus's delivery thread (on a report the stand posts) until Open, so a command stays pending.</summary>
    internal sealed class BusGate : ICanListener
    {
        /// <summary>
        /// m_Held is set once the delivery thread is parked inside OnCanMessage, and m_Open
        /// releases it; Hold waits on the first, and Open sets the second.
        /// </summary>
        private readonly ManualResetEventSlim m_Open = new ManualResetEventSlim(false), m_Held = new ManualResetEventSlim(false);
        /// <summary>
        /// A value of 1 means the next delivered message is held; it is swapped to 0 on the first
        /// message, so every later message passes straight through.
        /// </summary>
        private int m_Armed = 1;

        /// <summary>
        /// Registers the gate, then makes the stand post a message and waits up to 2 s until the
        /// bus thread is blocked in OnCanMessage. From then until Open, replies queued behind it
        /// are not delivered, so a command sent in the meantime stays pending.
        /// </summary>
        public static BusGate Hold(StandFixture f)
        {
            BusGate gate = new BusGate();
            f.Bus.AddListener(gate);
            // The stand re-posts its own current value for 160/0x59, which puts a message on the
            // bus without changing the stand's state.
            f.Stand.Send(7, 160, 0x59, f.Stand.GetValue(160, 0x59));
            Assert.True(gate.m_Held.Wait(2000));
            return gate;
        }

        public void OnCanMessage(CanMessage msg)
        {
            // Interlocked.Exchange lets exactly one caller see 1, so only one message is held even
            // if several threads deliver at once.
            if (Interlocked.Exchange(ref m_Armed, 0) == 1)
            {
                m_Held.Set();
                // The 3000 ms limit releases the bus on its own if a test never calls Open, so a
                // failing test cannot hang the bus thread for good.
                m_Open.Wait(3000);
            }
        }

        public void Open() => m_Open.Set();
    }

    /// <summary>
    /// The fixture and its manager are shared by every test in the class, so tests that change
    /// stand state build their own StandFixture instead.
    /// </summary>
    public class ManagerTests : IClassFixture<StandFixture>
    {
        private readonly StandFixture f;
        private readonly MTBCtrlMicroscopeManagerCastor mm;

        public ManagerTests(StandFixture shared)
        {
            f = shared;
            mm = Manager(f);
        }

        private static MTBCtrlMicroscopeManagerCastor Manager(StandFixture f)
        {
            return f.Get<MTBCtrlMicroscopeManagerCastor>("MTBMicroscopeManager");
        }

        /// <summary>
        /// Returns the latest message of that class, command and sub-command, or the default value
        /// if none matched. In these tests, class 25 is what the host sent and class 7 is what the
        /// stand posts.
        /// </summary>
        private static CanMessage Last(StandFixture f, short cls, short cmdNr, short sub)
        {
            return f.Stand.Received.LastOrDefault(m => m.Class == cls && m.CmdNr == cmdNr && m.SubNr == sub);
        }

        [Fact]
        public void VirtualKeyIsExecutedByTheStand()
        {
            // Key 12 is sent synchronously with a 2000 ms timeout; the call returns true once the
            // stand has completed it.
            Assert.True(mm.ExecuteVirtualKey(12, MTBCmdSetModes.Synchronous, 2000));
            CanMessage sent = Last(f, 25, 160, 0x54);
            // Key 12 goes out as code 0x2C with a zero second byte. The hardware-key test maps
            // code 0x2D back to key 13, so the two directions use the same numbering.
            Assert.Equal(new byte[] { 0x2C, 0 }, sent.Data);
            // The command must carry a nonzero PID.
            Assert.NotEqual(0, sent.PID);
            // The busy state may still be Busy when the call returns, so the test polls until it
            // is Normal again.
            Assert.True(StandFixture.WaitFor(() => mm.IsBusyState == BusyState.Normal));
        }

        [Fact]
        public void VirtualKeyCompletionWithErrorStatusReportsTheCan29Error()
        {
            var errors = new ConcurrentQueue<MTBExceptionCode>();
            MTBErrorHandler h = (code, message) => errors.Enqueue(code);
            mm.MTBErrorEvent += h;
            try
            {
                // The stand completes the next 160/0x54 command with status 5 instead of success.
                f.Stand.FailNext(160, 0x54, 5);
                // The call itself still returns true; the failure shows up only as a Can29Failed
                // code on MTBErrorEvent.
                Assert.True(mm.ExecuteVirtualKey(3, MTBCmdSetModes.Synchronous, 2000));
                Assert.True(StandFixture.WaitFor(() => errors.Contains(MTBExceptionCode.Can29Failed)));
            }
            finally
            {
                // Unsubscribing in finally keeps this handler off the shared manager, so other
                // tests do not collect its errors.
                mm.MTBErrorEvent -= h;
            }
        }

        [Fact]
        public void SecondVirtualKeyWhileOneIsPendingIsRefused()
        {
            // A private fixture is used because the gate blocks that fixture's bus thread.
            using (StandFixture g = new StandFixture())
            {
                var m = Manager(g);
                BusGate gate = BusGate.Hold(g);
                // The first key runs on a task because the synchronous call blocks until its
                // completion, which cannot arrive while the bus is held.
                Task<bool> first = Task.Run(() => m.ExecuteVirtualKey(0, MTBCmdSetModes.Synchronous, 2000));
                Assert.True(StandFixture.WaitFor(() => m.IsBusyState == BusyState.Busy));
                // While the first key is pending, a second one is refused at once and returns
                // false instead of queuing.
                Assert.False(m.ExecuteVirtualKey(1, MTBCmdSetModes.Synchronous, 2000));
                // Releasing the bus delivers the first key's completion, so first.Result turns
                // true.
                gate.Open();
                Assert.True(first.Result);
                // Exactly one 0x54 command reached the stand, which shows the refused call sent
                // nothing.
                Assert.Single(g.Stand.Received, msg => msg.Class == 25 && msg.SubNr == 0x54);
            }
        }

        [Fact]
        public void KeyLabelsAreTheTableNamesAndCannotBeSet()
        {
            // The 27 keys are indexed 0 to 26.
            Assert.Equal(27, mm.KeyCount);
            Assert.Equal("LoadSample", mm.GetKeyLabel(0));
            Assert.Equal("PerfusionWarningCancel", mm.GetKeyLabel(26));
            // SetKeyLabel is accepted but has no effect; the label stays the table name.
            mm.SetKeyLabel(12, "Other");
            Assert.Equal("Dispense", mm.GetKeyLabel(12));
        }

        [Fact]
        public void HardwareKeyPressRaisesTheKeyEventOnlyForKnownPressEdges()
        {
            var keys = new ConcurrentQueue<int>();
            MTBKeyFunctionsExecuteHandler h = k => keys.Enqueue(k);
            mm.MTBKeyFunctionsExecuteEvent += h;
            try
            {
                // The first two messages must raise nothing: code 0x50 is not in the table, and a
                // second byte of 1 is a release.
                f.Stand.Send(7, 160, 0x54, 0x50, 0);   // unknown code
                f.Stand.Send(7, 160, 0x54, 0x2D, 1);   // release edge
                f.Stand.Send(7, 160, 0x54, 0x2D, 0);
                // The wait ends at the first event; the Equal on the whole queue then proves that
                // neither earlier message added a key.
                Assert.True(StandFixture.WaitFor(() => keys.Count >= 1));
                Assert.Equal(new[] { 13 }, keys.ToArray());
            }
            finally
            {
                // The handler is removed in finally because mm is shared across the class.
                mm.MTBKeyFunctionsExecuteEvent -= h;
            }
        }

        [Fact]
        public void CorrectionSwitchesAreWrittenReadBackAndReported()
        {
            // A private fixture is used because the switches are changed and must not leak into
            // other tests.
            using (StandFixture g = new StandFixture())
            {
                var m = Manager(g);
                var events = new ConcurrentQueue<string>();
                m.MTBParfocalCorrectionChangedEvent += v => events.Enqueue("64" + v);
                m.MTBParfocalCorrectionSilentModeOnOffChangedEvent += v => events.Enqueue("65" + v);
                m.MTBParcentralCorrectionOnOffChangedEvent += v => events.Enqueue("67" + v);
                m.MTBParcentralCorrectionSilentModeOnOffChangedEvent += v => events.Enqueue("68" + v);
                m.MTBObjectiveCorrFocusCorrectionChangedEvent += v => events.Enqueue("73" + v);
                // Each entry holds the descriptor index, the target value, the setter and the
                // getter for one switch.
                var switches = new (byte idx, MTBOnOff to, Func<MTBOnOff, bool> set, Func<MTBOnOff> get)[]
                {   // the stand starts with 64..68 on and 73 off
                    (64, MTBOnOff.Off, m.SetParfocalCorrection, () => m.ParfocalCorrection),
                    (65, MTBOnOff.Off, m.SetParfocalCorrectionSilentModeOnOff, () => m.ParfocalCorrectionSilentModeOnOff),
                    (67, MTBOnOff.Off, m.SetParcentralCorrectionOnOff, () => m.ParcentralCorrectionOnOff),
                    (68, MTBOnOff.Off, m.SetParcentralCorrectionSilentModeOnOff, () => m.ParcentralCorrectionSilentModeOnOff),
                    (73, MTBOnOff.On, m.SetObjectiveCorrFocusCorrection, () => m.ObjectiveCorrFocusCorrection),
                };
                foreach (var s in switches)
                {
                    // The target must differ from the starting state, so the descriptor, the event
                    // and the getter all have to show a real change.
                    Assert.NotEqual(s.to, s.get());
                    Assert.True(s.set(s.to));
                    byte v = (byte)(s.to == MTBOnOff.On ? 1 : 0);
                    // The stand's descriptor at address 0x1000, index idx, now holds 1 for On or 0
                    // for Off.
                    Assert.Equal(v, g.Stand.GetDescriptor(0x1000, s.idx));
                    // The write payload is the address 0x1000 low byte first (0x00, 0x10), then
                    // the index, then type byte 3, then the value; for example, switch 73 On gives
                    // {0x00, 0x10, 73, 3, 1}.
                    Assert.Equal(new byte[] { 0x00, 0x10, s.idx, 3, v }, Last(g, 25, 21, 4).Data);
                    Assert.Equal(new byte[] { 0 }, Last(g, 25, 21, 1).Data);   // the write session ended
                    // Each event is recorded as the index followed by the enum name, so a change
                    // of 64 to Off appears as "64Off".
                    Assert.True(StandFixture.WaitFor(() => events.Contains(s.idx.ToString() + s.to)), "event " + s.idx);
                    Assert.Equal(s.to, s.get());
                }
            }
        }

        [Fact]
        public void ObjectiveCorrFocusCorrectionIsAllowedOnlyWithSwitchScannerAndNosepiece()
        {
            using (StandFixture g = new StandFixture())
            {
                var m = Manager(g);
                MTBCtrlLiveCellScannerCastor scanner = g.Get<MTBCtrlLiveCellScannerCastor>("MTBLiveCellScanner");
                int pos = g.Get<MTBCtrlChanger>("MTBObjectiveChanger").Position;
                // These two stand reports set the scanner's stage and focus state, which the
                // WaitFor below confirms before any check.
                g.Stand.Send(7, 160, 80, 16, 0, 0, 0, 0, 0, 0, 0, 0);
                g.Stand.Send(7, 160, 88, 6);
                Assert.True(StandFixture.WaitFor(() => scanner.StagePosition == MTBLiveCellScannerStagePosition.LiveCellWidefield
                                                    && scanner.FocusPosition == MTBLiveCellScannerFocusPosition.Focus4000));
                // With the scanner conditions met, the correction is still refused while its own
                // switch is off.
                Assert.False(m.ObjectiveCorrFocusCorrectionAllowed(pos));      // switch off
                m.SetObjectiveCorrFocusCorrection(MTBOnOff.On);
                // The switch change takes effect asynchronously, so the test polls until the
                // current nosepiece position is allowed.
                Assert.True(StandFixture.WaitFor(() => m.ObjectiveCorrFocusCorrectionAllowed(pos)));
                // Only the current nosepiece position is allowed; the next position is refused.
                Assert.False(m.ObjectiveCorrFocusCorrectionAllowed(pos + 1));
                // A new scanner focus report leaves the required focus state, so the correction is
                // withdrawn again.
                g.Stand.Send(7, 160, 88, 1);
                Assert.True(StandFixture.WaitFor(() => !m.ObjectiveCorrFocusCorrectionAllowed(pos)));
            }
        }

        [Fact]
        public void OldFirmwareWithdrawsSilentParfocalAndObjectiveCorrFocusCorrection()
        {
            // OldFirmware runs on the simulated stand before the fixture starts, so the manager
            // sees the old values at startup.
            using (StandFixture g = new StandFixture(OldFirmware))
            {
                var m = Manager(g);
                Assert.False(m.HasParfocalCorrectionSilentMode);
                Assert.Equal(MTBOnOff.Off, m.ParfocalCorrectionSilentModeOnOff);
                // The setter returns true but writes no descriptor, and the value stays Off.
                Assert.True(m.SetObjectiveCorrFocusCorrection(MTBOnOff.On));
                Assert.DoesNotContain(g.Stand.Received, msg => msg.Class == 25 && msg.CmdNr == 21 && msg.SubNr == 4);
                Assert.Equal(MTBOnOff.Off, m.ObjectiveCorrFocusCorrection);
            }
        }

        /// <summary>The old-layout ranges: parfocal, parcentral X, parcentral Y (12 values each).</summary>
        internal static readonly int[] OldRanges = { (int)global::MTBTool.SubCmd.P_O1_1, (int)global::MTBTool.SubCmd.C_X_O1_1, (int)global::MTBTool.SubCmd.C_Y_O1_1 };

        /// <summary>Firmware 0.01 with its parfocal/parcentral values in the old layout: 10 * (12 * range + k).</summary>
        internal static void OldFirmware(ZENLELIO.MTB.MicControl.Simulation.SimulatedStand s)
        {
            // Descriptor 1 at address 0x1000 is set to 0.01.
            s.SetDescriptor(0x1000, 1, 0.01f);
            // This fills 36 descriptors; for example r = 1 and k = 2 writes 10 * (12 * 1 + 2) =
            // 140 at C_X_O1_1 + 2.
            for (int r = 0; r < 3; r++)
                for (int k = 0; k < 12; k++)
                    s.SetDescriptor(0x1000, (byte)(OldRanges[r] + k), 10 * (12 * r + k));
        }

        [Fact]
        public void MonitoringIsSwitchedAtTheStandAndReportsTheSwitches()
        {
            using (StandFixture g = new StandFixture())
            {
                var m = Manager(g);
                // Stopping sends 160/0x10 with a first byte of 0, and starting sends the same
                // message with 1; the third byte is 0x10 in both.
                Assert.True(m.StopMonitoring("MTBServer"));
                Assert.Equal(new byte[] { 0, 0, 0x10 }, Last(g, 25, 160, 0x10).Data.Take(3));
                var reports = new ConcurrentQueue<MTBOnOff>();
                // The handler is attached after the stop, so any On it receives comes from
                // restarting monitoring, where the stand reports its switch, which starts on.
                m.MTBParcentralCorrectionSilentModeOnOffChangedEvent += reports.Enqueue;
                Assert.True(m.StartMonitoring("MTBServer"));
                Assert.Equal(new byte[] { 1, 0, 0x10 }, Last(g, 25, 160, 0x10).Data.Take(3));
                Assert.True(StandFixture.WaitFor(() => reports.Contains(MTBOnOff.On)));
            }
        }

        [Fact]
        public void StatisticsReadsTheWarningLevelAndReportsItsChange()
        {
            using (StandFixture g = new StandFixture())
            {
                MTBStatistics st = Manager(g).Statistics;
                // The warning level reads as 0 on a fresh stand.
                Assert.Equal((MTBLifePeriodWarningLevel)0, st.LifePeriodWarningLevel);
                var levels = new ConcurrentQueue<MTBLifePeriodWarningLevel>();
                st.MTBLifePeriodWarningLevelChangedEvent += levels.Enqueue;
                // The stand posts a new level of 2 on 160/0x5E; the event and the property must
                // both follow it.
                g.Stand.Send(7, 160, 0x5E, 2);
                Assert.True(StandFixture.WaitFor(() => levels.Contains((MTBLifePeriodWarningLevel)2)));
                Assert.Equal((MTBLifePeriodWarningLevel)2, st.LifePeriodWarningLevel);
            }
        }

        [Fact]
        public void UIControllerShowsOfferedDialogsAndPopupsAndTakesTheStandsReports()
        {
            MTBCan29UIController ui = mm.UIController;
            Assert.True(ui.ShowPopup(MTBUIControllerPopups.PopupObjectiveChange));
            // The popup goes out as {2, 9} and the dialog below as {1, 2}, so the first byte tells
            // a popup (2) from a dialog (1).
            Assert.Equal(new byte[] { 2, 9 }, Last(f, 25, 160, 0x60).Data);
            // CurrentPopup changes only when the stand reports the popup, so the test polls for
            // it.
            Assert.True(StandFixture.WaitFor(() => ui.CurrentPopup == MTBUIControllerPopups.PopupObjectiveChange));
            Assert.True(ui.ShowDialog(MTBUIControllerDialogs.DialogWebcam));
            Assert.Equal(new byte[] { 1, 2 }, Last(f, 25, 160, 0x60).Data);

            var popups = new ConcurrentQueue<MTBUIControllerPopups>();
            MTBUIControllerPopupChangedHandler h = popups.Enqueue;
            ui.MTBPopupChangedEvent += h;
            // A stand report of popup 4 is delivered as PopupAFFDM.
            f.Stand.Send(7, 160, 0x60, 2, 4);
            Assert.True(StandFixture.WaitFor(() => popups.Contains(MTBUIControllerPopups.PopupAFFDM)));
            // This unsubscribe is skipped if the wait fails, leaving the handler on the shared
            // manager.
            ui.MTBPopupChangedEvent -= h;
        }
    }
}
