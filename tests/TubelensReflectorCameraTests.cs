/*
 * Drives the Castor tube lens, reflector, camera port and intermediate tube lens changers against
 * the simulated stand started by StandFixture. Tests seed stand descriptors through the fixture's
 * prepare callback before the host starts. Moves are made either through a changer or by messages
 * the stand sends on its own. The tests then check positions, magnification and the bus traffic
 * the stand recorded. Message order is compared through ChangerMsg.Index, and the tests read its
 * -1 as the message not being seen.
 */
using System;
using System.Linq;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;
using ZENLELIO.MTB.MicControl.Simulation;

namespace MTBCastorTests
{
    public class TubelensReflectorCameraTests
    {
        /// <summary>Parfocal, parcentral X and Y of objective 1 for tube lens / camera port combination n (1-based, tl + 4 * (cp - 1) steps).</summary>
        private static void Values(SimulatedStand s, int step, int parfocal, int x, int y)
        {
            // Each value goes to descriptor 0x1000 at its own base entry, 160, 192 or 224, shifted
            // by step, so one call fills parfocal, X and Y for one combination.
            s.SetDescriptor(0x1000, (byte)(160 + step), parfocal);
            s.SetDescriptor(0x1000, (byte)(192 + step), x);
            s.SetDescriptor(0x1000, (byte)(224 + step), y);
        }

        private static byte[] Focus(int position, int z)
        {
            // The payload is the position byte followed by z as the four bytes BitConverter gives
            // for an int in machine byte order, so Focus(5, 5700) is five bytes that start with 5.
            return new byte[] { (byte)position }.Concat(BitConverter.GetBytes(z)).ToArray();
        }

        [Fact]
        public void TubeLensMoveFollowsWithAperturesMagnificationAndCorrections()
        {
            // Objective 1 behind tube lens 2: parfocal 700, X 300, Y -200; scanner focus on CameraPort (5).
            using (StandFixture f = new StandFixture(s => { Values(s, 4, 700, 300, -200); s.SetValue(160, 88, -1, new byte[] { 5 }); }))
            {
                var tl = f.Get<MTBCtrlTubelensChangerCastor>("MTBOptovarChanger");
                Assert.True(tl.SetPosition(2, MTBCmdSetModes.Synchronous, 3000));
                Assert.True(tl.WaitReady(2000));
                Assert.Equal(2, tl.Position);
                // Both indices come from the same recorded traffic, so the stop message must be
                // present and must come before the move message.
                int stop = ChangerMsg.Index(f, 25, 179, 10, 40), move = ChangerMsg.Index(f, 25, 80, 1, ChangerMsg.Move(2, 4));
                Assert.True(stop >= 0 && stop < move);
                MagnificationParameters m = tl.MagnificationParameters;
                Assert.Equal((5.0, 1.0, 0.25), (m.TotalMagnification, m.TubelensMagnification, m.TotalAperture));
                // The aperture stop is a separate changer that follows on the bus thread, so its
                // position is polled instead of being read at once.
                Assert.True(StandFixture.WaitFor(() => f.Get<MTBCtrlTLApertureStopCastor>("MTBTLApertureStop").Position == 600));
                // The expected stage values are 300 and -200 away from 10000 and 20000, the X and
                // Y seeded for step 4. They must be sent after the move.
                Assert.True(ChangerMsg.Index(f, 25, 160, 80, ChangerMsg.Stage(10300, 19800)) > move);
                // The focus payload keeps the seeded scanner position 5. Its 5700 is 700, the
                // seeded parfocal, above 5000.
                Assert.True(ChangerMsg.Index(f, 25, 160, 88, Focus(5, 5700)) > move);
                // Silent mode: the new combination's values become the offsets.
                var stage = f.Get<MTBCtrlStageCastor>("MTBStage");
                Assert.Equal((700, 300, -200), (f.Get<MTBCtrlFocusCastor>("MTBFocus").CorrectionOffset, stage.XAxis.CorrectionOffset, stage.YAxis.CorrectionOffset));
                // The stand's 5 and 6 are the third tube lens (2x).
                f.Stand.Send(7, 80, 1, ChangerMsg.Move(2, 5));
                // The move came from the stand rather than from tl, so the new position is polled
                // until the bus delivers it.
                Assert.True(StandFixture.WaitFor(() => tl.Position == 3));
                // The 10.0 expected here is twice the 5.0 measured at tube lens 2.
                Assert.Equal(10.0, m.TotalMagnification);
            }
        }

