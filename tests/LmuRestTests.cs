using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using DorriVio.Mapping;
using DorriVio.Packets;
using Xunit;

namespace DorriVio.Tests
{
    // The LMU REST job end to end: LmuRestPoller against stubs/lmu-rest served by
    // python3 -m http.server on 127.0.0.1, then the store read the way DorriVioPlugin reads it.
    public class LmuRestTests
    {
        private const int FillWaitMs = 10000;

        [Fact]
        public void StandInFeedsEveryConsumer()
        {
            var store = new LmuRestStore();
            using (var standIn = new StandInServer("lmu-rest"))
            using (var poller = new LmuRestPoller(store))
            {
                int port = standIn.Port;
                poller.SetActive(true, port);
                Assert.True(StandInServer.WaitFor(() => store.Estimate != null && store.GameState != null && store.PitMenu != null
                    && store.RepairAndRefuel != null && store.SessionInfo != null && store.Standings != null, FillWaitMs),
                    "the store was not filled from the stand-in");
                long now = LmuRestClock.NowMs;

                // Fuel ratio 0.90 gives 90 L against the game's 100 L tank, which then goes out beside it.
                float? capacity = LmuRestFuelCapacity.Resolve(store.PitMenu, now, 100f);
                Assert.Equal(90.0, capacity.Value, 3);
                Assert.Equal(100f, LmuRestFuelCapacity.TankIfDiffers(capacity, 100f));

                // 80 % energy at ratio 0.90 is 72 L; 27 L are in, so 45 L go in.
                var menu = new TelemetryPacket.PitMenuInfo();
                LmuRestPitMenu.Fill(store.PitMenu, store.RepairAndRefuel, now, 100f, menu);
                Assert.True(menu.Present);
                Assert.Equal(45.0, menu.FuelL.Value, 3);
                Assert.Equal(true, menu.FuelFill);
                Assert.Equal(80.0, menu.EnergyPct.Value, 3);
                Assert.Equal(0.9, menu.FuelRatio.Value, 3);
                Assert.Equal(new bool?[] { true, true, true, true }, menu.TyreChange);
                Assert.Equal("MEDIUM", menu.Compound);
                Assert.Equal(false, menu.TyresUsed);

                // Energy fills at 0.02 per s, 0.90 * 100 * 0.02 = 1.8 L/s, below the 2.0 L/s pump.
                // 45 L: fuel 45 / 2 + 1 + 1 = 24.5 s and energy 0.5 / 0.02 = 25 s run together,
                // the 12 s tyre change comes after them.
                Assert.Equal(1.8, LmuRestPitStop.EffectiveRateLps(store.RepairAndRefuel, store.PitMenu, now).Value, 3);
                LmuRestPitStop.Predict(store.RepairAndRefuel, store.PitMenu, now, menu.FuelL, out float? fuelS, out float? tyresS);
                Assert.Equal(25.0, fuelS.Value, 3);
                Assert.Equal(37.0, tyresS.Value, 3);

                var cars = new[]
                {
                    new CarInput { CarNumber = "7", CarClassRaw = "Hypercar", DriverName = "A. Leader" },
                    new CarInput { CarNumber = "51", CarClassRaw = "Hypercar", DriverName = "P. Player", IsPlayer = true },
                    new CarInput { CarNumber = "92", CarClassRaw = "LMGT3", DriverName = "G. Third" },
                };
                Assert.Equal(3, LmuRestJoin.Apply(store.Standings, now, cars, cars.Length));
                Assert.Equal(new int?[] { 1, 0, 2 }, cars.Select(c => c.RestPitStops));
                Assert.Equal(new int?[] { 0, 1, 0 }, cars.Select(c => c.RestPenalties));
                Assert.Equal(new LmuPitState?[] { LmuPitState.None, LmuPitState.Request, LmuPitState.Stopped },
                    cars.Select(c => c.RestPitState));
                Assert.Equal(new byte?[] { 0, 0, 0 }, cars.Select(c => c.RestFinishStatus));

                // The player's box at 3800 m of a 4000 m lap.
                Assert.Equal(0.95, LmuRestPitBox.ForTick(true, store, now).Value, 3);

                // REQUEST follows the game's 37 s estimate; a requested stop is no drive-through.
                var stop = new LmuRestStopEstimate();
                Assert.Equal(37.0, stop.Update(store, now, cars[1].RestPenalties, false).Value, 3);
                Assert.False(stop.IsDriveThrough);

                // Stopping empties the store, and no loop still running fills it again.
                poller.SetActive(false, port);
                AssertEmpty(store);
                Thread.Sleep(LmuRestEndpointHealth.FastIntervalMs + 500);
                AssertEmpty(store);
            }
        }

        [Fact]
        public void NothingListeningLeavesStoreEmptyAndSlowsEveryEndpoint()
        {
            int port = StandInServer.FreePort();
            using (var log = new LogCapture())
            {
                var store = new LmuRestStore();
                using (var poller = new LmuRestPoller(store))
                {
                    var clock = Stopwatch.StartNew();
                    poller.SetActive(true, port);
                    // Each endpoint reports the switch to the slow poll once, on its 10th failure
                    // in a row, nine fast cycles after the first.
                    Assert.True(StandInServer.WaitFor(() => Lost(log) == 6, 20000), "not every endpoint fell back to the slow poll");
                    Assert.True(clock.ElapsedMilliseconds >= (LmuRestEndpointHealth.FailuresBeforeSlow - 2) * LmuRestEndpointHealth.FastIntervalMs,
                        "fell back before " + LmuRestEndpointHealth.FailuresBeforeSlow + " fast failures");
                    AssertEmpty(store);
                }
            }
        }

        private static int Lost(LogCapture log)
        {
            return log.Messages("DorriVio: LMU REST /rest/").Count(m => m.Contains(" lost after "));
        }

        private static void AssertEmpty(LmuRestStore store)
        {
            Assert.Null(store.Estimate);
            Assert.Null(store.GameState);
            Assert.Null(store.PitMenu);
            Assert.Null(store.RepairAndRefuel);
            Assert.Null(store.SessionInfo);
            Assert.Null(store.Standings);
        }
    }
}
