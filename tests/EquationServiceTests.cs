/*
 * Calls EquationService directly on a part in the test host, using a bike read from the bikes.json
 * data file, and checks the equations it writes. SetGeometry writes every point and geometry
 * variable, skips values already in place and names changed ones in its closing message. With
 * sizes, it makes one configuration per size. SetAtomic writes only the listed changes and refuses
 * a part that was never fully synced. No add-in is loaded and no server runs.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace WelteRa.Tests
{
    public class EquationServiceTests
    {
        private readonly TestHost host = new TestHost();
        /// <summary>
        /// Each test gets its own bike, since some tests change its values.
        /// </summary>
        private readonly Bike bike = TestHost.LoadBike();

        [Fact]
        public void FullSyncWritesEveryVariableWithTheBikesValues()
        {
            // false means a sync without sizes, so each geometry variable takes the first size's
            // value.
            Assert.True(host.Equations().SetGeometry(bike, false, host.Part));

            Dictionary<string, double> values = host.Part.Variables();
            for (int i = 0; i < 16; i++)
            {
                // Point variables are named syn_p{i}_x and syn_p{i}_y, for i from 0 to 15.
                Assert.Equal(bike.points[i, 0], values[$"syn_p{i}_x"], 3);
                Assert.Equal(bike.points[i, 1], values[$"syn_p{i}_y"], 3);
            }
            foreach (var entry in bike.geometry.ToDict())
                Assert.Equal(entry.Value[0], values[entry.Key], 3);
            // 16 points with two coordinates each make 32, plus 21 geometry variables.
            Assert.Equal(32 + 21, host.Part.Equations.Count);
            Assert.Equal("All bike variables successfully set", host.LastMessage);
            // NeedsRebuild2 is 0, so no rebuild is pending once the write is done.
            Assert.Equal(0, host.Part.NeedsRebuild2);
        }

        [Fact]
        public void TheSameSyncAgainWritesNothingAndSaysSo()
        {
            EquationService equations = host.Equations();
            equations.SetGeometry(bike, false, host.Part);
            string[] before = Texts();

            equations.SetGeometry(bike, false, host.Part);

            // The second run leaves every equation's text exactly as it was.
            Assert.Equal(before, Texts());
            Assert.Equal("Everything is already up to date, so nothing was written.", host.LastMessage);
        }

        [Fact]
        public void ASyncWithSizesMakesOneConfigurationPerSizeEachWithItsOwnValues()
        {
            EquationService equations = host.Equations();
            Assert.True(equations.SetGeometry(bike, true, host.Part));

            Assert.Equal(new[] { "S", "M", "L" }, host.Part.Configurations.Select(config => config.Name));
            // The first size, S, is left active after the sync.
            Assert.Equal("S", host.Part.ActiveConfig.Name);
            for (int size = 0; size < 3; size++)
            {
                host.Part.ShowConfiguration2(bike.geometry.name[size]);
                Dictionary<string, double> values = host.Part.Variables();
                Assert.Equal(bike.geometry.reach[size], values["syn_reach"], 3);
                Assert.Equal(bike.geometry.stemLength[size], values["syn_stemLength"], 3);
                Assert.Equal(bike.geometry.hta[size], values["syn_hta"], 3);
                // Point values do not depend on size, so syn_p1_x is the same in every
                // configuration.
                Assert.Equal(bike.points[1, 0], values["syn_p1_x"], 3);
            }

            // the record of what each size holds lets the same sync skip every size
            host.Part.ShowConfiguration2("M");
            // The repeat runs with M active rather than S, and it still finds every size already
            // holding its values.
            equations.SetGeometry(bike, true, host.Part);
            Assert.Equal("Everything is already up to date, so nothing was written.", host.LastMessage);
        }

        [Fact]
        public void AChangedValueIsListedInTheClosingMessage()
        {
            EquationService equations = host.Equations();
            equations.SetGeometry(bike, false, host.Part);
            bike.geometry.reach[0] = 437.5f;
            bike.points[3, 1] = 161f;

            equations.SetGeometry(bike, false, host.Part);

            // Each changed variable is listed as name: old > new. Here syn_p3_y goes from 160.5 to
            // 161 and syn_reach from 430 to 437.5.
            Assert.Equal("Bike variables updated:\n\nsyn_p3_y: 160.5 > 161\nsyn_reach: 430 > 437.5", host.LastMessage);
            Assert.Equal(437.5, host.Part.Variables()["syn_reach"], 3);
        }

        [Fact]
        public void SetAtomicWritesOnlyTheChangedValues()
        {
            EquationService equations = host.Equations();
            equations.SetGeometry(bike, false, host.Part);
            string[] before = Texts();
            var changes = new BikeChanges
            {
                points = new[] { new BikeChanges.PointChange { key = "syn_p4_x", value = -190.25f } },
                geometry = new[] { new BikeChanges.GeoChange { key = "syn_stl", values = new[] { 410f, 440f, 470f } } },
            };

            Assert.True(equations.SetAtomic(changes, false, host.Part));

            string[] after = Texts();
            // With no sizes, only the first of the three stl values, 410, is written, and every
            // other equation keeps its text.
            Assert.Equal(new[] { "\"syn_p4_x\" = -190.25", "\"syn_stl\" = 410" },
                after.Where((text, i) => text != before[i]).ToArray());
            Assert.Equal(0, host.Part.NeedsRebuild2);
        }

        [Fact]
        public void SetAtomicRefusesAPartWhoseVariablesAreMissing()
        {
            // Empty change lists on a part with no equations: the missing-variable check refuses
            // before anything is written.
            var changes = new BikeChanges { points = new BikeChanges.PointChange[0], geometry = new BikeChanges.GeoChange[0] };

            Assert.False(host.Equations().SetAtomic(changes, false, host.Part));

            Assert.Equal("Variables are missing. Please sync all data before attempting an update.", host.LastMessage);
            Assert.Empty(host.Part.Equations);
        }

        /// <summary>
        /// Reads each equation's text as seen in the active configuration, in equation order, so
        /// runs can be compared index by index.
        /// </summary>
        private string[] Texts() => host.Part.Equations.Select(equation => equation.TextIn(host.Part.ActiveConfig)).ToArray();
    }
}
