/*
 * Drive a simulated stand's objective nosepiece and its dependent devices: tube lens, reflected
 * and transmitted light apertures, half pupil, stage, focus and the intermediate changer. Each
 * test builds its own StandFixture, acts either through a device call such as SetPosition or
 * through a message the stand posts, and then checks the device state along with the order of
 * messages the stand received. ChangerMsg builds the stand's notifications and payloads and finds
 * a message's index in the received list, so the test can compare the order of steps. ChangerGate
 * keeps a changer busy by blocking the bus delivery thread after each matching message until the
 * gate is disposed.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using CZCANSRVLib;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;

namespace MTBCastorTests
{
    /// <summary>Holds the bus thread after each matching message (the devices have seen it) until disposed.</summary>
    internal sealed class ChangerGate : ICanListener, IDisposable
    {
        /// <summary>
        /// The predicate that selects which delivered messages block the thread.
        /// </summary>
        private readonly Func<CanMessage, bool> m_Match;
        private readonly ManualResetEventSlim m_Open = new ManualResetEventSlim(false);
        private readonly CanBus m_Bus;

        /// <summary>
        /// The gate starts holding as soon as it is constructed, because it registers itself on the
        /// bus here.
        /// </summary>
        public ChangerGate(CanBus bus, Func<CanMessage, bool> match)
        {
            m_Bus = bus;
            m_Match = match;
            bus.AddListener(this);
        }

        /// <summary>
        /// Every matching message blocks for up to 3 s. After Dispose sets the event, later matches
        /// pass at once.
        /// </summary>
        public void OnCanMessage(CanMessage msg) { if (m_Match(msg)) m_Open.Wait(3000); }

        /// <summary>
        /// The event is set before the listener is removed, so a thread already held is released
        /// immediately.
        /// </summary>
        public void Dispose() { m_Open.Set(); m_Bus.RemoveListener(this); }
    }

    internal static class ChangerMsg
    {
        /// <summary>The stand's descriptor notification 7/21/4 [addrLo addrHi idx type value] (string or float).</summary>
        public static void Descriptor(StandFixture f, ushort addr, byte idx, object value)
        {
            // Strings are sent as ASCII bytes and floats as the 4 bytes from BitConverter in
            // machine byte order. The type byte is 1 for a string and 0x10 for a float, and
            // address 0x1410 is sent as 0x10, 0x14.
            byte[] bytes = value is string ? Encoding.ASCII.GetBytes((string)value) : BitConverter.GetBytes((float)value);
            f.Stand.Send(7, 21, 4, new byte[] { (byte)addr, (byte)(addr >> 8), idx, (byte)(value is string ? 1 : 0x10) }.Concat(bytes).ToArray());
        }

        /// <summary>Index of the first message the stand received with class/cmdNr/sub (lock bit masked) and payload start, else -1.</summary>
        public static int Index(StandFixture f, short cls, short cmdNr, short sub, params byte[] data)
        {
            // The list is copied first, so messages arriving during the search cannot change it.
            var r = f.Stand.Received.ToList();
            // Masking with 0x7F drops the lock bit, so sub 129 matches 1. An empty data array
            // matches any payload.
            return r.FindIndex(m => m.Class == cls && m.CmdNr == cmdNr && (m.SubNr & 0x7F) == sub && m.Data.Take(data.Length).SequenceEqual(data));
        }

        /// <summary>
        /// Builds the CAN id byte followed by the 4-byte position; for example, Move(1, 2) gives
        /// {1, 2, 0, 0, 0}.
        /// </summary>
        public static byte[] Move(int canId, int devicePosition) { return new byte[] { (byte)canId }.Concat(BitConverter.GetBytes(devicePosition)).ToArray(); }

        /// <summary>
        /// A stage move is CAN id 32, then x, then y: 9 bytes in all.
        /// </summary>
        public static byte[] Stage(int x, int y) { return Move(32, x).Concat(BitConverter.GetBytes(y)).ToArray(); }
    }

    public class NosepieceTests
    {
        private static MTBCtrlObjectiveChangerCastor Nosepiece(StandFixture f)
        {
            return f.Get<MTBCtrlObjectiveChangerCastor>("MTBObjectiveChanger");
        }

        [Fact]
        public void ObjectivesComeFromTheCatalogueOrFromTheStandsDescriptors()
        {
            using (StandFixture f = new StandFixture())
            {
                MTBCtrlObjectiveChangerCastor n = Nosepiece(f);
                // GetElement is zero-based, so element 1 is nosepiece position 2. Its descriptors
                // sit at 0x24 to 0x27 of 0x1410, one block of 0x10 above element 0's 0x14 to 0x17.
                MTBCtrlObjective o2 = (MTBCtrlObjective)n.GetElement(1);
                Assert.Equal(("421452-9880-000", "Plan 20x/0.7", 20.0, 0.7), (o2.ID, o2.Name, o2.Magnification, o2.Aperture));
                // 440640-9903-000 is not in the catalogue: built from the descriptors alone.
                MTBCtrlObjective o4 = (MTBCtrlObjective)n.GetElement(3);
                // When the ID is not in the catalogue, the name is the ID itself, and the
                // magnification and aperture come from the descriptors.
                Assert.Equal(("440640-9903-000", "440640-9903-000", 50.0, 1.2), (o4.ID, o4.Name, o4.Magnification, o4.Aperture));
                // At start: 5x objective behind the 0.5x tube lens.
                MagnificationParameters p = n.MagnificationParameters;
                // The total magnification is 5 × 0.5 = 2.5.
                Assert.Equal((2.5, 5.0, 0.35, 0.125), (p.TotalMagnification, p.ObjectiveMagnification, p.ObjectiveNumericalAperture, p.TotalAperture));
            }
        }

        [Fact]
        public void ADescriptorChangeOfASlotsIdRebuildsTheSlot()
        {
            using (StandFixture f = new StandFixture())
            {
                MTBCtrlObjectiveChangerCastor n = Nosepiece(f);
                ChangerMsg.Descriptor(f, 0x1410, 0x24, 40f);
                ChangerMsg.Descriptor(f, 0x1410, 0x25, 0.9f);
                // The ID is sent last; the WaitFor then checks that the slot has taken it, and the
                // assertion after it checks the magnification and aperture sent before.
                ChangerMsg.Descriptor(f, 0x1410, 0x27, "400000-0000-000");
                Assert.True(StandFixture.WaitFor(() => ((MTBCtrlChangerElement)n.GetElement(1)).ID == "400000-0000-000"));
                MTBCtrlObjective o = (MTBCtrlObjective)n.GetElement(1);
                Assert.Equal((40.0, 0.9), (o.Magnification, o.Aperture));
                // A catalogue id for the current slot: the total follows its new objective.
                ChangerMsg.Descriptor(f, 0x1410, 0x14, 20f);
                ChangerMsg.Descriptor(f, 0x1410, 0x15, 0.95f);
                ChangerMsg.Descriptor(f, 0x1410, 0x17, "420650-9901-000");
                Assert.True(StandFixture.WaitFor(() => ((MTBCtrlChangerElement)n.GetElement(0)).Name == "Plan 20x/0.95"));
                MagnificationParameters m = n.MagnificationParameters;
                // This polls the parameters object read just before, not a fresh copy.
                Assert.True(StandFixture.WaitFor(() => m.TotalMagnification == 10.0));
                Assert.Equal((0.95, 0.5), (m.ObjectiveNumericalAperture, m.TotalAperture));
            }
        }

        [Fact]
        public void SynchronousMoveSettlesWithMagnificationAperturesAndParcentralCorrection()
        {
            using (StandFixture f = new StandFixture())
            {
                MTBCtrlObjectiveChangerCastor n = Nosepiece(f);
                MagnificationParameters fired = null;
                n.MTBTotalMagnificationChangedEvent += p => fired = p;

                // The synchronous call returns only after the move has settled.
                Assert.True(n.SetPosition(2, MTBCmdSetModes.Synchronous, 3000));
                Assert.Equal((2, false), (n.Position, n.IsBusy));
                MagnificationParameters m = n.MagnificationParameters;
                Assert.Equal((10.0, 20.0, 0.7, 0.35), (m.TotalMagnification, m.ObjectiveMagnification, m.ObjectiveNumericalAperture, m.TotalAperture));
                Assert.True(StandFixture.WaitFor(() => fired != null && fired.TotalMagnification == 10.0));
                // Stabiliser stopped first; the changer goes to the stand's position 2.
                int stop = ChangerMsg.Index(f, 25, 179, 10, 40), move = ChangerMsg.Index(f, 25, 80, 1, ChangerMsg.Move(1, 2));
                Assert.True(stop >= 0 && stop < move);
                // 20x/0.7 behind 0.5x: RL aperture position 5, TL aperture fully open (no entry).
                Assert.Equal(5, f.Get<MTBCtrlApertureChangerCastor>("MTBRLApertureStopChanger").Position);
                Assert.True(StandFixture.WaitFor(() => f.Get<MTBCtrlTLApertureStopCastor>("MTBTLApertureStop").Position == 1000));
                // Stage on Scanning: shifted by the parcentral difference (X +120, Y -45).
                Assert.True(ChangerMsg.Index(f, 25, 160, 80, ChangerMsg.Stage(10120, 19955)) > move);
                // Silent mode: the focus and axes take the new objective's values as offsets.
                Assert.Equal(1500, f.Get<MTBCtrlFocusCastor>("MTBFocus").CorrectionOffset);
            }
        }

        [Fact]
        public void AsynchronousMoveReturnsAtOnceAndSettlesOnTheWorker()
        {
            using (StandFixture f = new StandFixture())
            {
                MTBCtrlObjectiveChangerCastor n = Nosepiece(f);
                // The asynchronous call returns before settling, so the test waits for the
                // position and then WaitReady.
                Assert.True(n.SetPosition(4, MTBCmdSetModes.Asynchronous, 3000));
                Assert.True(StandFixture.WaitFor(() => n.Position == 4) && n.WaitReady(2000));
                Assert.True(ChangerMsg.Index(f, 25, 80, 1, ChangerMsg.Move(1, 4)) >= 0);
                // The 50x objective behind the 0.5x lens gives 25.
                Assert.Equal(25.0, n.MagnificationParameters.TotalMagnification);
                Assert.Equal(1.2, n.MagnificationParameters.TotalAperture);
                Assert.True(StandFixture.WaitFor(() => f.Get<MTBCtrlApertureChangerCastor>("MTBRLApertureStopChanger").Position == 7));
            }
        }

        [Fact]
        public void ARoundTripOfObjectivesMovesTheStageByEachDifferenceAndBack()
        {
            using (StandFixture f = new StandFixture())
            {
                MTBCtrlObjectiveChangerCastor n = Nosepiece(f);
                MTBCtrlStageCastor stage = f.Get<MTBCtrlStageCastor>("MTBStage");
                // Parcentral X/Y of objectives 1, 2, 4: 0/0, 120/-45, -80/60; silent mode keeps the user's position.
                foreach (var (position, x, y) in new[] { (2, 10120, 19955), (4, 9920, 20060), (1, 10000, 20000) })
                {
                    Assert.True(n.SetPosition(position, MTBCmdSetModes.Synchronous, 3000));
                    Assert.Equal((x, y), (f.Stand.GetPosition(stage.XAxis.CanID), f.Stand.GetPosition(stage.YAxis.CanID)));
                    Assert.True(StandFixture.WaitFor(() => stage.XAxis.Position == 10000 && stage.YAxis.Position == 20000), $"{position}");
                }
            }
        }

        [Fact]
        public void APositionOutOfRangeGivesFalseAndSendsNothing()
        {
            using (StandFixture f = new StandFixture())
            {
                MTBCtrlObjectiveChangerCastor n = Nosepiece(f);
                // Positions 6 and 0 are both refused.
                Assert.False(n.SetPosition(6, MTBCmdSetModes.Synchronous, 3000));
                Assert.False(n.SetPosition(0, MTBCmdSetModes.Synchronous, 3000));
                // A data prefix of only {1} matches any move on CAN id 1, so −1 means no changer
                // move was sent at all.
                Assert.Equal(-1, ChangerMsg.Index(f, 25, 80, 1, 1));
            }
        }

        [Fact]
        public void ScannerFocusGoesToItsSafePositionAndBackWithTheParfocalDifference()
        {
            // The scanner's focus on Staining (4).
            using (StandFixture f = new StandFixture(s => s.SetValue(160, 88, -1, new byte[] { 4 })))
            {
                Assert.True(Nosepiece(f).SetPosition(2, MTBCmdSetModes.Synchronous, 3000));
                // The safe position is the 160/88 message starting with 1, and it must precede the
                // changer move.
                int safe = ChangerMsg.Index(f, 25, 160, 88, 1), move = ChangerMsg.Index(f, 25, 80, 1, ChangerMsg.Move(1, 2));
                // Back to Staining at focus 5000 + parfocal difference 1500.
                int back = ChangerMsg.Index(f, 25, 160, 88, new byte[] { 4 }.Concat(BitConverter.GetBytes(6500)).ToArray());
                Assert.True(safe >= 0 && safe < move && move < back, $"{safe} {move} {back}");
            }
        }

        [Fact]
        public void AMoveIsRefusedWhileThisOrTheTubeLensChangerIsBusy()
        {
            using (StandFixture f = new StandFixture())
            {
                MTBCtrlObjectiveChangerCastor n = Nosepiece(f);
                var tubelens = f.Get<MTBCtrlTubelensChangerCastor>("MTBOptovarChanger");
                // The gate holds the bus after each matching message, so the tube lens stays busy
                // inside this block.
                using (new ChangerGate(f.Bus, m => m.Class == 9 && m.CmdNr == 179))
                {
                    Assert.True(tubelens.SetPosition(2, MTBCmdSetModes.Asynchronous, 3000));
                    Assert.True(StandFixture.WaitFor(() => tubelens.IsBusy));
                    // The nosepiece refuses to move while the tube lens is busy.
                    Assert.False(n.SetPosition(2, MTBCmdSetModes.Synchronous, 3000));
                }
                // Disposing the gate releases the bus, so the tube lens can settle before the next
                // part.
                Assert.True(StandFixture.WaitFor(() => tubelens.Position == 2) && tubelens.WaitReady(2000));
                using (new ChangerGate(f.Bus, m => m.Class == 9 && m.CmdNr == 179))
                {
                    Assert.True(n.SetPosition(3, MTBCmdSetModes.Asynchronous, 3000));
                    Assert.True(StandFixture.WaitFor(() => n.IsBusy));
                    // A second move is refused while the nosepiece's own move is still pending.
                    Assert.False(n.SetPosition(2, MTBCmdSetModes.Synchronous, 3000));
                }
                Assert.True(StandFixture.WaitFor(() => n.Position == 3) && n.WaitReady(2000));
                // No move to position 2 reached the stand from either refused call.
                Assert.Equal(-1, ChangerMsg.Index(f, 25, 80, 1, ChangerMsg.Move(1, 2)));
            }
        }

        [Fact]
        public void AMoveFromTheUndefinedPositionSettles()
        {
            using (StandFixture f = new StandFixture())
            {
                MTBCtrlObjectiveChangerCastor n = Nosepiece(f);
                // The stand reports the changer at position 0, which is undefined.
                f.Stand.Send(7, 80, 1, ChangerMsg.Move(1, 0));
                Assert.True(StandFixture.WaitFor(() => n.Position == 0));
                Assert.True(n.SetPosition(2, MTBCmdSetModes.Synchronous, 3000));
                Assert.Equal((2, false), (n.Position, n.IsBusy));
            }
        }

        [Fact]
        public void OilStopEventOnlyForADifferentState()
        {
            using (StandFixture f = new StandFixture())
            {
                MTBCtrlObjectiveChangerCastor n = Nosepiece(f);
                Assert.True(n.HasOilStop);
                var states = new System.Collections.Concurrent.ConcurrentQueue<bool>();
                n.MTBOilStopChangedEvent += states.Enqueue;
                // This false matches the starting state and raises nothing; only the true that
                // follows changes the state and raises the event.
                n.OnOilStopChanged(false);
                n.OnOilStopChanged(true);
                Assert.True(StandFixture.WaitFor(() => states.Contains(true)));
                Assert.DoesNotContain(false, states);
            }
        }

        [Fact]
        public void RLApertureTakesItsTablesPositionAndIgnoresOtherCombinations()
        {
            // Slot 4 holds a 10x/0.25 objective, a combination the table does not have.
            using (StandFixture f = new StandFixture(s => { s.SetDescriptor(0x1410, 0x44, 10f); s.SetDescriptor(0x1410, 0x45, 0.25f); }))
            {
                var ac = f.Get<MTBCtrlApertureChangerCastor>("MTBRLApertureStopChanger");
                // 20x/0.7 behind the 1x tube lens: position 5.
                Assert.True(ac.SetApertureRelatedPosition(2, 2));
                Assert.True(StandFixture.WaitFor(() => ac.Position == 5 && !ac.IsBusy));
                // The RL aperture on CAN id 5 is sent to stand position 5.
                Assert.True(ChangerMsg.Index(f, 25, 80, 1, ChangerMsg.Move(5, 5)) >= 0);
                int sent = f.Stand.Received.Count;
                // Asking for the position it already holds returns false, and so does the unknown
                // 10x/0.25 combination; neither sends anything, as the message count shows.
                Assert.False(ac.SetApertureRelatedPosition(2, 2));
                Assert.False(ac.SetApertureRelatedPosition(4, 2));
                Assert.Equal(sent, f.Stand.Received.Count);
                Assert.Equal(5, ac.Position);
            }
        }

        [Fact]
        public void TLApertureStopFollowsItsTableOnlyWithTheHalfPupilIn()
        {
            using (StandFixture f = new StandFixture())
            {
                var ta = f.Get<MTBCtrlTLApertureStopCastor>("MTBTLApertureStop");
                var hp = f.Get<MTBCtrlHalfPupilChangerCastor>("MTBHalfPupilChanger");
                Assert.Equal(500, ta.Position);                       // 5x * 0.5x: half of 1000
                // Only the tube lens position is given, as 2.
                Assert.True(ta.SetMagnificationRelatedPosition(null, null, 2)); // 5x * 1x: 0.6 of 1000
                Assert.True(StandFixture.WaitFor(() => ta.Position == 600 && !ta.IsBusy));
                // Half pupil out: nothing moves.
                Assert.True(hp.SetPosition(2, MTBCmdSetModes.Synchronous, 2000));
                // With the half pupil out, the call is refused and the stop stays at 600.
                Assert.False(ta.SetMagnificationRelatedPosition(null, null, 1));
                Assert.Equal(600, ta.Position);
                // Half pupil in again: the stop follows the current 5x * 0.5x.
                Assert.True(hp.SetPosition(1, MTBCmdSetModes.Synchronous, 2000));
                // Moving the half pupil back in resets the stop without any call to the stop
                // itself.
                Assert.True(StandFixture.WaitFor(() => ta.Position == 500));
            }
        }

        [Fact]
        public void IntermediateChangerMovesToTheStands4And5AndLocksSilently()
        {
            using (StandFixture f = new StandFixture())
            {
                var oi = f.Get<MTBCtrlObjectiveIntermediatePositionChangerCastor>("MTBObjectiveIntermediatePositionChanger");
                // Changer position 2 is the stand's 4, and position 1 is the stand's 5.
                Assert.Equal(2, oi.Position);                          // stand's 4: objective
                Assert.True(oi.SetPosition(1, MTBCmdSetModes.Synchronous, 2000));
                Assert.Equal((1, 5), (oi.Position, f.Stand.GetPosition(8)));
                // Sent locked: sub 1 + 128.
                Assert.Contains(f.Stand.Received, m => m.Class == 25 && m.SubNr == 129 && m.Data.Take(5).SequenceEqual(ChangerMsg.Move(8, 5)));
                Assert.True(oi.SetPosition(2, MTBCmdSetModes.Synchronous, 2000));
                Assert.Equal((2, 4), (oi.Position, f.Stand.GetPosition(8)));
                // Lock and Unlock both succeed even with different owners, and the changer ends up
                // unlocked.
                Assert.True(oi.Lock("A") && oi.Unlock("B"));
                Assert.False(oi.IsLocked);
            }
        }
    }
}