        [Fact]
        public void TubeLensMoveIsRefusedWhileThisOrTheNosepieceIsBusy()
        {
            using (StandFixture f = new StandFixture())
            {
                var tl = f.Get<MTBCtrlTubelensChangerCastor>("MTBOptovarChanger");
                var n = f.Get<MTBCtrlObjectiveChangerCastor>("MTBObjectiveChanger");
                using (new ChangerGate(f.Bus, m => m.Class == 9 && m.CmdNr == 179))
                {
                    // With the gate in place, the asynchronous nosepiece move stays busy long
                    // enough for the tube lens request to be refused.
                    Assert.True(n.SetPosition(2, MTBCmdSetModes.Asynchronous, 3000));
                    Assert.True(StandFixture.WaitFor(() => n.IsBusy));
                    Assert.False(tl.SetPosition(3, MTBCmdSetModes.Synchronous, 3000));
                }
                // The gate is disposed before this wait, so the nosepiece can finish and the next
                // case starts with both changers idle.
                Assert.True(StandFixture.WaitFor(() => n.Position == 2) && n.WaitReady(2000));
                using (new ChangerGate(f.Bus, m => m.Class == 9 && m.CmdNr == 179))
                {
                    Assert.True(tl.SetPosition(2, MTBCmdSetModes.Asynchronous, 3000));
                    Assert.True(StandFixture.WaitFor(() => tl.IsBusy));
                    // This time the tube lens itself is busy, and a second request to it must also
                    // return false.
                    Assert.False(tl.SetPosition(3, MTBCmdSetModes.Synchronous, 3000));
                }
                Assert.True(StandFixture.WaitFor(() => tl.Position == 2) && tl.WaitReady(2000));
                // No move message for this target was recorded, so neither refused call put a move
                // on the bus.
                Assert.Equal(-1, ChangerMsg.Index(f, 25, 80, 1, ChangerMsg.Move(2, 6)));
            }
        }

        [Fact]
        public void ReflectorsComeFromTheCatalogueOrAreBuiltByTheirType()
        {
            using (StandFixture f = new StandFixture())
            {
                var rf = f.Get<MTBCtrlReflectorChangerCastor>("MTBReflectorChanger");
                // GetElement is 0-based while positions are 1-based, so e[2] is the element at
                // position 3, the optovar moved to below.
                var e = Enumerable.Range(0, 4).Select(i => (MTBCtrlChangerElement)rf.GetElement(i)).ToArray();
                Assert.IsType<MTBCtrlReflector>(e[0]);
                Assert.Equal(("RF-0001", "FL Filter Set 1"), (e[0].ID, e[0].Name));
                // RF-0003 and RF-0004 are not in the catalogue: an optovar and a plain slot from the descriptors.
                MTBCtrlOptovar optovar = Assert.IsAssignableFrom<MTBCtrlOptovar>(e[2]);
                Assert.Equal(("RF-0003", "Optovar 1.6x", 1.6), (optovar.ID, optovar.Name, optovar.Magnification));
                Assert.Equal(("RF-0004", "Empty", "MTBChangerElement"), (e[3].ID, e[3].Name, e[3].ElementType));
                // A move onto the optovar and back changes the optovar factor of the total.
                Assert.True(rf.SetPosition(3, MTBCmdSetModes.Synchronous, 2000));
                // Position 1 gives a total of 2.5. The 1.6 optovar multiplies it to 4.0, and
                // moving back restores a factor of 1.0 and a total of 2.5.
                Assert.Equal((4.0, 1.6), (rf.MagnificationParameters.TotalMagnification, rf.MagnificationParameters.OptovarMagnification));
                Assert.True(rf.SetPosition(1, MTBCmdSetModes.Synchronous, 2000));
                Assert.Equal((2.5, 1.0), (rf.MagnificationParameters.TotalMagnification, rf.MagnificationParameters.OptovarMagnification));
            }
        }

        [Fact]
        public void ADescriptorChangeOfAReflectorsIdRebuildsTheSlot()
        {
            using (StandFixture f = new StandFixture())
            {
                var rf = f.Get<MTBCtrlReflectorChangerCastor>("MTBReflectorChanger");
                // The name is written before the id, so the slot rebuilt for RF-0002 is expected
                // to carry this new name.
                ChangerMsg.Descriptor(f, 0x1504, 16, "FL Filter Set 2b");
                ChangerMsg.Descriptor(f, 0x1504, 17, "RF-0002");
                // Descriptor changes arrive on the bus thread, so the rebuilt slot is polled for.
                Assert.True(StandFixture.WaitFor(() => ((MTBCtrlChangerElement)rf.GetElement(3)).ID == "RF-0002"));
                MTBCtrlReflector r = Assert.IsType<MTBCtrlReflector>(rf.GetElement(3));
                Assert.Equal("FL Filter Set 2b", r.Name);
                // Slot 3's long name stays with slot 3: slot 2's new id takes its own from the stand.
                ChangerMsg.Descriptor(f, 0x1503, 17, "RF-0001");
                Assert.True(StandFixture.WaitFor(() => ((MTBCtrlChangerElement)rf.GetElement(2)).ID == "RF-0001"));
                // In the catalogue, RF-0001 is named FL Filter Set 1, so this name shows that the
                // slot kept the name the stand holds.
                Assert.Equal("Optovar 1.6x", ((MTBCtrlChangerElement)rf.GetElement(2)).Name);
            }
        }

