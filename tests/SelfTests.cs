/*
 * Runs each class's static SelfTest as its own xUnit case. A name-to-delegate table lists them,
 * All turns the table's keys into theory data, and SelfTestPasses looks up the delegate by that
 * name and asserts that it returns true. A failing check then shows up under its own name instead
 * of failing one shared test.
 */
using System;
using System.Collections.Generic;
using DorriVio.Mapping;
using DorriVio.Mapping.Adapters;
using DorriVio.Packets;
using DorriVio.Perf;
using DorriVio.Update;
using Xunit;

namespace DorriVio.Tests
{
    // Every SelfTest() in src/: those DorriVioPlugin.Init runs, then the others.
    public class SelfTests
    {
        /// <summary>
        /// The keys are only labels for test output and failure messages. Each value is a method
        /// group converted to Func&lt;bool&gt;, so any SelfTest that is not a parameterless static
        /// bool method will not compile here.
        /// </summary>
        private static readonly Dictionary<string, Func<bool>> Tests = new Dictionary<string, Func<bool>>
        {
            ["DeltaCalculator"] = DeltaCalculator.SelfTest,
            ["LeaderboardBuilder"] = LeaderboardBuilder.SelfTest,
            ["TrackMapPacket"] = TrackMapPacket.SelfTest,
            ["FuelStrategy"] = FuelStrategy.SelfTest,
            ["PitLaneRecorder"] = PitLaneRecorder.SelfTest,
            ["PitGeometry"] = PitGeometry.SelfTest,
            ["PitLossTracker"] = PitLossTracker.SelfTest,
            ["PitExitPredictor"] = PitExitPredictor.SelfTest,
            ["RefuelRateTracker"] = RefuelRateTracker.SelfTest,
            ["TyreSetTracker"] = TyreSetTracker.SelfTest,
            ["LmuAdapter"] = LmuAdapter.SelfTest,
            ["LmuRestSelfTest"] = LmuRestSelfTest.SelfTest,
            ["IRacingAdapter"] = IRacingAdapter.SelfTest,
            ["DurationHistogram"] = DurationHistogram.SelfTest,
            ["SemVer"] = SemVer.SelfTest,
            ["UpdateChecker"] = UpdateChecker.SelfTest,
            ["PerfLog"] = PerfLog.SelfTest,
            ["DataUpdateTimer"] = DataUpdateTimer.SelfTest,
            ["SettingsInput"] = SettingsInput.SelfTest,
            ["PitGeometryStore"] = PitGeometryStore.SelfTest,
            ["TrackMapStore"] = TrackMapStore.SelfTest,
            ["UpdateInstaller"] = UpdateInstaller.SelfTest,
            ["Protocol"] = Protocol.SelfTest,
        };

        public static IEnumerable<object[]> All()
        {
            // Only the name string goes into the theory data, not the delegate, so each case
            // carries a plain value that xUnit can display and that the test method resolves again
            // through the table.
            foreach (var name in Tests.Keys) yield return new object[] { name };
        }

        [Theory]
        [MemberData(nameof(All))]
        public void SelfTestPasses(string name)
        {
            Assert.True(Tests[name](), name + " self-test failed");
        }
    }
}
