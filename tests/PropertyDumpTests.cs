/*
 * Checks PropertyDump.Write from the outside. One test writes a dump of a hand-built GameData to a
 * fresh temp file and reads the JSON back by key path. The other gives it a path inside folders
 * that do not exist and expects false plus exactly one log line naming that path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GameReaderCommon;
using Newtonsoft.Json.Linq;
using SimHub.Plugins;
using Xunit;

namespace DorriVio.Tests
{
    public class PropertyDumpTests
    {
        [Fact]
        public void DumpHoldsGameTrackAndOpponents()
        {
            var data = new GameData
            {
                GameName = "LMU", GameRunning = true,
                NewData = new StatusDataBase
                {
                    TrackName = "Spa",
                    Opponents = new List<Opponent> { new Opponent { Name = "Ann" }, new Opponent { Name = "Bob" } },
                },
            };
            // A GUID in the name keeps concurrent runs from sharing a file, and the finally block
            // deletes it even when an assertion fails.
            string path = Path.Combine(Path.GetTempPath(), "props-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                Assert.True(PropertyDump.Write(new PluginManager(), data, "1.2.3", path));
                var json = JObject.Parse(File.ReadAllText(path));
                Assert.Equal("1.2.3", (string)json["plugin_version"]);
                Assert.Equal("LMU", (string)json["game"]["name"]);
                Assert.Equal("Spa", (string)json["game"]["session"]["TrackName"]);
                Assert.Equal("Bob", (string)json["game"]["session"]["Opponents"][1]["Name"]);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void UnwritablePathReturnsFalseAndLogs()
        {
            // Nothing creates the random folder or the missing one below it, and the test expects
            // Write to report that with false rather than throw; the game data is null here as
            // well.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "missing", "p.json");
            using (var log = new LogCapture())
            {
                Assert.False(PropertyDump.Write(new PluginManager(), null, "1.2.3", path));
                Assert.Single(log.Messages("DorriVio: property dump to " + path));
            }
        }
    }
}
