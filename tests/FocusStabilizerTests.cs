using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using CZCANSRVLib;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;
using ZENLELIO.MTB.MicControl.Simulation;

namespace MTBCastorTests
{
    /// <summary>Issue 10: the focus stabiliser (definite focus, cmdNr 179, CAN id 40) on the started stand.</summary>
    public class FocusStabilizerTests : IDisposable
    {
        private const MTBCmdSetModes Sync = MTBCmdSetModes.Synchronous;
        private readonly ConcurrentQueue<string> m_Log = new ConcurrentQueue<string>();
        private StandFixture f;
        private MTBCtrlFocusStabilizerLiveCellScanner fs;

        public void Dispose()
        {
            f?.Dispose();
        }

        private CanMessage[] Sent(short cls, short sub)
        {
            return f.Stand.Received.Where(m => m.Class == cls && m.CmdNr == 179 && m.SubNr == sub).ToArray();
        }

        private static byte[] Bytes(params object[] values)
        {
            return ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29Data(values);
        }

        /// <summary>Waits until every entry is logged (events come on the thread pool).</summary>
        private void Logged(params string[] entries)
        {
            Assert.True(StandFixture.WaitFor(() => entries.All(m_Log.Contains)), string.Join("; ", m_Log));
        }

        /// <summary>Starts the stand and logs the stabiliser's events.</summary>
        private void Start(Action<SimulatedStand> prepare = null)
        {
            f = new StandFixture(prepare);
            fs = f.Get<MTBCtrlFocusStabilizerLiveCellScanner>("MTBFocusStabilizerLiveCellScanner");
            fs.MTBErrorEvent += (code, msg) => m_Log.Enqueue(code + ": " + msg);
            fs.MTBPeriodicallyOnOffChangedEvent += (o, r) => m_Log.Enqueue("onoff " + o + " " + r);
            fs.MTBPeriodChangedEvent += p => m_Log.Enqueue("period " + p);
            fs.MTBOperationModeChangedEvent += m => m_Log.Enqueue("mode " + (int)m);
            fs.MTBFocusPositionOffsetChangedEvent += (o, m) => m_Log.Enqueue("offset " + o.ToString(CultureInfo.InvariantCulture) + " " + m);
            fs.MTBBottomPropertiesChangedEvent += (m, t) => m_Log.Enqueue("bottom " + (int)m + " " + t);
            fs.MTBStabilizingCycleFinishedEvent += (r, q, pos, code) => m_Log.Enqueue("cycle " + r + " " + q + " " + ((Hashtable)pos)["um"] + " " + code);
            fs.MTBLockingChangedEvent += l => m_Log.Enqueue("locked " + l);
        }

        [Fact]
        public void StartReadsStatusOrMonitorsAndStatusMakesBusyOrReportsTheError()
        {
            Start();
            // No subscription at start: the status is read before monitoring subscribes.
            Assert.Equal(new[] { "21/5", "24/16", "27/5" }, f.Stand.Received.Where(m => m.CmdNr == 179).Take(3).Select(m => m.Class + "/" + m.SubNr));
            Assert.Equal(new byte[] { 40, 16 }, Sent(27, 5)[0].Data);
            // Now the subscription runs: InitFromHardware starts monitoring ("MainCtrl").
            int subscriptions = Sent(27, 5).Length;
            Assert.True(fs.InitFromHardware());
            Assert.Equal(subscriptions + 1, Sent(27, 5).Length);

            f.Stand.Send(7, 179, 16, Bytes((byte)40, (ushort)32, (ushort)0));
            Assert.True(StandFixture.WaitFor(() => fs.IsBusy));
            f.Stand.Send(7, 179, 16, Bytes((byte)40, (ushort)0, (ushort)0x62));
            Assert.True(StandFixture.WaitFor(() => !fs.IsBusy));
            Logged("FocusStabilizerFocusLocking: Focus stabilizer: focus locking failed (error 0x62).");
        }

        [Fact]
        public void MonitoringReportsTheStandsValuesAndStopUnsubscribes()
        {
            Start();
            Assert.True(fs.StopMonitoring("MTBServer"));
            Assert.Equal(new byte[] { 40, 16 }, Sent(27, 6).Single().Data);

            f.Stand.SetValue(179, 1, 40, new byte[] { 1, 1 });
            f.Stand.SetValue(179, 4, 40, BitConverter.GetBytes(2000u));
            f.Stand.SetValue(179, 22, 40, new byte[] { 2 });
            f.Stand.SetValue(179, 2, 40, Bytes(3000, (byte)1));
            f.Stand.SetValue(179, 12, 40, Bytes((byte)2, 150000));
            int subscriptions = Sent(27, 5).Length;
            Assert.True(fs.StartMonitoring("MTBServer"));
            Assert.Equal(subscriptions + 1, Sent(27, 5).Length);
            Logged("onoff On afterSwitchOn", "period 2000", "mode 2", "offset 3 relative", "bottom 2 150000");
            // While monitoring the getters give the reported values without asking the stand.
            int count = f.Stand.Received.Count;
            Assert.Equal(2000u, fs.Period);
            Assert.Equal(count, f.Stand.Received.Count);
        }

