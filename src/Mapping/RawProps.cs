/*
 * Reads a named property through the plugin manager and coerces whatever boxed value comes back
 * into a nullable double, int, bool or string, returning null when the value is missing or cannot
 * be converted; RawInt is built on RawDouble, while RawBool and RawString read the property
 * themselves.
 */
using System.Globalization;
using SimHub.Logging;
using SimHub.Plugins;
using GameReaderCommon;

namespace DorriVio.Mapping
{
    internal static class RawProps
    {
        public static double? RawDouble(PluginManager pm, string name)
        {
            object v = pm.GetPropertyValue(name);
            if (v == null) return null;
            if (v is double) return (double)v;
            if (v is float) return (float)v;
            if (v is int) return (int)v;
            if (v is long) return (long)v;
            if (v is bool) return ((bool)v) ? 1.0 : 0.0;
            double d;
            string s = v as string;
            // Strings parse with the invariant culture, so a dot is the decimal point on any machine.
            if (s != null && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            return null;
        }

        public static int? RawInt(PluginManager pm, string name)
        {
            double? d = RawDouble(pm, name);
            // The cast truncates toward zero, so 2.9 gives 2 and -2.9 gives -2.
            return d.HasValue ? (int?)d.Value : null;
        }

        public static bool? RawBool(PluginManager pm, string name)
        {
            object v = pm.GetPropertyValue(name);
            if (v == null) return null;
            if (v is bool) return (bool)v;
            if (v is double) return ((double)v) != 0.0;
            if (v is float) return ((float)v) != 0.0f;
            if (v is int) return ((int)v) != 0;
            if (v is long) return ((long)v) != 0L;
            string s = v as string;
            bool b;
            // Only text that bool.TryParse accepts, such as "True" or "false" in any case,
            // converts; a string like "1" gives null even though the number 1 would give true.
            if (s != null && bool.TryParse(s, out b)) return b;
            return null;
        }

        public static string RawString(PluginManager pm, string name)
        {
            object v = pm.GetPropertyValue(name);
            if (v == null) return null;
            string s = v as string;
            // Non-string values fall back to ToString, so numbers come out formatted by the
            // current culture.
            return s != null ? s : v.ToString();
        }
    }
}
