// Issue 5: the manager's immersion handling and parfocal/parcentral values, on the started stand.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using CZCANSRVLib;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;

namespace MTBCastorTests
{
    public class ImmersionParfocalTests
    {
        /// <summary>
        /// Every test reaches the immersion and parfocal objects through the started microscope
        /// manager.
        /// </summary>
        private static MTBCtrlMicroscopeManagerCastor Manager(StandFixture f)
        {
            return f.Get<MTBCtrlMicroscopeManagerCastor>("MTBMicroscopeManager");
        }

        /// <summary>
        /// Index of the last recorded message matching class, command, sub number and first data
        /// byte, or -1 if none; the list copy keeps the indices stable while checking.
        /// </summary>
        private static int IndexOf(StandFixture f, short cls, short cmdNr, short sub, byte first)
        {
            return f.Stand.Received.ToList().FindLastIndex(m => m.Class == cls && m.CmdNr == cmdNr && m.SubNr == sub && m.Data[0] == first);
        }

        [Fact]
        public void CreateAndRemoveImmersionAreDoneByTheStandAfterStoppingTheFocusStabiliser()
        {
            using (StandFixture f = new StandFixture())
            {
                MTBImmersionHandling ih = Manager(f).ImmersionHandling;
                ConcurrentQueue<bool> available = new ConcurrentQueue<bool>();
                ih.MTBImmersionAvailableChangedEvent += available.Enqueue;

                // Creating sends data byte 2 under command 160, sub 0x59; removing sends 1.
                Assert.True(ih.CreateImmersion(MTBCmdSetModes.Synchronous));
                int create = IndexOf(f, 25, 160, 0x59, 2);
                Assert.NotEqual(0, f.Stand.Received[create].PID);
                Assert.InRange(IndexOf(f, 25, 179, 10, 40), 0, create - 1);   // the stabiliser (CAN id 40) stopped first
                // The availability flag and its true event only follow the stand's confirmation,
                // hence the polling.
                Assert.True(StandFixture.WaitFor(() => available.Contains(true) && ih.ImmersionAvailable));

                Assert.True(ih.RemoveImmersion(MTBCmdSetModes.Synchronous));
                int remove = IndexOf(f, 25, 160, 0x59, 1);
                // FindLastIndex picks the newest stabiliser stop, which must fall strictly between
                // create and remove, so each command stops the stabiliser again.
                Assert.InRange(IndexOf(f, 25, 179, 10, 40), create + 1, remove - 1);
                Assert.True(StandFixture.WaitFor(() => available.Contains(false) && !ih.ImmersionAvailable));
            }
        }

        [Fact]
        public void ImmersionCompletionWithErrorStatusReportsTheCan29Error()
        {
            using (StandFixture f = new StandFixture())
            {
                ConcurrentQueue<MTBExceptionCode> errors = new ConcurrentQueue<MTBExceptionCode>();
                Manager(f).MTBErrorEvent += (code, message) => errors.Enqueue(code);
                // The next completion for 160/0x59 carries status 7, which the manager reports as
                // Can29Failed.
                f.Stand.FailNext(160, 0x59, 7);
                // The call itself still returns true; the failure shows only as the error event,
                // no immersion and a busy state back at Normal.
                Assert.True(Manager(f).ImmersionHandling.CreateImmersion(MTBCmdSetModes.Synchronous));
                Assert.True(StandFixture.WaitFor(() => errors.Contains(MTBExceptionCode.Can29Failed)));
                Assert.False(Manager(f).ImmersionHandling.ImmersionAvailable);
                Assert.Equal(BusyState.Normal, Manager(f).IsBusyState);
            }
        }

        [Fact]
        public void SecondImmersionCommandWhileOneIsRunningIsRefused()
        {
            using (StandFixture f = new StandFixture())
            {
                MTBCtrlMicroscopeManagerCastor m = Manager(f);
                // Holding the bus keeps the first command from completing, so the manager stays
                // Initializing meanwhile.
                BusGate gate = BusGate.Hold(f);
                Task<bool> first = Task.Run(() => m.ImmersionHandling.CreateImmersion(MTBCmdSetModes.Synchronous));
                Assert.True(StandFixture.WaitFor(() => m.IsBusyState == BusyState.Initializing));
                // Refused immediately while the first runs; after the gate opens the first
                // succeeds, and no remove message (data 1) was ever sent.
                Assert.False(m.ImmersionHandling.RemoveImmersion(MTBCmdSetModes.Synchronous));
                gate.Open();
                Assert.True(first.Result);
                Assert.Equal(-1, IndexOf(f, 25, 160, 0x59, 1));
            }
        }

