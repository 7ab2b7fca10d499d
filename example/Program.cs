// Plays SimHub's part, and only that: creates the PluginManager with a storage root, loads the
// plugin, feeds it a running race about 60 times a second, fires one mapped button and ends it.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using GameReaderCommon;
using SimHub.Plugins;

namespace DorriVio.Example
{
    /// <summary>
    /// Stands in for the host: one plugin instance is initialised, updated in a timed loop on a
    /// single mutable status object, and ended.
    /// </summary>
    internal static class Program
    {
        private const double LapS = 20;
        private const double RingRadiusM = 200;

        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: DorriVio.Example <storage folder> [seconds, default 30]");
                // Exit code 2 means no storage folder was given; a non-numeric seconds argument
                // makes int.Parse throw.
                return 2;
            }
            string folder = Path.GetFullPath(args[0]);
            int seconds = args.Length > 1 ? int.Parse(args[1]) : 30;
            Console.WriteLine("Storage folder: " + folder);

            // Settings are read from <folder>/PluginsData/DorriVio.json, as SimHub keeps them.
            var pm = new PluginManager { StorageRoot = folder };
            var plugin = new DorriVioPlugin();
            // Init runs before the first DataUpdate, with the same PluginManager later passed to
            // DataUpdate, TriggerAction and End.
            plugin.Init(pm);

            var player = new Opponent { Id = "player", Name = "Player", CarNumber = "7", CarClass = "GT3", IsPlayer = true, IsConnected = true };
            var rival = new Opponent { Id = "rival", Name = "Rival", CarNumber = "12", CarClass = "GT3", IsConnected = true };
            var nd = new StatusDataBase
            {
                TrackId = "example-ring", TrackName = "Example Ring", SessionTypeName = "Race",
                PlayerName = "Player", CarClass = "GT3", CarModel = "Example GT3", Gear = "4",
                MaxFuel = 100, TotalLaps = 30, OpponentsCount = 2,
            };
            // The list holds the same two objects the loop rewrites each tick, so no list is
            // rebuilt.
            nd.Opponents.Add(player);
            nd.Opponents.Add(rival);
            var data = new GameData { GameName = "AssettoCorsa", GameRunning = true, NewData = nd, SessionId = Guid.NewGuid() };

            var clock = Stopwatch.StartNew();
            bool buttonFired = false;
            for (long tick = 0; clock.Elapsed.TotalSeconds < seconds; tick++)
            {
                // The player starts just before the line, so the first crossing starts the track map.
                double t = clock.Elapsed.TotalSeconds;
                // Offsets: the player starts at 0.9 laps and crosses the line at t = 2 s. The
                // rival starts 0.05 laps ahead but is 2% slower, so the player catches it only
                // after about 51 s; a default 30 s run keeps the player second.
                double playerLaps = t / LapS + 0.9;
                double rivalLaps = t / (LapS * 1.02) + 0.95;
                double tp = playerLaps % 1;
                double angle = 2 * Math.PI * tp;

                nd.TrackPositionPercent = tp;
                // A circle of radius 200 m in the X/Z plane, with Y held at 0.
                nd.CarCoordinates = new[] { RingRadiusM * Math.Cos(angle), 0.0, RingRadiusM * Math.Sin(angle) };
                // One lap of 2π·200 ≈ 1256.6 m in 20 s is 62.8 m/s, about 226 km/h.
                nd.SpeedKmh = 2 * Math.PI * RingRadiusM / LapS * 3.6;
                nd.Rpms = 7000;
                nd.Throttle = 100;
                nd.CompletedLaps = (int)playerLaps;
                nd.CurrentLap = nd.CompletedLaps + 1;
                // Thirds of the lap give sectors 1 to 3; tp 0.5 gives 2.
                nd.CurrentSectorIndex = (int)(tp * 3) + 1;
                nd.Fuel = nd.MaxFuel - 2.5 * playerLaps;
                nd.CurrentLapTime = TimeSpan.FromSeconds(tp * LapS);
                nd.Position = playerLaps >= rivalLaps ? 1 : 2;

                player.Position = nd.Position;
                player.CurrentLap = nd.CurrentLap;
                player.TrackPositionPercent = tp;
                // Swaps 1 and 2 so both cars always hold distinct positions.
                rival.Position = 3 - nd.Position;
                rival.CurrentLap = (int)rivalLaps + 1;
                rival.TrackPositionPercent = rivalLaps % 1;

                plugin.DataUpdate(pm, ref data);

                if (!buttonFired && t >= 2)
                {
                    // The flag takes TriggerAction's result, so a false result means the action is
                    // tried again on the next tick.
                    buttonFired = pm.TriggerAction("NextPanel");
                }
                // About 60 updates a second, as SimHub calls DataUpdate.
                int sleepMs = (int)((tick + 1) * 1000 / 60 - clock.ElapsedMilliseconds);
                if (sleepMs > 0) Thread.Sleep(sleepMs);
            }

            plugin.End(pm);
            return 0;
        }
    }
}