        [Fact]
        public void CameraPortMoveOnItsThreadAppliesThePortsDifference()
        {
            // Port 2 (objective 1, tube lens 1): parfocal 900, X 250, Y -150; scanner focus on Plane (3).
            using (StandFixture f = new StandFixture(s => { Values(s, 12, 900, 250, -150); s.SetValue(160, 88, -1, new byte[] { 3 }); }))
            {
                var cp = f.Get<MTBCtrlCameraChangerCastor>("MTBCameraPortChanger");
                Assert.True(cp.SetPosition(2, MTBCmdSetModes.Asynchronous, 3000));
                // The move is asynchronous, so the position is polled first and WaitReady then
                // confirms the port is idle.
                Assert.True(StandFixture.WaitFor(() => cp.Position == 2) && cp.WaitReady(2000));
                int stop = ChangerMsg.Index(f, 25, 179, 10, 40), move = ChangerMsg.Index(f, 25, 80, 1, ChangerMsg.Move(4, 2));
                Assert.True(stop >= 0 && stop < move);
                // The expected stage values are 250 and -150 away from 10000 and 20000, the X and
                // Y seeded for step 12.
                Assert.True(ChangerMsg.Index(f, 25, 160, 80, ChangerMsg.Stage(10250, 19850)) > move);
                // The focus payload keeps scanner position 3, and 5900 is 5000 plus the seeded
                // parfocal of 900.
                Assert.True(ChangerMsg.Index(f, 25, 160, 88, Focus(3, 5900)) > move);
                Assert.Equal(900, f.Get<MTBCtrlFocusCastor>("MTBFocus").CorrectionOffset);
            }
        }

        [Fact]
        public void ACameraPortMoveTheStandRefusesGivesFalse()
        {
            using (StandFixture f = new StandFixture())
            {
                var cp = f.Get<MTBCtrlCameraChangerCastor>("MTBCameraPortChanger");
                // The stand is set to refuse the next command that matches these values, so the
                // move request is rejected.
                f.Stand.FailNext(80, 1, 3);
                Assert.False(cp.SetPosition(2, MTBCmdSetModes.Synchronous, 3000));
                // A refused move leaves the port at 1 and not busy.
                Assert.Equal((1, false), (cp.Position, cp.IsBusy));
            }
        }

        [Fact]
        public void CameraPortOnOldFirmwareOnlyMoves()
        {
            // Firmware 0.04 keeps its values in the old layout.
            using (StandFixture f = new StandFixture(s => s.SetDescriptor(0x1000, 1, 0.04f)))
            {
                var cp = f.Get<MTBCtrlCameraChangerCastor>("MTBCameraPortChanger");
                Assert.True(cp.SetPosition(2, MTBCmdSetModes.Synchronous, 3000));
                Assert.Equal(2, cp.Position);
                Assert.False(cp.IsBusy);
                // On this firmware no class 25, command 160, sub 80 message may appear, and the
                // focus correction offset stays 0.
                Assert.DoesNotContain(f.Stand.Received, m => m.CmdNr == 160 && m.SubNr == 80 && m.Class == 25);
                Assert.Equal(0, f.Get<MTBCtrlFocusCastor>("MTBFocus").CorrectionOffset);
            }
        }

        [Fact]
        public void TubeLensIntermediateChangerPairsTheStandsPositions()
        {
            using (StandFixture f = new StandFixture())
            {
                var ti = f.Get<MTBCtrlTubelensIntermediatePositionChangerCastor>("MTBTubelensIntermediatePositionChanger");
                Assert.Equal(1, ti.Position);                                        // stand's 1: in
                Assert.True(ti.SetPosition(2, MTBCmdSetModes.Synchronous, 2000));
                Assert.Equal((2, 2), (ti.Position, f.Stand.GetPosition(9)));
                f.Stand.Send(7, 80, 1, ChangerMsg.Move(9, 3));                       // stand's 3: in
                Assert.True(StandFixture.WaitFor(() => ti.Position == 1));
                Assert.True(ti.SetPosition(2, MTBCmdSetModes.Synchronous, 2000));
                // Starting from stand position 3, out lands on 4. The stand's positions work in
                // pairs, 1 with 2 and 3 with 4.
                Assert.Equal((2, 4), (ti.Position, f.Stand.GetPosition(9)));
                Assert.True(ti.SetPosition(1, MTBCmdSetModes.Synchronous, 2000));
                // Moving in again returns to 3 and not to 1, so the changer stays within the
                // current pair.
                Assert.Equal((1, 3), (ti.Position, f.Stand.GetPosition(9)));
            }
        }
    }
}