        [Fact]
        public void ImmersionStateFollowsTheStandsReportsAndIsReadFromTheStand()
        {
            using (StandFixture f = new StandFixture())
            {
                MTBImmersionHandling ih = Manager(f).ImmersionHandling;
                ConcurrentQueue<MTBImmersionWorkingState> states = new ConcurrentQueue<MTBImmersionWorkingState>();
                ih.MTBImmersionWorkingStateChangedEvent += states.Enqueue;
                // Reports 0x11, 0x02 and 0x12 give Creating, present-and-Idle and Removing; while
                // monitoring, a Removing report leaves ImmersionAvailable as it was.
                f.Stand.Send(7, 160, 0x59, 0x11);
                Assert.True(StandFixture.WaitFor(() => states.Contains(MTBImmersionWorkingState.Creating)));
                f.Stand.Send(7, 160, 0x59, 0x02);
                Assert.True(StandFixture.WaitFor(() => ih.ImmersionAvailable && ih.ImmersionWorkingState == MTBImmersionWorkingState.Idle));
                f.Stand.Send(7, 160, 0x59, 0x12);
                Assert.True(StandFixture.WaitFor(() => states.Contains(MTBImmersionWorkingState.Removing)));
                Assert.True(ih.ImmersionAvailable);

                // Without monitoring, each getter reads the stand, so the two property reads below
                // add exactly two class-24 requests for 160/0x59.
                Assert.True(Manager(f).StopMonitoring("MTBServer"));
                int reads = f.Stand.Received.Count(m => m.Class == 24 && m.CmdNr == 160 && m.SubNr == 0x59);
                Assert.Equal(MTBImmersionWorkingState.Removing, ih.ImmersionWorkingState);
                Assert.False(ih.ImmersionAvailable);   // 0x12 is read as not available
                Assert.Equal(reads + 2, f.Stand.Received.Count(m => m.Class == 24 && m.CmdNr == 160 && m.SubNr == 0x59));
            }
        }

        [Fact]
        public void AutoImmersionIsWrittenReadBackAndReported()
        {
            using (StandFixture f = new StandFixture())
            {
                MTBImmersionHandling ih = Manager(f).ImmersionHandling;
                ConcurrentQueue<MTBOnOff> changes = new ConcurrentQueue<MTBOnOff>();
                ih.MTBAutoImmersionChangedEvent += changes.Enqueue;
                // Off is the fixture's starting value.
                Assert.Equal(MTBOnOff.Off, ih.AutoImmersion);
                ih.AutoImmersion = MTBOnOff.On;
                // Setting the property writes descriptor 0x1000/95 as 1 on the stand; the change
                // event follows asynchronously.
                Assert.Equal((ushort)1, f.Stand.GetDescriptor(0x1000, 95));
                Assert.True(StandFixture.WaitFor(() => changes.Contains(MTBOnOff.On)));
                Assert.Equal(MTBOnOff.On, ih.AutoImmersion);
            }
        }

