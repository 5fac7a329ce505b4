using System.Collections.Concurrent;
using System.Linq;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;

namespace MTBCastorTests
{
    public class DevicesTests : IClassFixture<StandFixture>
    {
        private readonly StandFixture f;

        public DevicesTests(StandFixture shared)
        {
            f = shared;
        }

        private MTBCtrlMainDeviceCastor Main
        {
            get { return (MTBCtrlMainDeviceCastor)f.Root.Devices.Single(d => d.ID == "MTBMainDevice"); }
        }

        [Fact]
        public void MainDeviceRaisesDecodedDescriptorChangesAndIgnoresUnknownTypeCodes()
        {
            ConcurrentDictionary<byte, object[]> seen = new ConcurrentDictionary<byte, object[]>();
            Main.MTBDescriptorChangedEvent += (changed, descriptor, index, value) =>
            {
                if (descriptor == 0x2000)
                    seen[index] = new object[] { changed, value };
            };
            object[] values = { "abc", (sbyte)-5, (byte)200, (short)-300, (ushort)60000, -70000, 3000000000u, 1.5f, -2.25 };
            byte[] codes = { 1, 2, 3, 4, 5, 6, 7, 0x10, 0x11 };
            f.Stand.Send(7, 0x15, 4, 0x00, 0x20, 99, 0x08, 1, 2, 3, 4);
            for (int i = 0; i < values.Length; i++)
            {
                byte[] head = { 0x00, 0x20, (byte)i, codes[i] };
                f.Stand.Send(7, 0x15, (short)(i == 0 ? 6 : 4), head.Concat(ZENLELIO.MTB.MicControl.MTBTool.ConvertCan29Data(values[i])).ToArray());
            }
            Assert.True(StandFixture.WaitFor(() => seen.Count >= values.Length));
            for (int i = 0; i < values.Length; i++)
                Assert.Equal(new object[] { i != 0, values[i] }, seen[(byte)i]);
            Assert.False(seen.ContainsKey(99));

            Assert.Equal("Reflector Beamsplitter", Main.StatisticsDeviceNames[258]);
            Assert.Equal(36, Main.StatisticsDeviceNames.Count);
        }

        [Fact]
        public void SerialNumberIsEmptyWhenTheStandCannotGiveIt()
        {
            using (StandFixture bare = new StandFixture(s => s.RemoveDescriptor(0x1000, 48)))
            {
                MTBCtrlMainDeviceCastor main = (MTBCtrlMainDeviceCastor)bare.Root.Devices.Single(d => d.ID == "MTBMainDevice");
                Assert.Equal("", main.GetSerialNumber());
            }
        }

        [Fact]
        public void ThermostatSendsAndReadsBackConvertedTemperatures()
        {
            MTBCtrlOverallThermostatChannelCastor thermostat = f.Get<MTBCtrlOverallThermostatChannelCastor>("MTBOverallThermostatChannel");
            Assert.True(thermostat.SetPosition(1000, MTBCmdSetModes.Synchronous, 2000));
            Assert.Equal(259, f.Stand.GetPosition(31));
            Assert.Equal(1000, thermostat.Position);
            Assert.Equal(1000, thermostat.TargetPosition);
        }

        [Fact]
        public void ObjectiveCorrectionControllerReadsTheCurrentObjectivesCalibrationValues()
        {
            MTBCtrlObjCorrControllerCastor_Obsolete controller = f.Get<MTBCtrlObjCorrControllerCastor_Obsolete>("MTBObjCorrController");
            // Objectives 1 and 2 share the first pair; the element positions count from zero.
            int[][] expected = { new[] { 1100, 1200 }, new[] { 1100, 1200 }, new[] { 2100, 2200 }, new[] { 3100, 3200 } };
            for (int position = 1; position <= 4; position++)
            {
                f.Stand.Send(7, 80, 1, 1, (byte)position, 0, 0, 0);
                Assert.True(StandFixture.WaitFor(() => controller.Objective?.Position == position - 1));
                int cal1;
                int? cal2;
                controller.GetCorrCalibrationValues(out cal1, out cal2);
                Assert.Equal(expected[position - 1], new[] { cal1, cal2.Value });
            }
        }
    }
}
