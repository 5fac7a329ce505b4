/*
 * Tests the Castor focus drive and the XY stage on a StandFixture. Each test checks both what the
 * components report and which CAN messages appear in Stand.Received. A test builds its own fixture
 * in a using block and fetches components by ID. It then either calls the API or injects stand
 * messages with Stand.Send, and polls with StandFixture.WaitFor because state and events arrive
 * asynchronously. Private members are reached by reflection: Call runs a command by name,
 * Calibrating reads the calibration flag, and RunningCalibration parks a calibration mid-run so
 * refusal paths can be checked deterministically.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using CZCANSRVLib;
using MTBKernelPollux;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;

namespace MTBCastorTests
{
    public class FocusStageTests
    {
        /// <summary>
        /// Finds public and non-public instance members, so the helpers can reach private commands
        /// and fields.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Packs each int into four bytes in BitConverter's byte order and concatenates them;
        /// Ints(3000, 900000) gives the eight-byte payload of one lower/upper limit pair.
        /// </summary>
        private static byte[] Ints(params int[] values)
        {
            return values.SelectMany(BitConverter.GetBytes).ToArray();
        }

        /// <summary>
        /// Result is cast to bool, so only bool-returning methods fit. Nullable ints are passed as
        /// (int?), and a lone null is wrapped in an object array so args is not itself null.
        /// </summary>
        private static bool Call(object target, string method, params object[] args)
        {
            return (bool)target.GetType().GetMethod(method, Any).Invoke(target, args);
        }

        /// <summary>
        /// Reads the field through its declaring type MTBCtrlContinual, so it works for the focus
        /// and for stage axes alike; the tests treat 1 as a calibration in progress.
        /// </summary>
        private static int Calibrating(object axis)
        {
            return (int)typeof(MTBCtrlContinual).GetField("m_Calibrating", Any).GetValue(axis);
        }

        /// <summary>
        /// Starts a calibration on another thread and keeps it running (its offset lock held by a
        /// third thread) until the returned action is called.
        /// </summary>
        private static Action RunningCalibration(object axis, Action calibrate)
        {
            // The lock a calibration needs; while another thread holds it, a started calibration
            // cannot finish.
            object gate = axis.GetType().GetField("m_LockObject", Any).GetValue(axis);
            ManualResetEventSlim held = new ManualResetEventSlim(), release = new ManualResetEventSlim();
            // Takes the lock, signals held, and keeps the lock until release is set.
            Thread holder = new Thread(() => { lock (gate) { held.Set(); release.Wait(); } });
            holder.Start();
            // Makes sure the lock is taken before the calibration starts, or the calibration could
            // finish before it is observed.
            held.Wait();
            Thread run = new Thread(() => calibrate());
            run.Start();
            // Once the flag reads 1 the calibration is parked on the lock, and the caller can test
            // what happens while it runs.
            Assert.True(StandFixture.WaitFor(() => Calibrating(axis) == 1));
            // Releases the lock and joins both threads, so the caller's next assertions see the
            // calibration's final effect.
            return () => { release.Set(); run.Join(); holder.Join(); };
        }

        /// <summary>
        /// Matches class, command, the sub number with its top bit masked off, and the first data
        /// byte (the target id); empty payloads are skipped so Data[0] is always in range.
        /// </summary>
        private static CanMessage[] Sent(StandFixture f, short cls, short cmdNr, short sub, byte id)
        {
            return f.Stand.Received.Where(m => m.Class == cls && m.CmdNr == cmdNr && (m.SubNr & 0x7F) == sub && m.Data.Length > 0 && m.Data[0] == id).ToArray();
        }

        /// <summary>
        /// The focus starts at 5000: Relative 250 reaches 5250 and -250 reaches 4750, while the
        /// other modes reach the target itself. Mode bytes add up as Relative 1, Coarse 2, Fine 3,
        /// Synchronous 4 and Limit 8, so Relative|Synchronous is 5 and Fine|Synchronous|Limit is 3
        /// + 4 + 8 = 0x0F.
        /// </summary>
        [Theory]
        [InlineData(MTBCmdSetModes.Asynchronous, 6000, 0, 6000)]
        [InlineData(MTBCmdSetModes.Relative, 250, 1, 5250)]
        [InlineData(MTBCmdSetModes.Relative | MTBCmdSetModes.Synchronous, -250, 5, 4750)]
        [InlineData(MTBCmdSetModes.Coarse, 7000, 2, 7000)]
        [InlineData(MTBCmdSetModes.Fine, 7100, 3, 7100)]
        [InlineData(MTBCmdSetModes.Fine | MTBCmdSetModes.Synchronous | MTBCmdSetModes.Limit, 9000, 0x0F, 9000)]
        public void FocusMoveSendsItsModeByteAfterStoppingTheStabiliser(MTBCmdSetModes mode, int target, byte modeByte, int reached)
        {
            using (StandFixture f = new StandFixture())
            {
                MTBCtrlFocusCastor focus = f.Get<MTBCtrlFocusCastor>("MTBFocus");
                // Only messages after this count are examined, so startup traffic cannot match the
                // single move message.
                int before = f.Stand.Received.Count;
                Assert.True(focus.SetPosition(target, mode, 2000));
                // A synchronous move must already show its end position when SetPosition returns;
                // asynchronous ones are checked only by the polling below.
                if ((mode & MTBCmdSetModes.Synchronous) != 0)
                    Assert.Equal(reached, focus.Position);
                Assert.True(StandFixture.WaitFor(() => focus.Position == reached && !focus.IsBusy));
                Assert.Equal(reached, f.Stand.GetPosition(10));
                CanMessage[] after = f.Stand.Received.Skip(before).ToArray();
                // Byte 0 is focus id 10 and bytes 1–4 hold the target exactly as given, so
                // relative targets go out unconverted; byte 5 is the mode byte.
                CanMessage move = after.Single(m => m.Class == 25 && m.CmdNr == 80 && m.SubNr == 1);
                Assert.Equal(10, move.Data[0]);
                Assert.Equal(target, BitConverter.ToInt32(move.Data, 1));
                Assert.Equal(modeByte, move.Data[5]);
                // The stabiliser stop to id 40 must precede the move; if it was never sent
                // FindIndex gives -1 and InRange fails.
                int stop = Array.FindIndex(after, m => m.Class == 25 && m.CmdNr == 179 && m.SubNr == 10 && m.Data[0] == 40);
                Assert.InRange(stop, 0, Array.IndexOf(after, move));
            }
        }

        [Fact]
        public void FocusMovesAndStopsContinuouslyButNotOnceDisposing()
        {
            using (StandFixture f = new StandFixture())
            {
                MTBCtrlFocusCastor focus = f.Get<MTBCtrlFocusCastor>("MTBFocus");
                // The value -300 goes out in bytes 1–4 of a sub-3 message to id 10.
                Assert.True(focus.Move(-300));
                Assert.True(StandFixture.WaitFor(() => Sent(f, 25, 80, 3, 10).Length == 1));
                Assert.Equal(-300, BitConverter.ToInt32(Sent(f, 25, 80, 3, 10)[0].Data, 1));
                // The stabiliser stop appears once across the whole recorded traffic, startup
                // included.
                Assert.Single(f.Stand.Received, m => m.Class == 25 && m.CmdNr == 179 && m.SubNr == 10);
                Assert.True(focus.Stop(false));
                Assert.True(StandFixture.WaitFor(() => Sent(f, 25, 80, 4, 10).Length == 1));

                // After Dispose, Stop still returns true but sends nothing, so the sub-4 count
                // stays at one.
                focus.Dispose();
                Assert.True(focus.Stop(false));
                Assert.Single(Sent(f, 25, 80, 4, 10));
            }
        }

        [Fact]
        public void FocusSoftLimitsComeFromTheStandThroughTheOffsetAndCannotBeSet()
        {
            using (StandFixture f = new StandFixture())
            {
                MTBCtrlFocusCastor focus = f.Get<MTBCtrlFocusCastor>("MTBFocus");
                // With offset 1000 set first, the stand's limits arrive shifted: 3000 - 1000 =
                // 2000 and 900000 - 1000 = 899000.
                Assert.True(Call(focus, "CalibrateCmd", (int?)1000));
                ConcurrentDictionary<bool, int> limits = new ConcurrentDictionary<bool, int>();
                // Keyed by the upper flag, so each bound keeps only its latest value.
                focus.MTBSWLimitChangedEvent += (upper, limit) => limits[upper] = limit;
                f.Stand.Send(7, 0xA0, 0x5C, Ints(3000, 900000));
                Assert.True(StandFixture.WaitFor(() => limits.Count == 2 && limits[false] == 2000 && limits[true] == 899000));
                Assert.True(StandFixture.WaitFor(() => focus.LowerSWLimit == 2000 && focus.UpperSWLimit == 899000));

                // The stand owns these limits: both setters refuse, and the upper limit keeps the
                // stand's value.
                Assert.False(focus.SetSWLimit(true, 5000));
                Assert.False(focus.EnableSWLimit(false, false));
                Assert.Equal(899000, focus.UpperSWLimit);
            }
        }

        [Fact]
        public void FocusCalibrationMovesTheZeroAndRefusesASecondOneWhileItRuns()
        {
            using (StandFixture f = new StandFixture())
            {
                MTBCtrlFocusCastor focus = f.Get<MTBCtrlFocusCastor>("MTBFocus");
                MTBCalibrationModes? raised = null;
                focus.MTBCalibrationChangedEvent += mode => raised = mode;
                // The stand is at 5000, so offset 2000 gives position 3000 and moves the lower
                // limit from 0 to -2000.
                Assert.True(Call(focus, "CalibrateCmd", (int?)2000));
                Assert.Equal(3000, focus.Position);
                Assert.Equal(-2000, focus.LowerSWLimit);
                Assert.True(StandFixture.WaitFor(() => raised == MTBCalibrationModes.PrivateAlgorithmic));
                // Target 1000 plus offset 2000 sends the stand to 3000.
                Assert.True(focus.SetPosition(1000, MTBCmdSetModes.Synchronous, 2000));
                Assert.Equal(3000, f.Stand.GetPosition(10));

                // Recalibrating removes the old offset first: the current position becomes zero.
                Assert.True(Call(focus, "CalibrateCmd", new object[] { null }));
                Assert.Equal(0, focus.Position);
                // The new offset is the stand's 3000, so the lower limit 0 becomes -3000.
                Assert.Equal(-3000, focus.LowerSWLimit);

                // The parked calibration with offset 500 keeps m_Calibrating at 1, so the next
                // request is refused rather than queued.
                Action finish = RunningCalibration(focus, () => Call(focus, "CalibrateCmd", (int?)500));
                Assert.False(Call(focus, "CalibrateCmd", (int?)100));
                finish();
                // Only the parked calibration took effect: stand 3000 minus offset 500 gives 2500.
                Assert.Equal(2500, focus.Position);
            }
        }

        [Fact]
        public void FocusMappingLivesOnTheStageAxesWithTheFocus()
        {
            // Stand value 0xA0/95 is 1 before startup, so the mapping starts enabled and
            // monitoring.
            using (StandFixture f = new StandFixture(s => s.SetValue(0xA0, 95, -1, new byte[] { 1 })))
            {
                MTBCtrlFocusCastor focus = f.Get<MTBCtrlFocusCastor>("MTBFocus");
                MTBCan29FocusMapping mapping = Assert.IsType<MTBCan29FocusMapping>(focus.Mapping);
                Assert.True(mapping.Enabled);
                Assert.True(mapping.IsMonitoring);
                // A stand report of 0 for the same value turns the mapping off.
                f.Stand.Send(7, 0xA0, 95, 0);
                Assert.True(StandFixture.WaitFor(() => !mapping.Enabled));

                // A focus whose stand has no stage with both axes gets no mapping.
                f.Root.Components.Remove(f.Get<MTBCtrlStage>("MTBStage"));
                XmlDocument doc = new XmlDocument();
                doc.LoadXml("<Component Class=\"MTBCtrlFocusCastor\" ID=\"MTBFocus2\" CanID=\"10\"/>");
                // The new focus shares CAN id 10 and is initialised by hand. With the stage
                // already removed, it finds no stage with both axes.
                MTBCtrlFocusCastor lone = (MTBCtrlFocusCastor)f.Root.CreateComponent(focus.Device, doc.DocumentElement);
                lone.Init();
                Assert.Null(lone.Mapping);
            }
        }

        [Fact]
        public void StageAxesMoveAndTakeTheirOwnSoftLimits()
        {
            // Preset as X lower, X upper, Y lower and Y upper; the startup read is the class-24
            // request for 0x5B checked below.
            using (StandFixture f = new StandFixture(s => s.SetValue(0xA0, 0x5B, -1, Ints(100, 190000, 200, 180000))))
            {
                MTBCtrlStage stage = f.Get<MTBCtrlStage>("MTBStage");
                MTBCtrlAxis x = stage.XAxis, y = stage.YAxis;
                Assert.Contains(f.Stand.Received, m => m.Class == 24 && m.CmdNr == 0xA0 && m.SubNr == 0x5B);
                Assert.Equal(new[] { 100, 190000, 200, 180000 }, new[] { x.LowerSWLimit, x.UpperSWLimit, y.LowerSWLimit, y.UpperSWLimit });

                Assert.True(x.SetPosition(50000, MTBCmdSetModes.Synchronous, 2000));
                Assert.True(y.SetPosition(60000, MTBCmdSetModes.Synchronous, 2000));
                Assert.Equal(new[] { 50000, 60000 }, new[] { x.Position, y.Position });
                // X and Y are stand ids 11 and 12; with no offset the stand positions equal the
                // axis positions.
                Assert.Equal(new[] { 50000, 60000 }, new[] { f.Stand.GetPosition(11), f.Stand.GetPosition(12) });

                ConcurrentQueue<string> events = new ConcurrentQueue<string>();
                x.MTBSWLimitChangedEvent += (upper, limit) => events.Enqueue("X" + upper + limit);
                y.MTBSWLimitChangedEvent += (upper, limit) => events.Enqueue("Y" + upper + limit);
                // One report carries all four bounds; each axis takes its pair and raises one
                // event per bound.
                f.Stand.Send(7, 0xA0, 0x5B, Ints(1, 2, 3, 4));
                Assert.True(StandFixture.WaitFor(() => events.Count == 4));
                // Sorting keeps the check independent of the order in which the two axes' handlers
                // fire.
                Assert.Equal(new[] { "XFalse1", "XTrue2", "YFalse3", "YTrue4" }, events.OrderBy(e => e));
                Assert.True(StandFixture.WaitFor(() => x.LowerSWLimit == 1 && x.UpperSWLimit == 2 && y.LowerSWLimit == 3 && y.UpperSWLimit == 4));
            }
        }

        [Fact]
        public void StageCalibratesXThenYOnlyWhenXSucceeds()
        {
            using (StandFixture f = new StandFixture())
            {
                MTBCtrlStageCastor stage = f.Get<MTBCtrlStageCastor>("MTBStage");
                ConcurrentQueue<string> calls = new ConcurrentQueue<string>();
                Action<int, bool> cbX = (offset, applied) => calls.Enqueue("X" + offset + applied);
                Action<int, bool> cbY = (offset, applied) => calls.Enqueue("Y" + offset + applied);
                // Each axis callback first gets (0, false), then its offset and true, and Y starts
                // only after X.
                Assert.True(Call(stage, "CalibrateCmd", (int?)1000, (int?)2000, cbX, cbY));
                Assert.Equal(new[] { "X0False", "X1000True", "Y0False", "Y2000True" }, calls);
                // Stand positions 10000 and 20000 minus offsets 1000 and 2000.
                Assert.Equal(new[] { 9000, 18000 }, new[] { stage.XAxis.Position, stage.YAxis.Position });

                // X refuses while one of its calibrations runs: Y stays as it is.
                Action finish = RunningCalibration(stage.XAxis, () => Call(stage.XAxis, "CalibrateCmd", (int?)500, (Action<int, bool>)((o, a) => { })));
                calls.Clear();
                // X is parked mid-calibration, so the stage call fails at X and never reaches Y.
                // No callbacks fire, and Y keeps its offset of 2000.
                Assert.False(Call(stage, "CalibrateCmd", (int?)0, (int?)0, cbX, cbY));
                finish();
                Assert.Empty(calls);
                Assert.Equal(18000, stage.YAxis.Position);
            }
        }
    }
}