        [Fact]
        public void ParfocalParcentralValuesAreReadWrittenAndFollowTheStand()
        {
            using (StandFixture f = new StandFixture())
            {
                MTBParfocalParcentralValues ppv = Manager(f).ParfocalParcentralValues;
                // One entry per 1-based position triple, 4 × 3 × 2 = 24. Each holds three values,
                // which the corrections test applies to focus, X and Y.
                Assert.Equal(24, ppv.Values.Count);
                Assert.Equal(new[] { 1500, 120, -45 }, ppv.Values[new MTBParfocalParcentralValues.ValuesKey(2, 1, 1)]);

                Assert.True(ppv.SetValues(new[] { 3, 2, 2 }, new[] { 7, -8, 9 }));
                // (3, 2, 2) gives (3-1) + 4*(2-1) + 12*(2-1) = 18, and the three values sit 18
                // places into the ranges starting at 160, 192 and 224.
                int idx = 2 + 4 * 1 + 12 * 1;
                Assert.Equal(new object[] { 7, -8, 9 }, new[] { f.Stand.GetDescriptor(0x1000, (byte)(160 + idx)),
                    f.Stand.GetDescriptor(0x1000, (byte)(192 + idx)), f.Stand.GetDescriptor(0x1000, (byte)(224 + idx)) });
                Assert.Equal(new[] { 7, -8, 9 }, ppv.GetValues(3, 2, 2));

                ConcurrentQueue<Tuple<int[], int>> changes = new ConcurrentQueue<Tuple<int[], int>>();
                ppv.MTBParcentralYValueChangedEvent += (p, v) => changes.Enqueue(Tuple.Create(p, v));
                // A notification for descriptor 0x1000 number 225 is index 1 of the third range,
                // that is position (2, 1, 1) since (2-1) + 0 + 0 = 1; its value becomes the
                // parcentral Y value.
                f.Stand.Send(7, 21, 4, new byte[] { 0x00, 0x10, 224 + 1, 6 }.Concat(BitConverter.GetBytes(-4321)).ToArray());
                Assert.True(StandFixture.WaitFor(() => changes.Any(c => c.Item2 == -4321 && c.Item1.SequenceEqual(new[] { 2, 1, 1 }))));
                Assert.Equal(-4321, ppv.Values[new MTBParfocalParcentralValues.ValuesKey(2, 1, 1)][2]);
            }
        }

        [Fact]
        public void OldFirmwareUsesTheObjectiveTubeLensLayout()
        {
            using (StandFixture f = new StandFixture(ManagerTests.OldFirmware))
            {
                MTBParfocalParcentralValues ppv = Manager(f).ParfocalParcentralValues;
                // The old layout keys by objective and tube lens only, giving 12 entries.
                Assert.Equal(12, ppv.Values.Count);
                // obj 2, tube lens 3: index 4 * 2 + 1 = 9 in each range
                Assert.Equal(new[] { 90, 210, 330 }, ppv.Values[new MTBParfocalParcentralValues.ValuesKey(2, 3)]);
                // Position (4, 1) is index (4-1) + 4*(1-1) = 3, so the three values go to
                // descriptor r + 3 in each of ManagerTests.OldRanges.
                Assert.True(ppv.SetValues(new[] { 4, 1 }, new[] { 1, 2, 3 }));
                Assert.Equal(new object[] { 1, 2, 3 }, ManagerTests.OldRanges.Select(r => f.Stand.GetDescriptor(0x1000, (byte)(r + 3))).ToArray());
            }
        }

        [Fact]
        public void CorrectionsAreAppliedToTheAxesWhileTheSwitchesAreOn()
        {
            using (StandFixture f = new StandFixture())
            {
                MTBCtrlMicroscopeManagerCastor m = Manager(f);
                MTBCtrlContinual focus = f.Get<MTBCtrlContinual>("MTBFocus");
                MTBCtrlStageCastor stage = f.Get<MTBCtrlStageCastor>("MTBStage");
                // Corrections follow the values stored for the objective, optovar and camera port
                // positions currently in place.
                int[] live = { f.Get<MTBCtrlChanger>("MTBObjectiveChanger").Position, f.Get<MTBCtrlChanger>("MTBOptovarChanger").Position,
                               f.Get<MTBCtrlChanger>("MTBCameraPortChanger").Position };
                // 111 becomes the focus offset, while 222 and 333 become the X and Y offsets.
                Assert.True(m.ParfocalParcentralValues.SetValues(live, new[] { 111, 222, 333 }));
                Assert.True(StandFixture.WaitFor(() => focus.CorrectionOffset == 111 && stage.XAxis.CorrectionOffset == 222
                                                    && stage.YAxis.CorrectionOffset == 333));

                // Turning the parfocal switch off zeros only the focus offset; the parcentral
                // switch then zeros X and Y.
                m.SetParfocalCorrectionSilentModeOnOff(MTBOnOff.Off);
                Assert.True(StandFixture.WaitFor(() => focus.CorrectionOffset == 0));
                m.SetParcentralCorrectionOnOff(MTBOnOff.Off);
                Assert.True(StandFixture.WaitFor(() => stage.XAxis.CorrectionOffset == 0 && stage.YAxis.CorrectionOffset == 0));
            }
        }
    }
}
