/*
 * Starts the simulated Castor stand from the config folder and checks that the devices,
 * components, objective data and main device identity come through as the stand holds them.
 */
using System.Linq;
using Xunit;
using ZENLELIO.MTB.MicControl;

namespace MTBCastorTests
{
    public class StartTests
    {
        [Fact]
        public void StandStartsFromConfigWithTheStandsData()
        {
            using (StandFixture f = new StandFixture())
            {
                Assert.Equal(12, f.Root.Devices.Count);
                Assert.Equal(39, f.Root.Components.Count);
                // Every changer must report a position above 0 after start, and a failure names
                // the changer by its ID.
                Assert.All(f.Root.Components.OfType<MTBCtrlChanger>(), c => Assert.True(c.Position > 0, c.ID));
                MTBCtrlObjectiveChangerCastor nosepiece = f.Get<MTBCtrlObjectiveChangerCastor>("MTBObjectiveChanger");
                Assert.Equal("Plan 5x/0.35", ((MTBCtrlChangerElement)nosepiece.GetElement(0)).Name);
                Assert.Equal(50.0, ((MTBCtrlObjective)nosepiece.GetElement(3)).Magnification, 3);
                MTBCtrlMainDeviceCastor main = (MTBCtrlMainDeviceCastor)f.Root.Devices.Single(d => d.ID == "MTBMainDevice");
                Assert.Equal("CASTOR-000123", main.GetSerialNumber());
                Assert.Equal(1.03f, main.ApplicationVersion);
            }
        }
    }
}
