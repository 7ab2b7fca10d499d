using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace DorriVio.Mapping.Adapters
{
    /// <summary>
    /// iRacing driver licence classes, keyed by driver name.
    ///
    /// The licence is read from the session-data field `DriverInfo.Drivers[i].LicString` and paired with
    /// `DriverInfo.Drivers[i].UserName`. Both are found by reflection, so no compile-time game types are needed.
    ///
    /// NUMERIC ENCODING: rookie=0, D=1, C=2, B=3, A=4, Pro=5, Pro/WC=6.
    ///
    /// DUPLICATE NAMES → AMBIGUOUS:
    /// `_byName` is keyed by the display name, so two drivers sharing a name would otherwise be collapsed onto
    /// whichever driver's LicString was parsed last. When a name repeats with a DIFFERING parsed class it is recorded
    /// as AMBIGUOUS (a sentinel byte) and withheld by TryGet; a name repeating with the same class keeps that class.
    ///
    /// ABSENT LICENCE = OMISSION. A reflection miss clears the map and the caller draws nothing from it.
    /// </summary>
    internal sealed class IRacingLicences
    {
        /// <summary>Sentinel stored in <see cref="_byName"/> for a name that repeats with DIFFERING licence classes —
        /// genuinely ambiguous, so the licence is withheld. Never a real wire class: the valid range is 0..6.</summary>
        private const byte Ambiguous = 255;

        private readonly MemberReader _sessionData = new MemberReader("SessionData");
        private readonly MemberReader _driverInfo = new MemberReader("DriverInfo");
        private readonly MemberReader _drivers = new MemberReader("Drivers");
        private readonly MemberReader _userName = new MemberReader("UserName");
        private readonly MemberReader _licString = new MemberReader("LicString");

        /// <summary>Display name → wire licence class. Name matching is exact (ordinal).</summary>
        private readonly Dictionary<string, byte> _byName = new Dictionary<string, byte>(64, StringComparer.Ordinal);

        /// <summary>Number of parsed licence entries (distinct names; an ambiguous name counts once). 0 = nothing known.</summary>
        internal int Count { get { return _byName.Count; } }

        /// <summary>The licence class of a driver, by display name. Returns false for an unknown or AMBIGUOUS name —
        /// the caller must then draw (never guess) and the field stays omitted.</summary>
        internal bool TryGet(string name, out byte licClass)
        {
            licClass = 0;
            if (string.IsNullOrEmpty(name)) return false;
            // The Ambiguous check is what withholds duplicated names. Without it, 255 would leak
            // out as a class outside the 0..6 range.
            return _byName.TryGetValue(name, out licClass) && licClass != Ambiguous;
        }

        /// <summary>Read DriverInfo.Drivers (an enumerable of driver-info objects, each carrying UserName and
        /// LicString strings). <paramref name="driversList"/> is the Drivers array the caller already resolved.</summary>
        internal bool ReadDrivers(object driversList)
        {
            // Cleared first so that every call is a full snapshot. Drivers who left the session,
            // or an earlier ambiguity, never linger from a previous read.
            _byName.Clear();
            var list = driversList as IEnumerable;
            // A string is itself IEnumerable of chars, so without this guard a string value would
            // be walked as a driver list. The map is already cleared either way, so a false return
            // leaves nothing known.
            if (list == null || driversList is string) return false;
            foreach (var driver in list)
            {
                if (driver == null) continue;
                if (!_userName.TryRead(driver, out object nameObj)) continue;
                if (!_licString.TryRead(driver, out object licObj)) continue;
                // Checked after both reads because TryRead succeeds even when the member's value
                // is null. A null or non-string UserName would otherwise be used as a dictionary
                // key.
                if (!(nameObj is string name) || string.IsNullOrEmpty(name)) continue;
                if (TryParseLicClass(licObj as string, out byte licClass))
                {
                    // Duplicate-name collision guard: a repeat with the SAME class keeps it (harmless); a repeat with
                    // a DIFFERING class is marked AMBIGUOUS. Without this the second driver's read would silently
                    // overwrite the first, handing the wrong driver's licence to the car credited with the name.
                    if (_byName.TryGetValue(name, out byte existingClass) && existingClass != licClass)
                    {
                        // Once a name is marked ambiguous, it stays ambiguous for the rest of this
                        // read. A later driver with a real class always differs from 255, so the
                        // name can never be un-flagged back into a usable class.
                        _byName[name] = Ambiguous; // genuinely ambiguous — withheld by TryGet
                    }
                    else
                    {
                        _byName[name] = licClass;
                    }
                }
                // Unknown/absent LicString (or an unrecognised class) adds nothing: the field stays omitted.
            }
            return true;
        }

        /// <summary>Convenience: resolve DriverInfo.Drivers from the SessionData root and read it.</summary>
        internal bool ReadFromRawObject(object rawDataObject)
        {
            // The || chain short-circuits: a miss at any level skips the deeper reads. TryRead
            // also returns false on a null parent.
            if (!_sessionData.TryRead(rawDataObject, out object sessionData)
                || !_driverInfo.TryRead(sessionData, out object driverInfo)
                || !_drivers.TryRead(driverInfo, out object drivers))
            {
                // Cleared here as well as in ReadDrivers, so a failed resolve never leaves stale
                // classes that the caller might still draw from.
                _byName.Clear();
                return false;
            }
            return ReadDrivers(drivers);
        }

        /// <summary>Parse a licence string into the wire class. Matching uses the FIRST whitespace-delimited token,
        /// case-insensitive. Returns true for a recognised class (R/D/C/B/A/P, PRO, PWC, WC, PRO/WC, PRO-WC); an
        /// absent/empty/unknown string → false → the row stays omitted.</summary>
        internal static bool TryParseLicClass(string licString, out byte licClass)
        {
            licClass = 0;
            if (string.IsNullOrWhiteSpace(licString)) return false;

            // The class token is the first run of non-whitespace characters.
            int start = 0;
            while (start < licString.Length && char.IsWhiteSpace(licString[start])) start++;
            int end = start;
            while (end < licString.Length && !char.IsWhiteSpace(licString[end])) end++;
            // length is 0 only if the string were all whitespace, which the earlier check rules
            // out. The token never includes a trailing safety-rating part such as "3.50".
            int length = end - start;

            // A single-character token is matched by letter. For example, "c 2.45" reads class 2,
            // and "R" reads rookie 0 rather than an omission.
            if (length == 1)
            {
                switch (char.ToUpperInvariant(licString[start]))
                {
                    case 'D': licClass = 1; return true;
                    case 'C': licClass = 2; return true;
                    case 'B': licClass = 3; return true;
                    case 'A': licClass = 4; return true;
                    case 'P': licClass = 5; return true;   // a bare "P" (pro, without "-WC" noted) — defensive
                    case 'R': licClass = 0; return true;   // rookie — an explicit "R 3.50" reads as rookie, not omission
                    default:  return false;
                }
            }

            // "PRO" is tested as a whole token, so "PRO/WC" never stops here and reaches the
            // class-6 check below.
            if (TokenIs(licString, start, length, "PRO")) { licClass = 5; return true; }
            if (TokenIs(licString, start, length, "PWC") || TokenIs(licString, start, length, "WC")
                || TokenIs(licString, start, length, "PRO/WC") || TokenIs(licString, start, length, "PRO-WC")) { licClass = 6; return true; }
            return false;   // unknown class token — omission
        }

        /// <summary>True when the token of <paramref name="len"/> characters at <paramref name="start"/> equals
        /// <paramref name="upper"/>, ignoring case.</summary>
        private static bool TokenIs(string s, int start, int len, string upper)
        {
            // The length check comes first, so "PROX" does not match "PRO" by prefix. Only an
            // exact token of the same length compares equal.
            return len == upper.Length && string.Compare(s, start, upper, 0, len, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>Reads a named field or readable, non-indexed property by reflection, caching the lookup per type.</summary>
        private sealed class MemberReader
        {
            private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            private readonly string _name;
            private readonly Dictionary<Type, MemberInfo> _byType = new Dictionary<Type, MemberInfo>();

            internal MemberReader(string name)
            {
                _name = name;
            }

            internal bool TryRead(object target, out object value)
            {
                value = null;
                if (target == null) return false;

                Type type = target.GetType();
                // A lookup that fails is cached as null too. That type then returns false at once
                // on later reads instead of reflecting again.
                if (!_byType.TryGetValue(type, out MemberInfo member))
                {
                    // A field takes precedence over a property of the same name.
                    MemberInfo found = type.GetField(_name, Flags);
                    if (found == null) found = Property(type);
                    member = found;
                    // The cache is a plain Dictionary without locking, so one reader must not be
                    // driven from several threads at once.
                    _byType[type] = member;
                }

                // A field or property that holds null still returns true with a null value.
                // Callers must check the value itself, not only the return.
                if (member is FieldInfo field)
                {
                    value = field.GetValue(target);
                    return true;
                }
                if (member is PropertyInfo property)
                {
                    value = property.GetValue(target, null);
                    return true;
                }
                return false;
            }

            private PropertyInfo Property(Type type)
            {
                PropertyInfo property = type.GetProperty(_name, Flags);
                // An indexer would need arguments that GetValue(target, null) cannot supply, and a
                // write-only property cannot be read. Both count as absent.
                if (property == null || !property.CanRead || property.GetIndexParameters().Length != 0) return null;
                return property;
            }
        }
    }
}
