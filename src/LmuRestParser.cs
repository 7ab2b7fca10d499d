using System;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorriVio
{
    /// <summary>
    /// The rF2RestPlugin's documents, parsed as data. Stateless; no SimHub types,
    /// so the whole file can be tested by feeding it text.
    /// </summary>
    internal static class LmuRestParser
    {
        /// <summary>
        /// UTF-8 without a byte order mark. The standings stream is read only through this
        /// encoding.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>
        /// The pit stop estimate: {"total": seconds, ...}.
        /// <para />
        /// Returns null for everything else: an empty body, a body that is not an
        /// object, or a missing, non-numeric, negative or non-finite "total".
        /// </summary>
        public static LmuPitstopEstimate ParseEstimate(string json, long atMs)
        {
            try
            {
                var o = ParseObject(json);
                if (o == null) return null;
                var t = o["total"];
                // A numeric string such as "12.5" is rejected, not converted.
                if (t == null || (t.Type != JTokenType.Integer && t.Type != JTokenType.Float)) return null;
                double total = (double)t;
                if (Double.IsNaN(total) || Double.IsInfinity(total) || total < 0) return null;
                return new LmuPitstopEstimate((float)total, atMs);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The game state: {"PitState": "NONE" | "REQUEST" | "ENTERING" | "SETUP" | "STOPPED" | "EXITING", ...}.
        /// A name not listed is <see cref="LmuPitState.Unknown"/>, never silence. Null is
        /// reserved for a body that is not this document.
        /// </summary>
        public static LmuGameState ParseGameState(string json, long atMs)
        {
            try
            {
                var o = ParseObject(json);
                if (o == null) return null;
                var t = o["PitState"];
                // A present PitState with an unknown name still gives a state, Unknown; only a
                // missing or non-string value gives null.
                if (t == null || t.Type != JTokenType.String) return null;
                return new LmuGameState(PitStateOf((string)t), atMs);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The pit menu's rows: the four tyre corners, FUEL RATIO, and VIRTUAL ENERGY,
        /// whose presence marks a virtual-energy car and whose CURRENT may be a
        /// percentage.
        /// <para />
        /// A row this document cannot read is simply not given; a body that is not
        /// an array is null.
        /// </summary>
        public static LmuPitMenu ParsePitMenu(string json, long atMs)
        {
            try
            {
                if (String.IsNullOrEmpty(json)) return null;
                var root = JToken.Parse(json) as JArray;
                if (root == null) return null;
                bool virtualEnergy = false;
                float? fuelRatio = null;
                float? energyPct = null;
                var change = new bool?[4];
                var compound = new string[4];
                var used = new bool?[4];
                // Rows are read in array order, so a repeated VIRTUAL ENERGY, FUEL RATIO or corner
                // row overwrites the earlier one.
                for (int i = 0; i < root.Count; i++)
                {
                    var row = root[i] as JObject;
                    if (row == null) continue;
                    var name = row["name"];
                    if (name == null || name.Type != JTokenType.String) continue;
                    string n = (string)name;
                    if (n == "VIRTUAL ENERGY:")
                    {
                        virtualEnergy = true;
                        energyPct = EnergyPctOf(row);
                        continue;
                    }
                    if (n == "FUEL RATIO:")
                    {
                        fuelRatio = RatioOf(row);
                        continue;
                    }
                    int corner = CornerOf(n);
                    if (corner < 0) continue;
                    ReadCorner(row, corner, change, compound, used);
                }
                // The corner arrays always have 4 slots, indexed FL, FR, RL, RR by CornerOf; a
                // corner with no readable row stays null.
                return new LmuPitMenu(virtualEnergy, fuelRatio, energyPct, change, compound, used, atMs);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The refuel and tyre timings: [pitStopTimes][times]{FuelFillRate,
        /// FuelInsert, FuelRemove, virtualEnergyFillRate, virtualEnergyInsert,
        /// virtualEnergyRemove, FourTireChange, TireTimeConcurrent, FuelTimeConcurrent,
        /// virtualEnergyTimeConcurrent} and [fuelInfo]{currentFuel, maxFuel, currentVirtualEnergy,
        /// maxVirtualEnergy}. Null for anything else — including a body with
        /// neither object.
        /// </summary>
        public static LmuRepairAndRefuel ParseRepairAndRefuel(string json, long atMs)
        {
            try
            {
                var o = ParseObject(json);
                if (o == null) return null;
                // pitStopTimes must be present before it is indexed; if it is a scalar, indexing
                // throws and the whole result is null.
                var times = o["pitStopTimes"] == null ? null : o["pitStopTimes"]["times"] as JObject;
                var fuel = o["fuelInfo"] as JObject;
                // With only one of the two objects present, every field from the missing one is
                // null.
                if (times == null && fuel == null) return null;
                return new LmuRepairAndRefuel(
                    Num(times, "FuelFillRate"), Num(times, "FuelInsert"), Num(times, "FuelRemove"), Flag(times, "FuelTimeConcurrent"),
                    Num(times, "virtualEnergyFillRate"), Num(times, "virtualEnergyInsert"), Num(times, "virtualEnergyRemove"), Flag(times, "virtualEnergyTimeConcurrent"),
                    Num(times, "FourTireChange"), Flag(times, "TireTimeConcurrent"),
                    Num(fuel, "currentFuel"), Num(fuel, "maxFuel"), Num(fuel, "currentVirtualEnergy"), Num(fuel, "maxVirtualEnergy"),
                    atMs);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The session info's lap length in metres. Null for anything but a positive,
        /// finite length.
        /// </summary>
        public static LmuSessionInfo ParseSessionInfo(string json, long atMs)
        {
            try
            {
                var o = ParseObject(json);
                if (o == null) return null;
                double? metres = Num(o, "lapDistance");
                // NaN and infinity are already null from Num, so only zero needs rejecting here.
                if (metres == null || metres.Value <= 0) return null;
                return new LmuSessionInfo((float)metres.Value, atMs);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The standings: an array of car objects, <b>streamed</b> off the response
        /// body rather than loaded whole. Null when the body is not an array or
        /// no row has "player": true. The player's pit lap distance is optional.
        /// </summary>
        public static LmuStandings ParseStandings(Stream body, long atMs)
        {
            try
            {
                if (body == null) return null;
                // leaveOpen lets the caller keep ownership of the response stream and dispose it.
                using (var reader = new StreamReader(body, Utf8, false, 4096, leaveOpen: true))
                using (var r = new JsonTextReader(reader))
                {
                    // Property names of this document form a small fixed vocabulary
                    // repeated on every row — interning them spares a string
                    // allocation per name per row.
                    r.PropertyNameTable = new InterningNameTable();
                    if (!r.Read() || r.TokenType != JsonToken.StartArray) return null;
                    var cars = new System.Collections.Generic.List<LmuRestCar>(64);
                    int playerIndex = -1;
                    float? playerPitLapDistance = null;
                    bool inPlayer = false;
                    double? pitLapDistance = null;
                    string carNumber = null, carClass = null, driverName = null;
                    int? pitstops = null, penalties = null;
                    LmuPitState? pitState = null;
                    byte? finishStatus = null;
                    while (r.Read())
                    {
                        var token = r.TokenType;
                        // Depth 1 is a car object directly inside the root array. Resetting here
                        // keeps one row's fields from leaking into the next row.
                        if (token == JsonToken.StartObject && r.Depth == 1)
                        {
                            inPlayer = false;
                            pitLapDistance = null;
                            carNumber = null;
                            carClass = null;
                            driverName = null;
                            pitstops = null;
                            penalties = null;
                            pitState = null;
                            finishStatus = null;
                        }
                        else if (token == JsonToken.PropertyName && r.Depth == 2)
                        {
                            var name = (string)r.Value;
                            if (name == "player")
                            {
                                // A scalar that is not a boolean is already consumed by Read; a
                                // container has to be skipped whole, or its contents would be
                                // parsed as row fields.
                                if (r.Read() && r.TokenType == JsonToken.Boolean) inPlayer = (bool)r.Value; else SkipIfContainer(r);
                            }
                            else if (name == "pitLapDistance")
                            {
                                if (r.Read() && (r.TokenType == JsonToken.Integer || r.TokenType == JsonToken.Float))
                                {
                                    double metres = Convert.ToDouble(r.Value, CultureInfo.InvariantCulture);
                                    pitLapDistance = !Double.IsNaN(metres) && !Double.IsInfinity(metres) && metres > 0
                                        ? metres : (double?)null;
                                }
                                else SkipIfContainer(r);
                            }
                            else if (name == "carNumber")
                            {
                                carNumber = ReadString(r);
                            }
                            else if (name == "carClass")
                            {
                                carClass = ReadString(r);
                            }
                            else if (name == "driverName")
                            {
                                driverName = ReadString(r);
                            }
                            else if (name == "pitstops")
                            {
                                pitstops = ReadCount(r);
                            }
                            else if (name == "penalties")
                            {
                                penalties = ReadCount(r);
                            }
                            else if (name == "pitState")
                            {
                                var state = ReadString(r);
                                pitState = state != null ? (LmuPitState?)PitStateOf(state) : null;
                            }
                            else if (name == "finishStatus")
                            {
                                finishStatus = FinishStatusOf(ReadString(r));
                            }
                        }
                        else if (token == JsonToken.EndObject && r.Depth == 1)
                        {
                            // Only the first row marked as player counts; later ones are added as
                            // ordinary rows.
                            if (inPlayer && playerIndex < 0)
                            {
                                playerIndex = cars.Count;
                                playerPitLapDistance = pitLapDistance != null ? (float?)(float)pitLapDistance.Value : null;
                            }
                            cars.Add(new LmuRestCar(inPlayer, carNumber, carClass, driverName,
                                pitstops, penalties, pitState, finishStatus));
                        }
                        else if (token == JsonToken.EndArray && r.Depth == 0)
                        {
                            // Anything after the closing bracket of the array is never read.
                            break;
                        }
                    }
                    // A body that ends before the array closes still returns the rows read so far,
                    // provided a player row was seen.
                    return playerIndex >= 0 ? new LmuStandings(playerPitLapDistance, cars.ToArray(), playerIndex, atMs) : null;
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>Containers are skipped whole; scalars are already consumed.</summary>
        private static void SkipIfContainer(JsonTextReader r)
        {
            if (r.TokenType == JsonToken.StartObject || r.TokenType == JsonToken.StartArray)
            {
                r.Skip();
            }
        }

        /// <summary>
        /// A string scalar's value, or null for null, a number or any other type.
        /// </summary>
        private static string ReadString(JsonTextReader r)
        {
            if (r.Read() && r.TokenType == JsonToken.String)
            {
                return (string)r.Value;
            }
            SkipIfContainer(r);
            return null;
        }

        /// <summary>
        /// A count's value, or null for anything that is not one: boolean, string,
        /// fraction, NaN, infinity, negative, or above 100000.
        /// </summary>
        private static int? ReadCount(JsonTextReader r)
        {
            // Floats are accepted as long as they are whole, so 3.0 counts as 3 but 2.5 is null.
            // The 100000 cap keeps the cast to int in range.
            if (r.Read() && (r.TokenType == JsonToken.Integer || r.TokenType == JsonToken.Float))
            {
                double counted = Convert.ToDouble(r.Value, CultureInfo.InvariantCulture);
                if (!Double.IsNaN(counted) && !Double.IsInfinity(counted)
                    && counted >= 0 && counted <= 100000 && counted == Math.Floor(counted))
                {
                    return (int)counted;
                }
                return null;
            }
            SkipIfContainer(r);
            return null;
        }

        /// <summary>The selected tyre entry's text that marks an invalid choice.</summary>
        internal const string InvalidTyreText = "INVALID";

        /// <summary>
        /// The corner number a settings row stands for, or -1 for every other row.
        /// </summary>
        internal static int CornerOf(string rowName)
        {
            switch (rowName)
            {
                case "FL TIRE:": return 0;
                case "FR TIRE:": return 1;
                case "RL TIRE:": return 2;
                case "RR TIRE:": return 3;
                default: return -1;
            }
        }

        /// <summary>
        /// CURRENT for one corner: index 0 is no change; any other index is a change,
        /// with the entry's compound and used flag when it carries them. An
        /// unreadable row or an "INVALID" entry leaves the corner unknown.
        /// </summary>
        private static void ReadCorner(JObject row, int corner, bool?[] change, string[] compound, bool?[] used)
        {
            int index;
            var selected = CurrentSetting(row, out index);
            // A missing or out-of-range currentSetting leaves change, compound and used all
            // unknown.
            if (index < 0) return;
            if (index == 0)
            {
                change[corner] = false;
                return;
            }
            // An index outside 0 whose entry is not an object is still a change, with compound and
            // used left unknown.
            if (selected == null)
            {
                change[corner] = true;
                return;
            }
            // An INVALID entry leaves the corner unknown.
            var text = selected["text"];
            if (text != null && text.Type == JTokenType.String
                && String.Equals(((string)text).Trim(), InvalidTyreText, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            change[corner] = true;
            var type = selected["type"];
            // A non-string type leaves the compound null even though the change is known.
            compound[corner] = type != null && type.Type == JTokenType.String ? LmuRestPitMenu.CompoundCode((string)type) : null;
            var isUsed = selected["isUsed"];
            used[corner] = isUsed != null && isUsed.Type == JTokenType.Boolean ? (bool?)isUsed : null;
        }

        /// <summary>
        /// VIRTUAL ENERGY's CURRENT as a percentage, or null when the selected text is
        /// not a number followed by '%' in the range 0 to 100.
        /// </summary>
        private static float? EnergyPctOf(JObject row)
        {
            int index;
            var selected = CurrentSetting(row, out index);
            var text = selected == null ? null : selected["text"];
            if (text == null || text.Type != JTokenType.String) return null;
            string t = ((string)text).Trim();
            int percent = t.IndexOf('%');
            // A percent sign at the start, or none at all, has no number before it, so both give
            // null.
            if (percent <= 0) return null;
            // Decimal comma accepted the way the ratio accepts it.
            double pct;
            // The comma is replaced before parsing, so "87,5%" reads as 87.5. Infinity is excluded
            // by the 0 to 100 range.
            if (!Double.TryParse(t.Substring(0, percent).Trim().Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out pct)
                || Double.IsNaN(pct) || pct < 0 || pct > 100)
            {
                return null;
            }
            return (float)pct;
        }

        /// <summary>
        /// FUEL RATIO's selected value, or null when it is not a positive, finite number.
        /// </summary>
        private static float? RatioOf(JObject row)
        {
            int index;
            var selected = CurrentSetting(row, out index);
            var text = selected == null ? null : selected["text"];
            if (text == null || text.Type != JTokenType.String) return null;
            double ratio;
            // "0,85" and "0.85" both give 0.85; zero and negative ratios are null.
            if (!Double.TryParse(((string)text).Trim().Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out ratio)
                || Double.IsNaN(ratio) || Double.IsInfinity(ratio) || ratio <= 0)
            {
                return null;
            }
            return (float)ratio;
        }

        /// <summary>
        /// A row's "currentSetting" resolved into its "settings" entry, or null;
        /// <paramref name="index"/> is -1 when the index is missing or out of range.
        /// </summary>
        private static JObject CurrentSetting(JObject row, out int index)
        {
            index = -1;
            var current = row["currentSetting"];
            var settings = row["settings"] as JArray;
            // An index stored as a float or a string counts as missing.
            if (current == null || current.Type != JTokenType.Integer || settings == null) return null;
            long i = (long)current;
            if (i < 0 || i >= settings.Count) return null;
            index = (int)i;
            return settings[index] as JObject;
        }
        private static double? Num(JObject o, string name)
        {
            var t = o == null ? null : o[name];
            if (t == null || (t.Type != JTokenType.Integer && t.Type != JTokenType.Float)) return null;
            double v = (double)t;
            // Negative values count as missing, like NaN and infinity.
            return !Double.IsNaN(v) && !Double.IsInfinity(v) && v >= 0 ? (double?)v : null;
        }

        /// <summary>A bool, or any non-negative number — 0 is false either way the file spells it.</summary>
        private static bool? Flag(JObject o, string name)
        {
            var t = o == null ? null : o[name];
            if (t == null) return null;
            if (t.Type == JTokenType.Boolean) return (bool)t;
            // A negative number, or a value that is neither a boolean nor a number, gives null
            // rather than false.
            double? v = Num(o, name);
            return v == null ? (bool?)null : v.Value != 0;
        }

        /// <summary>
        /// The pit state names the game prints. Everything else is "unknown,
        /// no claim", never a guess.
        /// </summary>
        internal static LmuPitState PitStateOf(string name)
        {
            switch (name)
            {
                case "NONE": return LmuPitState.None;
                case "REQUEST": return LmuPitState.Request;
                case "ENTERING": return LmuPitState.Entering;
                case "SETUP": return LmuPitState.Setup;
                case "STOPPED": return LmuPitState.Stopped;
                case "EXITING": return LmuPitState.Exiting;
                default: return LmuPitState.Unknown;
            }
        }

        /// <summary>rF2Finished, ordinal for ordinal; null for any other name.</summary>
        internal static byte? FinishStatusOf(string name)
        {
            switch (name)
            {
                // The ordinals are part of the meaning: a consumer reading 0 to 3 relies on this
                // exact order.
                case "FSTAT_NONE": return 0;
                case "FSTAT_FINISHED": return 1;
                case "FSTAT_DNF": return 2;
                case "FSTAT_DQ": return 3;
                default: return null;
            }
        }

        /// <returns>The document's object, or null when it is empty or not an object.</returns>
        private static JObject ParseObject(string json)
        {
            if (String.IsNullOrEmpty(json)) return null;
            // Malformed JSON throws here; every public caller catches it and returns null.
            return JToken.Parse(json) as JObject;
        }

        /// <summary>
        /// Interns repeated property names — the documents' vocabulary is small and
        /// fixed, and every reused string is one allocation less.
        /// </summary>
        private sealed class InterningNameTable : JsonNameTable
        {
            private readonly System.Collections.Generic.Dictionary<int, string[]> _byHash =
                new System.Collections.Generic.Dictionary<int, string[]>();

            public override string Get(char[] key, int start, int length)
            {
                if (length == 0) return String.Empty;
                // Different names can share a hash, so each bucket keeps every distinct string and
                // compares them character by character.
                int hash = length;
                // The hash may overflow; in the project's default unchecked context it wraps,
                // which is harmless for a bucket key.
                for (int k = 0; k < length; k++) hash = hash * 31 + key[start + k];
                string[] bucket;
                if (_byHash.TryGetValue(hash, out bucket))
                {
                    for (int i = 0; i < bucket.Length; i++)
                    {
                        var s = bucket[i];
                        if (s.Length == length && Same(s, key, start, length)) return s;
                    }
                    // A new name is added by copying the bucket with one more slot, so buckets
                    // only grow, which fits a small, fixed vocabulary.
                    var grown = new string[bucket.Length + 1];
                    Array.Copy(bucket, grown, bucket.Length);
                    grown[bucket.Length] = new String(key, start, length);
                    _byHash[hash] = grown;
                    return grown[bucket.Length];
                }
                var made = new String(key, start, length);
                _byHash[hash] = new[] { made };
                return made;
            }

            private static bool Same(string s, char[] key, int start, int length)
            {
                for (int i = 0; i < length; i++) if (s[i] != key[start + i]) return false;
                return true;
            }
        }
    }
}
