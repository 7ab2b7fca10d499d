/*
 * Maps free-form car names or folder names to short manufacturer and class codes, and reads an
 * opponent's car model from its extra-info field or from game-specific data. Both lookups use one
 * scan routine that returns the code of the first keyword found in the input. The order of rows in
 * each table therefore decides which code wins when a name contains several keywords.
 */
using System;
using GameReaderCommon;

namespace DorriVio.Mapping
{
    /// <summary>
    /// Code derivation from iRacing car names and car-folder names.
    /// </summary>
    internal static class CarNameTable
    {
        /// <summary>
        /// The car model of an opponent: <code>opponent.CarModelExtraInfo</code> when set,
        /// otherwise <code>opponent.GameSpecificData["mVehicleModel"]</code> when that holds
        /// a non-empty string; null otherwise.
        /// </summary>
        internal static string? ModelOf(Opponent? o)
        {
            // A null opponent yields null rather than throwing.
            if (o == null) return null;
            var primary = o.CarModelExtraInfo;
            if (!string.IsNullOrEmpty(primary)) return primary;
            const string VehicleModelKey = "mVehicleModel";
            // The fallback entry is read only when the dictionary exists and its value is a
            // non-empty string; a value of any other type is treated like a missing key.
            if (o.GameSpecificData is not null &&
                o.GameSpecificData.TryGetValue(VehicleModelKey, out var raw) &&
                raw is string s && !string.IsNullOrEmpty(s))
                return s;
            return null;
        }

        /// <summary>
        /// First-match-wins substring scan against <paramref name="carNameOrPath"/>;
        /// covers both clean YAML shortnames (e.g. "mercedesampgt3") and underscore
        /// data-folder names (e.g. "gt501_2010_bmw_m3_gt2", "ferrari296"). Case-insensitive.
        /// </summary>
        internal static string? Manufacturer(string? carNameOrPath)
            => LookupFirstMatch(ManufacturerTable, carNameOrPath);

        /// <summary>
        /// Class code for a car name, found by the same first-match scan over the class table; null
        /// when the name is null, empty or contains no class keyword.
        /// </summary>
        internal static string? ClassNameFromCarName(string? carName)
            => LookupFirstMatch(ClassNameTable, carName);

        /// <summary>
        /// Scans rows in array order and returns the code of the first row whose keyword occurs
        /// anywhere in the input, ignoring case; for example "mercedesamgevogt3" hits "mercedes"
        /// before "amg" and gives "MER". Null or empty input returns null before the loop.
        /// </summary>
        private static string? LookupFirstMatch(Row[] table, string? haystack)
        {
            if (string.IsNullOrEmpty(haystack)) return null;
            for (int i = 0; i < table.Length; i++)
                if (haystack!.IndexOf(table[i].Keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    return table[i].Code;
            return null;
        }

        /// <summary>
        /// One keyword-to-code pair; both fields are set only in the constructor.
        /// </summary>
        private struct Row
        {
            public readonly string Keyword;
            public readonly string Code;
            public Row(string keyword, string code) { Keyword = keyword; Code = code; }
        }

        // Order matters: the first keyword found wins.
        private static readonly Row[] ManufacturerTable = new[]
        {
            new Row("bmw",         "BMW"),
            new Row("ferrari",     "FER"),
            new Row("porsche",     "POR"),
            new Row("mercedes",    "MER"),
            new Row("amg",         "MER"),
            new Row("audi",        "AUD"),
            new Row("lamborghini", "LAM"),
            new Row("mclaren",     "MCL"),
            new Row("aston",       "AMR"),
            new Row("corvette",    "CHE"),
            new Row("chevrolet",   "CHE"),
            new Row("ford",        "FOR"),
            new Row("acura",       "ACU"),
            new Row("cadillac",    "CAD"),
            new Row("toyota",      "TOY"),
            new Row("peugeot",     "PEU"),
            new Row("alpine",      "ALP"),
            new Row("dallara",     "DAL"),
            new Row("oreca",       "ORE"),
            new Row("ligier",      "LIG"),
            new Row("hyundai",     "HYU"),
            new Row("honda",       "HON"),
            new Row("nissan",      "NIS"),
            new Row("lexus",       "LEX"),
            new Row("glickenhaus", "GLI"),
            new Row("vanwall",     "VAN"),
            new Row("isotta",      "ISO"),
            new Row("lynk",        "LYN"),
            new Row("ginetta",     "GIN"),
            new Row("radical",     "RAD"),
            new Row("duqueine",    "DUQ"),
            new Row("genesis",     "GEN"),
        };

        /// <summary>
        /// Checked top to bottom like the manufacturer table, so GTP keywords are tried before all
        /// others. A name containing both "mx5" and "cup" gives "CUP". A name containing "oreca"
        /// gives "LMP2" unless an earlier GTP keyword also matches. Keywords match as substrings,
        /// so "963" matches any name containing those digits.
        /// </summary>
        private static readonly Row[] ClassNameTable = new[]
        {
            new Row("gtp",          "GTP"),
            new Row("lmdh",         "GTP"),
            new Row("arx-06",       "GTP"),
            new Row("963",          "GTP"),
            new Row("hypercar",     "GTP"),
            new Row("lmh",          "GTP"),
            new Row("m hybrid",     "GTP"),
            new Row("v-series",     "GTP"),
            new Row("499p",         "GTP"),
            new Row("lmp2",         "LMP2"),
            new Row("p217",         "LMP2"),
            new Row("oreca",        "LMP2"),
            new Row("lmp3",         "LMP3"),
            new Row("cup",          "CUP"),
            new Row("gt3",          "GT3"),
            new Row("gt4",          "GT4"),
            new Row("gte",          "GTE"),
            new Row("gtlm",         "GTE"),
            new Row("tcr",          "TCR"),
            new Row("mx-5",         "MX5"),
            new Row("mx5",          "MX5"),
        };
    }
}
