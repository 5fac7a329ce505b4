/*
 * Tests the live cell scanner, its tray and the plate loader on a StandFixture, mostly through
 * class-25 commands and class-24 reads under command 160 and descriptors in block 0x1000. Commands
 * are checked by their recorded payloads, and stand reports are injected with Stand.Send and
 * awaited through events. After StopMonitoring, several properties are shown to read the stand
 * instead of the cached value. Many tests trace unit conversions: micrometre and millimetre values
 * are scaled by 1000 on the bus and shifted by the stage or focus calibration offsets.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using CZCANSRVLib;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;
using Stage = ZENLELIO.MTB.Api.MTBLiveCellScannerStagePosition;
using Focus = ZENLELIO.MTB.Api.MTBLiveCellScannerFocusPosition;
using WorkState = ZENLELIO.MTB.Api.MTBLiveCellScannerSystemWorkingState;
using Switches = ZENLELIO.MTB.Api.MTBLiveCellScannerHardwareSwitches;
using TrayState = ZENLELIO.MTB.Api.MTBSlideScannerTrayWorkingState;
using TrayType = ZENLELIO.MTB.Api.MTBLiveCellScannerTrayType;

namespace MTBCastorTests
{
    // Live cell scanner (node 25, cmdNr 0xA0), its tray changer and the plate loader on the started stand.
    public class LiveCellScannerTests
    {
        /// <summary>
        /// Command number for the scanner's sub numbers as used below: 80 stage, 88 focus, 87
        /// working state, 90 focus maxima, 84 switches, 93 limits, 66 lock, 0x53 and 0x56 tray.
        /// </summary>
        private const short Mic = 160;
        private const MTBCmdSetModes Sync = MTBCmdSetModes.Synchronous;

        private static MTBCtrlLiveCellScannerCastor Lcs(StandFixture f) => f.Get<MTBCtrlLiveCellScannerCastor>("MTBLiveCellScanner");

        /// <summary>
        /// Unlike the focus tests' helper, the sub number is compared unmasked and the payload is
        /// not filtered.
        /// </summary>
        private static CanMessage[] Sent(StandFixture f, short cls, short cmdNr, short sub) =>
            f.Stand.Received.Where(m => m.Class == cls && m.CmdNr == cmdNr && m.SubNr == sub).ToArray();

        private static byte[] I(params int[] v) => v.SelectMany(BitConverter.GetBytes).ToArray();

        /// <summary>
        /// One head byte followed by ints; B(32, 4000, 5000) is nine bytes.
        /// </summary>
        private static byte[] B(byte head, params int[] v) => new[] { head }.Concat(I(v)).ToArray();

        private static void Wait(Func<bool> condition) => Assert.True(StandFixture.WaitFor(condition));

        /// <summary>
        /// Flattens the limits to shape, X lower, X upper, Y lower and Y upper of the first region,
        /// then X lower and Y upper of the fourth, which read -1e10 and 1e10 when unset.
        /// </summary>
        private static double[] Limits(MTBCtrlLiveCellScannerCastor lcs)
        {
            MTBSoftwareLimitShape shape;
            double[] lX, lY, uX, uY;
            lcs.GetStageSoftwareLimits(out shape, out lX, out lY, out uX, out uY);
            return new[] { (double)shape, lX[0], uX[0], lY[0], uY[0], lX[3], uY[3] };
        }

        [Fact]
        public void SetStagePositionCompletesCalibratesTheStageShiftsTheLimitsAndMovesTheApertures()
        {
            using var f = new StandFixture();
            var lcs = Lcs(f);
            var stage = f.Get<MTBCtrlStageCastor>("MTBStage");
            var rl = f.Get<MTBCtrlApertureChangerCastor>("MTBRLApertureStopChanger");
            var tl = f.Get<MTBCtrlTLApertureStopCastor>("MTBTLApertureStop");
            var events = new ConcurrentQueue<Stage>();
            lcs.MTBStagePositionChangedEvent += p => events.Enqueue(p);
            // Records the apertures' starting positions before moving both away; the stage command
            // must bring them back.
            int rlTarget = rl.Position, tlTarget = tl.Position;
            Assert.True(rl.SetPosition(3, Sync, 2000) && tl.SetPosition(tlTarget + 10, Sync, 2000));
            // Head byte 32 with X 4000 and Y 5000 is the stand's stored stage calibration.
            f.Stand.SetValue(Mic, 80, -1, B(32, 4000, 5000)); // calibration X 4000, Y 5000

            Assert.True(lcs.SetStagePosition(Stage.AfterLoad, 30, 40, "um", Sync, 2000));

            CanMessage sent = Sent(f, 25, Mic, 80).Single();
            Assert.NotEqual(0, sent.PID);
            // 30 and 40 um go out as 30000 and 40000 behind head byte 2, the AfterLoad value.
            Assert.Equal(B(2, 30000, 40000), sent.Data);
            Assert.Equal(Stage.AfterLoad, lcs.StagePosition);
            Wait(() => events.Contains(Stage.AfterLoad));
            Wait(() => rl.Position == rlTarget && tl.Position == tlTarget);
            // The axes land at 30000 - 4000 and 40000 - 5000.
            Wait(() => stage.XAxis.Position == 26000 && stage.YAxis.Position == 35000);
            // The 0–200 mm default limits shift by 4 and 5 mm, giving X -4 to 196 and Y -5 to 195;
            // the fourth region stays open.
            Assert.Equal(new double[] { 0, -4, 196, -5, 195, -1e10, 1e10 }, Limits(lcs));
        }

        [Fact]
        public async Task SetStagePositionWhileOneRunsIsRefused()
        {
            using var f = new StandFixture();
            var lcs = Lcs(f);
            var nosepiece = f.Get<MTBCtrlObjectiveChangerCastor>("MTBObjectiveChanger");
            // the first call is Changing while it waits for the busy nosepiece
            nosepiece.Device.UpdateComponentIsBusy(nosepiece.ID, BusyState.Busy);
            Task<bool> first = Task.Run(() => lcs.SetStagePosition(Stage.AfterLoad, Sync, 2000));
            // Changing means the first call is blocked on the busy nosepiece, which is when a
            // second call must be refused.
            Wait(() => lcs.IsBusyState == BusyState.Changing);

            Assert.False(lcs.SetStagePosition(Stage.AfterStorage, Sync, 2000));

            nosepiece.Device.UpdateComponentIsBusy(nosepiece.ID, BusyState.Normal);
            Assert.True(await first.WaitAsync(TimeSpan.FromSeconds(3)));
            // Only the first command reached the stand: AfterLoad byte 2 with no coordinates.
            Assert.Equal(new byte[] { 2 }, Sent(f, 25, Mic, 80).Single().Data);
        }

        [Theory]
        [InlineData(80, 0x30, MTBExceptionCode.PositionNotAllowed)]
        [InlineData(88, 0x31, MTBExceptionCode.PositionNotReached)]
        public void ErrorStatusOfACompletionIsReportedAndChangesNothing(short sub, byte status, MTBExceptionCode code)
        {
            using var f = new StandFixture();
            var lcs = Lcs(f);
            var errors = new ConcurrentQueue<MTBExceptionCode>();
            lcs.MTBErrorEvent += (c, m) => errors.Enqueue(c);
            // The next completion for sub 80 or 88 carries the given error status.
            f.Stand.FailNext(Mic, sub, status);

            // The return value is ignored. The test checks only the error event, the positions
            // still at their Scanning start, and the return to Normal.
            if (sub == 80)
                lcs.SetStagePosition(Stage.AfterLoad, Sync, 2000);
            else
                lcs.SetFocusPosition(Focus.LiveImaging, Sync, 2000);

            Wait(() => errors.Contains(code));
            Assert.Equal(Stage.Scanning, lcs.StagePosition);
            Assert.Equal(Focus.Scanning, lcs.FocusPosition);
            Wait(() => lcs.IsBusyState == BusyState.Normal);
        }

        [Fact]
        public void FocusAndStagePositionsAreNotifiedAndReadWhenNotMonitoring()
        {
            using var f = new StandFixture();
            var lcs = Lcs(f);
            var stages = new ConcurrentQueue<Stage>();
            var focuses = new ConcurrentQueue<Focus>();
            lcs.MTBStagePositionChangedEvent += p => stages.Enqueue(p);
            lcs.MTBFocusPositionChangedEvent += p => focuses.Enqueue(p);

            Assert.True(lcs.SetFocusPosition(Focus.LiveImaging, Sync, 2000));
            CanMessage sent = Sent(f, 25, Mic, 88).Single();
            Assert.NotEqual(0, sent.PID);
            // LiveImaging goes out as payload 2.
            Assert.Equal(new byte[] { 2 }, sent.Data);
            Assert.Equal(Focus.LiveImaging, lcs.FocusPosition);
            Wait(() => focuses.Contains(Focus.LiveImaging));

            // Focus report 3 is Plane, and stage head 16 is LiveCellWidefield.
            f.Stand.Send(7, Mic, 88, 3);
            f.Stand.Send(7, Mic, 80, B(16, 0, 0));
            Wait(() => focuses.Contains(Focus.Plane) && stages.Contains(Stage.LiveCellWidefield));

            // With monitoring stopped, the getters read the stand: focus 4 is Staining and stage
            // head 1 is AfterStorage. These reads also raise the change events.
            f.Root.StopMonitoring("MTBServer");
            f.Stand.SetValue(Mic, 88, -1, B(4));
            f.Stand.SetValue(Mic, 80, -1, B(1, 0, 0));
            Assert.Equal(Focus.Staining, lcs.FocusPosition);
            Assert.Equal(Stage.AfterStorage, lcs.StagePosition);
            Wait(() => focuses.Contains(Focus.Staining) && stages.Contains(Stage.AfterStorage));
        }

        [Fact]
        public void SystemWorkingStateSetReadAndNotified()
        {
            using var f = new StandFixture();
            var lcs = Lcs(f);
            var events = new ConcurrentQueue<WorkState>();
            lcs.MTBSystemWorkingStateChangedEvent += s => events.Enqueue(s);

            Assert.True(lcs.SetSystemWorkingState((WorkState)3));
            // The state goes out as its raw byte on sub 87.
            Assert.Equal(new byte[] { 3 }, Sent(f, 25, Mic, 87).Single().Data);
            Wait(() => events.Contains((WorkState)3));
            Assert.Equal((WorkState)3, lcs.SystemWorkingState);

            f.Root.StopMonitoring("MTBServer");
            // The getter returns the stand's 4, not the cached 3.
            f.Stand.SetValue(Mic, 87, -1, B(4));
            Assert.Equal((WorkState)4, lcs.SystemWorkingState);
        }

        [Fact]
        public void MaximumFocusPositionsGoThroughTheFocusOffset()
        {
            // focus calibration offset 1500 (descriptor 0x1000/129)
            using var f = new StandFixture(s => s.SetDescriptor(0x1000, 129, 1500));
            var lcs = Lcs(f);
            var events = new ConcurrentQueue<double[]>();
            lcs.MTBMaximumFocusPositionsChangedEvent += v => events.Enqueue(v);
            // 1e10 maps to int.MaxValue in both directions.
            double[] wanted = { 12.5, 1e10, 100, 1e10 };

            Assert.True(lcs.SetMaximumFocusPositions(wanted, Sync, 2000));

            CanMessage sent = Sent(f, 25, Mic, 90).Single();
            Assert.NotEqual(0, sent.PID);
            // Other entries are scaled by 1000 and shifted by the offset: 12.5 gives 12500 + 1500
            // = 14000, and 100 gives 101500.
            Assert.Equal(I(14000, int.MaxValue, 101500, int.MaxValue), sent.Data);
            Assert.Equal(wanted, lcs.GetMaximumFocusPositions());
            Wait(() => events.Any(v => v.SequenceEqual(wanted)));

            f.Stand.Send(7, Mic, 90, I(3500, int.MaxValue, int.MaxValue, int.MaxValue));
            // A report of 3500 reads back as (3500 - 1500) / 1000 = 2.
            Wait(() => lcs.GetMaximumFocusPositions()[0] == 2);
        }

        [Fact]
        public void HardwareSwitchesAreReadAndFollowTheNotifications()
        {
            // Switch 3 is preset on; switch n shows as bit 1 << (n - 1), so the start value is 4.
            using var f = new StandFixture(s => s.SetValue(Mic, 84, 3, B(1)));
            var lcs = Lcs(f);
            var events = new ConcurrentQueue<Switches>();
            lcs.MTBLiveCellScannerHardwareSwitchesChangedEvent += s => events.Enqueue(s);
            Assert.Equal((Switches)4, lcs.ActiveHardwareSwitches);

            // Switch 5 on adds 16 for 20; switch 3 off then leaves 16.
            f.Stand.Send(7, Mic, 84, 5, 1);
            Wait(() => events.Contains((Switches)20));
            f.Stand.Send(7, Mic, 84, 3, 0);
            Wait(() => lcs.ActiveHardwareSwitches == (Switches)16);
        }

        [Fact]
        public void StageSoftwareLimitsAreReadInMillimetresAndNotified()
        {
            using var f = new StandFixture();
            var lcs = Lcs(f);
            // Defaults: shape 0, both axes 0 to 200, fourth region open.
            Assert.Equal(new double[] { 0, 0, 200, 0, 200, -1e10, 1e10 }, Limits(lcs));
            var events = new ConcurrentQueue<double[]>();
            lcs.MTBStageSoftwareLimitsChangedEvent += (s, lX, lY, uX, uY) => events.Enqueue(new[] { (double)s, lX[0], uX[0], lY[0], uY[0] });

            // int.MinValue and int.MaxValue bounds, the values the unset regions carry.
            byte[] none = I(int.MinValue, int.MaxValue, int.MinValue, int.MaxValue);
            // Shape 1, then four regions of X lower, X upper, Y lower and Y upper; dividing the
            // first by 1000 gives X 1 to 9 and Y 2 to 8.
            f.Stand.Send(7, Mic, 93, B(1, 1000, 9000, 2000, 8000).Concat(none).Concat(none).Concat(none).ToArray());
            Wait(() => events.Any(e => e.SequenceEqual(new double[] { 1, 1, 9, 2, 8 })));
        }

        [Fact]
        public void LockUnlockRefusalsAndTheStandsLockNotifications()
        {
            using var f = new StandFixture();
            var lcs = Lcs(f);
            // Locking needs a client registered with ClientMgr; "Nobody" is not.
            f.Root.ClientMgr.Add("Client1");
            f.Root.ClientMgr.Add("Client2");

            Assert.Equal(MTBExceptionCode.ClientNotAvailable, Assert.Throws<MTBException>(() => lcs.Lock("Nobody")).Code);
            Assert.True(lcs.Lock("Client1"));
            Assert.True(lcs.IsLockedForClient("Client1"));
            // Lock and unlock send sub 66 with 1 and 0; a second client gets DeviceAlreadyLocked
            // and cannot unlock.
            Assert.Equal(new byte[] { 1 }, Sent(f, 25, Mic, 66).Last().Data);
            Assert.Equal(MTBExceptionCode.DeviceAlreadyLocked, Assert.Throws<MTBException>(() => lcs.Lock("Client2")).Code);
            Assert.False(lcs.Unlock("Client2"));
            Assert.True(lcs.Unlock("Client1"));
            Assert.False(lcs.IsLocked);
            Assert.Equal(new byte[] { 0 }, Sent(f, 25, Mic, 66).Last().Data);

            var events = new ConcurrentQueue<bool>();
            lcs.MTBLockingChangedEvent += l => events.Enqueue(l);
            f.Stand.Send(7, Mic, 66, 1, 20); // locked at the stand by another client
            // A lock taken at the stand is attributed to "MainCtrl".
            Wait(() => lcs.IsLockedForClient("MainCtrl") && events.Count > 0);
            f.Stand.Send(7, Mic, 66, 0, 0);
            Wait(() => !lcs.IsLocked);
        }

        [Fact]
        public void TheStandsLockIsMirroredAfterARefusedLockAndUnlock()
        {
            using var f = new StandFixture();
            var lcs = Lcs(f);
            // A refused lock and unlock must not stop the stand's later lock report from being
            // mirrored.
            Assert.Throws<MTBException>(() => lcs.Lock("Nobody"));
            Assert.False(lcs.Unlock("Nobody"));
            f.Stand.Send(7, Mic, 66, 1, 20);
            Wait(() => lcs.IsLocked);
            Assert.Equal("MainCtrl", lcs.LockerClientID);
        }

        [Fact]
        public void TheLockEventCarriesTheStandsState()
        {
            using var f = new StandFixture();
            var lcs = Lcs(f);
            var events = new ConcurrentQueue<bool>();
            lcs.MTBLockingChangedEvent += l => events.Enqueue(l);
            f.Stand.Send(7, Mic, 66, 1, 20);
            Wait(() => events.Count > 0);
            // Exactly one event, and it carries the report's true.
            Assert.True(events.Single());
        }

        [Fact]
        public void AStageReportWithoutCalibrationValuesKeepsTheCalibration()
        {
            using var f = new StandFixture();
            var lcs = Lcs(f);
            var stage = f.Get<MTBCtrlStageCastor>("MTBStage");
            // The report has only its head byte: the scanner state changes, but the axes stay at
            // 10000 and 20000.
            f.Stand.Send(7, Mic, 80, 1);
            Wait(() => lcs.StagePosition == Stage.AfterStorage);
            Assert.Equal((10000, 20000), (stage.XAxis.Position, stage.YAxis.Position));
        }

        [Fact]
        public void FocusIsCalibratedFromTheDescriptorAtStartAndOnItsNotification()
        {
            // focus hardware position 5000, calibration offset 1500
            using var f = new StandFixture(s => s.SetDescriptor(0x1000, 129, 1500));
            var focus = f.Get<MTBCtrlFocusCastor>("MTBFocus");
            Assert.Equal(3500, focus.Position);

            // Notification for descriptor 0x1000/129 sets a new offset: 5000 - 2500 = 2500.
            f.Stand.Send(7, 21, 4, new byte[] { 0x00, 0x10, 129, 6 }.Concat(I(2500)).ToArray());
            Wait(() => focus.Position == 2500);
        }

        [Fact]
        public void MonitoringReadsEveryStateAndStartsTheMicroscopeManager()
        {
            using var f = new StandFixture();
            var lcs = Lcs(f);
            var manager = f.Get<MTBCtrlMicroscopeManagerCastor>("MTBMicroscopeManager");
            // Stopping first lets StartMonitoring be seen starting the manager and reading every
            // state.
            f.Root.StopMonitoring("MTBServer");
            Assert.False(manager.IsMonitoring);
            f.Stand.SetValue(Mic, 88, -1, B(5));
            var events = new ConcurrentQueue<Focus>();
            lcs.MTBFocusPositionChangedEvent += p => events.Enqueue(p);
            int before = f.Stand.Received.Count;

            Assert.True(lcs.StartMonitoring("Client1"));

            Assert.True(manager.IsMonitoring);
            // Distinct keeps first-seen order, so the expected array also fixes the read order.
            short[] read = f.Stand.Received.Skip(before).Where(m => m.Class == 24 && m.CmdNr == Mic).Select(m => m.SubNr).Distinct().ToArray();
            Assert.Equal(new short[] { 80, 88, 87, 90, 84, 93 }, read);
            // The focus value 5 set while stopped is read on start and reported as CameraPort.
            Wait(() => events.Contains(Focus.CameraPort));

            // Stopping the scanner's monitoring stops the manager's as well.
            Assert.True(lcs.StopMonitoring("Client1"));
            Assert.False(manager.IsMonitoring);
        }

        [Fact]
        public void OlderFirmwareClosesTheGates()
        {
            using (StandFixture f = new StandFixture(s =>
            {
                // Descriptor 0x1000/1 of 0.01 is below every threshold named in the comments
                // below, so all four gated features are off.
                s.SetDescriptor(0x1000, 1, 0.01f);
                // Switch 3 is preset on, yet the scanner reports none because switches are gated
                // off.
                s.SetValue(Mic, 84, 3, B(1));
            }))
            {
                var lcs = Lcs(f);
                var loader = f.Get<MTBCtrlCan29MTPLoader>("MTBMTPLoader");
                // 0.012: the scanner reads no focus calibration offset
                Assert.DoesNotContain(Sent(f, 24, 21, 4), m => m.Data[2] == 129);
                // 0.037: no switches; 1.015: no limits
                Assert.Equal((Switches)0, lcs.ActiveHardwareSwitches);
                Assert.Equal(new double[] { 0, -1e10, 1e10 }, Limits(lcs).Take(3));
                Assert.Empty(Sent(f, 24, Mic, 84).Concat(Sent(f, 24, Mic, 93)));
                // 1.028: no container origin
                byte magazine, slot;
                Assert.False(loader.ReadLoadedContainer(out magazine, out slot));
                // Storing an origin sends nothing on command 21, sub 4 either.
                loader.StoreLoadedContainer(2, 7);
                Assert.Empty(Sent(f, 25, 21, 4));
                // 0.033: the stage coordinates go through the axis offset (calibration X 4000)
                f.Stand.SetValue(Mic, 80, -1, B(32, 4000, 0));
                Assert.True(lcs.SetStagePosition(Stage.AfterLoad, Sync, 2000));
                Assert.True(lcs.SetStagePosition(Stage.Scanning, 30, 40, "um", Sync, 2000));
                // Here the axis offset is added: X 30000 + 4000 and Y 40000 + 0, behind head byte
                // 32 for Scanning.
                Assert.Equal(B(32, 34000, 40000), Sent(f, 25, Mic, 80).Last().Data);
            }
        }

        [Fact]
        public void TrayStateAndTypeAreReadSetAndNotified()
        {
            using var f = new StandFixture();
            // Element 0 of the tray changer is the scanner's tray.
            var tray = (MTBCtrlLiveCellScannerTray)f.Get<MTBCtrlTrayChangerCastor>("MTBTrayChanger").GetElement(0);
            // Fixture defaults: type 1, state 1.
            Assert.Equal((TrayType)1, tray.Type);
            Assert.Equal((TrayState)1, tray.GetWorkingState());
            var states = new ConcurrentQueue<TrayState>();
            var types = new ConcurrentQueue<TrayType>();
            tray.MTBLiveCellScannerTrayWorkingStateChangedEvent += s => states.Enqueue(s);
            tray.MTBLiveCellScannerTrayChangedEvent += t => types.Enqueue(t);

            Assert.True(tray.SetWorkingState((TrayState)2));
            Assert.Equal(new byte[] { 2 }, Sent(f, 25, Mic, 0x53).Single().Data);
            Wait(() => states.Contains((TrayState)2));

            // Sub 0x56 reports the tray type.
            f.Stand.Send(7, Mic, 0x56, 3);
            Wait(() => types.Contains((TrayType)3));
            Assert.Equal((TrayType)3, tray.Type);
        }

        [Fact]
        public void LoaderKeepsTheContainerOriginInTheStandAndPreparesTheStageForResume()
        {
            using var f = new StandFixture();
            var loader = f.Get<MTBCtrlCan29MTPLoader>("MTBMTPLoader");
            var lcs = Lcs(f);
            byte magazine, slot;
            Assert.True(loader.ReadLoadedContainer(out magazine, out slot));
            // Origin stored in the fixture: magazine 1, slot 3.
            Assert.Equal(new byte[] { 1, 3 }, new[] { magazine, slot });

            loader.StoreLoadedContainer(2, 7);
            // The origin is stored as bytes in descriptors 0x1000/50 and 51.
            Assert.Equal(new object[] { (byte)2, (byte)7 }, new[] { f.Stand.GetDescriptor(0x1000, 50), f.Stand.GetDescriptor(0x1000, 51) });
            // The write is bracketed by class-25 command 21, sub 1 messages carrying 1 and then 0.
            Assert.Equal(new[] { B(1), B(0) }, Sent(f, 25, 21, 1).Select(m => m.Data));
            Assert.True(loader.ReadLoadedContainer(out magazine, out slot));
            Assert.Equal(new byte[] { 2, 7 }, new[] { magazine, slot });

            f.Stand.Send(7, Mic, 80, B(1, 0, 0));
            Wait(() => lcs.StagePosition == Stage.AfterStorage);
            // From AfterStorage, PrepareResume sends the AfterLoad byte 2, and StagePosition reads
            // AfterLoad straight afterwards.
            loader.PrepareResume();
            Assert.Equal(new byte[] { 2 }, Sent(f, 25, Mic, 80).Single().Data);
            Assert.Equal(Stage.AfterLoad, lcs.StagePosition);
        }
    }
}