        [Fact]
        public void StabilizeNowReturnsTheCompletionAndAnErrorWordGivesFalseAndTheError()
        {
            Start();
            Assert.True(fs.StabilizeNow(Sync, 2000));
            Assert.Equal(new byte[] { 40 }, Sent(25, 3).Single().Data);
            Assert.False(fs.IsBusy);

            f.Stand.FailNext(179, 3, 0x61);
            Assert.False(fs.StabilizeNow(Sync, 2000));
            Logged("FocusStabilizerFocusLocked: Focus stabilizer: focus locked (error 0x61).");
            // A command the bus cannot send leaves the stabiliser idle.
            f.Bus.Dispose();
            Assert.False(fs.StabilizeNow(Sync, 200));
            Assert.False(fs.IsBusy);
        }

        [Fact]
        public void FindFocusSendsTheLimitInStandUnitsAndReportsTheCycle()
        {
            Start();
            Assert.True(fs.FindFocus(Sync, 100.0, "um", 2000));
            Assert.Equal(Bytes((byte)40, 100000, (byte)1), Sent(25, 15).Single().Data);
            // The focus stands at 5000 AD = 5 um; the stand's signal quality is 80.
            Logged("cycle successful 80 5 Ok");
        }

        [Fact]
        public void StopIsSentByTheApiAndBeforeAFocusMove()
        {
            Start();
            IMTBFocusStabilizerLiveCellScanner api = fs;
            Assert.True(api.Stop(Sync, 2000));
            Assert.Equal(new byte[] { 40 }, Sent(25, 10).Single().Data);

            Assert.True(f.Get<MTBCtrlContinual>("MTBFocus").SetPosition(7000, Sync, 2000));
            Assert.Equal(new[] { "179/10", "80/1" }, f.Stand.Received.Where(m => m.Class == 25).TakeLast(2).Select(m => m.CmdNr + "/" + m.SubNr));
        }

        [Fact]
        public void UnansweredStopAndOffsetReturnFalse()
        {
            Start();
            Assert.True(fs.SetFocusPositionOffset(2.5, MTBOffsetMode.absolut, out double offset, out MTBOffsetMode mode, 2000));
            f.Stand.LeaveNextUnanswered(179, 10);
            Assert.False(((IMTBFocusStabilizerLiveCellScanner)fs).Stop(Sync, 200));
            f.Stand.LeaveNextUnanswered(179, 2);
            Assert.False(fs.SetFocusPositionOffset(1.0, MTBOffsetMode.absolut, out offset, out mode, 200));
            Assert.Equal(0.0, offset);
        }

        [Fact]
        public void PeriodicStabilisingAndPeriodAreSetReadAndReported()
        {
            Start();
            Assert.True(fs.StabilizePeriodically(MTBOnOff.On, 5000));
            Assert.Equal(Bytes((byte)40, (byte)1, 5000u), Sent(25, 1).Single().Data);
            Logged("onoff On afterSwitchOn", "period 5000");
            Assert.Equal(MTBOnOff.On, fs.GetStabilizePeriodicallyOnOff(out MTBFocusStabilizer2ResultType reason));
            fs.Period = 3000;
            Assert.Equal(Bytes((byte)40, 3000u), Sent(25, 4).Single().Data);
            Logged("period 3000");
            Assert.Equal(3000u, fs.Period);
            // A periodic cycle's report, with an error word.
            f.Stand.Send(7, 179, 3, Bytes((byte)40, (byte)2, (byte)30, 4000, (ushort)99));
            Logged("cycle failed 30 4 FocusStabilizerFocusOnLimit");
        }

        [Fact]
        public void FocusPositionOffsetIsSetReadAndItsRangeCalculated()
        {
            Start();
            Assert.True(fs.SetFocusPositionOffset(2.5, MTBOffsetMode.absolut, out double offset, out MTBOffsetMode mode, 2000));
            Assert.Equal(Bytes((byte)40, 2500, (byte)0), Sent(25, 2).Single().Data);
            Assert.Equal(Tuple.Create(2.5, MTBOffsetMode.absolut), Tuple.Create(offset, mode));
            Logged("offset 2.5 absolut");
            Assert.True(fs.SetFocusPositionOffset(-0.5, MTBOffsetMode.relative, out offset, out mode, 2000));
            Assert.Equal(MTBOffsetMode.relative, mode);

            // The current focus position (5000 AD) becomes the offset.
            Assert.True(fs.SetFocusPositionOffsetForCurrentPosition(Sync, 2000));
            Assert.Equal(new byte[] { 40 }, Sent(25, 2).Last().Data);
            Logged("offset 5 absolut");
            fs.GetFocusPositionOffset(out offset, out mode);
            Assert.Equal(5.0, offset);

            fs.GetCalculatedFocusPositionOffsetRange(out double min, out double max, 2, 1, 3, (MTBOpticalMaterial)1, 170000);
            Assert.Equal(Tuple.Create(-500.0, 500.0), Tuple.Create(min, max));
        }

