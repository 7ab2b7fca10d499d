using System;
using System.IO;
using System.Text;
using GameReaderCommon;
using Newtonsoft.Json;
using SimHub.Plugins;

namespace DorriVio
{
    /// <summary>
    /// Writes the game snapshot captured for the "DumpProperties" action to one JSON file, so the
    /// values a game reports can be read offline when mapping a new game or field.
    /// </summary>
    internal static class PropertyDump
    {
        /// <summary>
        /// Runs on a pool thread. True when the file was written; false after logging why not.
        /// A null snapshot (before the first tick) is written as null.
        /// </summary>
        internal static bool Write(PluginManager pm, GameData data, string pluginVersion, string path)
        {
            try
            {
                var dump = new
                {
                    plugin_version = pluginVersion,
                    utc = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
                    game = data == null ? null : new
                    {
                        name = data.GameName,
                        running = data.GameRunning,
                        paused = data.GamePaused,
                        session = data.NewData,
                    },
                };
                var settings = new JsonSerializerSettings
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                    // A game property whose getter throws is left out instead of losing the dump.
                    Error = (sender, e) => e.ErrorContext.Handled = true,
                };
                File.WriteAllText(path, JsonConvert.SerializeObject(dump, Formatting.Indented, settings), new UTF8Encoding(false));
                return true;
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Error("DorriVio: property dump to " + path + " failed: " + ex.Message);
                return false;
            }
        }
    }
}