        [Fact]
        public void OperationModeIsSetReadAndReportedAndSignalQualityRead()
        {
            Start();
            IMTBFocusStabilizerLiveCellScanner api = fs;
            Assert.True(api.SetOperationMode((MTBFocusStabilizer2OperationMode)1));
            Assert.Equal(new byte[] { 40, 1 }, Sent(25, 22).Single().Data);
            Logged("mode 1");
            Assert.Equal(1, (int)api.GetOperationMode());
            Assert.Equal((byte)80, api.SignalQuality);
        }

        [Fact]
        public void BottomPropertiesAreSetReadAndReported()
        {
            Start();
            Assert.True(fs.SetBottomProperties((MTBOpticalMaterial)1, 180000));
            Assert.Equal(Bytes((byte)40, (byte)1, 180000), Sent(25, 12).Single().Data);
            Logged("bottom 1 180000");
            fs.GetBottomProperties(out MTBOpticalMaterial material, out int thickness);
            Assert.Equal(Tuple.Create(1, 180000), Tuple.Create((int)material, thickness));
        }

        [Fact]
        public void BottomPropertiesNeedFirmware004()
        {
            Start(s => s.SetDescriptor(0x1000, 1, 0.03f));
            Assert.False(fs.SetBottomProperties((MTBOpticalMaterial)1, 180000));
            fs.StopMonitoring("MTBServer");
            fs.GetBottomProperties(out MTBOpticalMaterial material, out int thickness);
            Assert.Equal(0, thickness);
            Assert.Empty(Sent(25, 12));
            Assert.Empty(Sent(24, 12));
        }

        [Fact]
        public void GridPositionAndFactorySettingsAreSavedAndReset()
        {
            Start();
            Assert.True(fs.SaveCurrentGridPositionAsDefault(out float grid));
            Assert.Equal(0.5f, grid);
            fs.SaveFactorySettings();
            fs.ResetToFactorySettings();
            Assert.Single(Sent(25, 25));
            Assert.Single(Sent(25, 26));
            f.Stand.FailNext(179, 26, 0xB2);
            fs.ResetToFactorySettings();
            Logged("DeviceNotAdjusted: Focus stabilizer: device not adjusted (error 0xB2).");
        }

        [Fact]
        public void LockedClientSendsPlus128AndOthersAreRefused()
        {
            Start();
            Assert.True(fs.Lock("MTBServer"));
            Assert.Equal(new byte[] { 40, 1 }, Sent(25, 17).Single().Data);
            Assert.True(fs.StabilizePeriodically("MTBServer", MTBOnOff.On, 4000));
            Assert.True(fs.SetFocusPositionOffset("MTBServer", 1.0, MTBOffsetMode.absolut, out double o, out MTBOffsetMode m, 2000));
            Assert.True(fs.StabilizeNow("MTBServer", Sync, 2000));
            Assert.True(fs.SetPeriod("MTBServer", 4500));
            Assert.True(fs.Stop("MTBServer", Sync, 2000));
            Assert.True(fs.FindFocus("MTBServer", Sync, 10.0, "um", 2000));
            Assert.Equal(new short[] { 129, 130, 131, 132, 138, 143 },
                f.Stand.Received.Where(x => x.Class == 25 && x.CmdNr == 179 && x.SubNr > 128).Select(x => x.SubNr));

            Assert.Equal(MTBExceptionCode.DeviceAlreadyLocked, Assert.Throws<MTBException>(() => fs.Lock("Other")).Code);
            Assert.False(fs.Unlock("Other"));
            Assert.True(fs.Unlock("MTBServer"));
            Assert.Equal(MTBExceptionCode.ClientNotAvailable, Assert.Throws<MTBException>(() => fs.Lock("Unknown")).Code);
        }

        [Fact]
        public void StandsLockReportsLockAndUnlock()
        {
            Start();
            f.Stand.Send(7, 179, 17, 40, 1);
            Assert.True(StandFixture.WaitFor(() => fs.IsLocked));
            Assert.Equal("MainCtrl", fs.LockerClientID);
            Logged("locked True");
            f.Stand.Send(7, 179, 17, 40, 0);
            Assert.True(StandFixture.WaitFor(() => !fs.IsLocked));
            Logged("locked False");
            Assert.Empty(Sent(25, 17));
        }

        [Fact]
        public void StandsLockIsMirroredAfterARefusedLockAndUnlock()
        {
            Start();
            Assert.Throws<MTBException>(() => fs.Lock("Unknown"));
            Assert.False(fs.Unlock("Unknown"));
            f.Stand.Send(7, 179, 17, 40, 1);
            Assert.True(StandFixture.WaitFor(() => fs.IsLocked));
            Assert.Equal("MainCtrl", fs.LockerClientID);
        }
    }
}
