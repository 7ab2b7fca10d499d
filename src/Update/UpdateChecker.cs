using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SimHub.Logging;

namespace DorriVio.Update
{
    /// <summary>
    /// Conservative SemVer 2.0 parser and comparator following the grammar of
    /// semver.org, section 2. A version is only produced for text that matches
    /// the grammar exactly: parsing never throws, and unreadable input yields
    /// false so that update entry points deny by default.
    /// </summary>
    internal struct SemVer
    {
        /// <summary>
        /// Capturing, so the three core numbers land in groups 1 to 3. With no leading zeros
        /// allowed, "01.0.0" fails.
        /// </summary>
        private const string NUMERIC = "(0|[1-9][0-9]*)";
        /// <summary>
        /// Non-capturing, so the whole pre-release part stays group 4. A purely numeric identifier
        /// may not have a leading zero, but one with a letter or hyphen may: "01" fails, while
        /// "01a" and "-1" pass.
        /// </summary>
        private const string IDENTIFIER = "(?:0|[1-9][0-9]*|[0-9]*[A-Za-z-][0-9A-Za-z-]*)";

        /// <summary>
        /// semver.org section 2. Build metadata matches but is ignored by
        /// comparison.
        /// </summary>
        private static readonly Regex Pattern = new Regex(
            "^" + NUMERIC + @"\." + NUMERIC + @"\." + NUMERIC +
            @"(?:-(" + IDENTIFIER + @"(?:\." + IDENTIFIER + @")*))?" +
            @"(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?\z",
            RegexOptions.CultureInvariant);

        // A match has exactly three decimal core identifiers and no empty
        // pre-release identifier.
        private string[] _core;
        /// <summary>
        /// Compare needs both arrays set, and only a successful TryParse sets them. On
        /// default(SemVer) they are null.
        /// </summary>
        private string[] _pre;

        public static bool TryParse(string text, out SemVer version)
        {
            // Reset first, so a false result never carries a partly filled version.
            version = default(SemVer);
            if (text == null)
            {
                return false;
            }
            // The pattern ends in \z rather than $, so a trailing newline fails. $ would accept
            // "1.0.0\n".
            Match m = Pattern.Match(text);
            if (!m.Success)
            {
                return false;
            }

            // Group numbers depend on NUMERIC capturing and IDENTIFIER not capturing. An extra
            // capture would shift group 4.
            version._core = new[] { m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value };
            // The grammar forbids empty identifiers, so Split yields none. With no pre-release
            // this is an empty array, not null, which Compare relies on.
            version._pre = m.Groups[4].Success ? m.Groups[4].Value.Split('.') : new string[0];
            return true;
        }

        /// <summary>Order per semver.org: >0 when a is newer, 0 when equal.</summary>
        public static int Compare(SemVer a, SemVer b)
        {
            // The core decides first. Pre-release only matters when all three numbers are equal,
            // so 1.0.1-alpha is newer than 1.0.0.
            for (int i = 0; i < 3; i++)
            {
                int c = CompareNumeric(a._core[i], b._core[i]);
                if (c != 0)
                {
                    return c;
                }
            }

            bool apre = a._pre.Length > 0;
            bool bpre = b._pre.Length > 0;
            if (apre || bpre)
            {
                // A pre-release has lower precedence than a normal version.
                if (apre != bpre)
                {
                    return apre ? -1 : 1;
                }
                int n = Math.Min(a._pre.Length, b._pre.Length);
                for (int i = 0; i < n; i++)
                {
                    int c = CompareIdentifier(a._pre[i], b._pre[i]);
                    if (c != 0)
                    {
                        return c;
                    }
                }
                // Every shared identifier was equal, so the longer list is newer: 1.0.0-beta.1
                // over 1.0.0-beta.
                return a._pre.Length.CompareTo(b._pre.Length);
            }
            return 0;
        }

        /// <summary>
        /// Only called with identifiers from a successful match, which are never empty.
        /// </summary>
        private static bool IsNumeric(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] < '0' || s[i] > '9')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Compares two decimal identifiers of the semver.org grammar without
        /// integer conversion, so arbitrarily large numbers stay comparable:
        /// the grammar allows no leading zeros, so a longer identifier is the
        /// larger one and an equal-width compare is the numeric compare.
        /// </summary>
        private static int CompareNumeric(string a, string b)
        {
            // For example, "10" against "9": length 2 beats length 1. "19" against "20" has equal
            // width and is settled ordinally.
            if (a.Length != b.Length)
            {
                return a.Length < b.Length ? -1 : 1;
            }
            int c = string.CompareOrdinal(a, b);
            return c < 0 ? -1 : (c > 0 ? 1 : 0);
        }

        private static int CompareIdentifier(string a, string b)
        {
            bool an = IsNumeric(a);
            bool bn = IsNumeric(b);
            if (an && bn)
            {
                return CompareNumeric(a, b);
            }
            // A numeric identifier is lower than an alphanumeric one: "1" sorts before "a".
            if (an != bn)
            {
                return an ? -1 : 1;
            }
            // ASCII order, with uppercase before lowercase: "Beta" sorts before "alpha".
            int c = string.CompareOrdinal(a, b);
            return c < 0 ? -1 : (c > 0 ? 1 : 0);
        }

        /// <summary>
        /// Internal self-test: pins ordering, build metadata handling and the
        /// rejection of malformed input.
        /// </summary>
        public static bool SelfTest()
        {
            // Pre-release is lower than its release, and equal-core ordering.
            string[][] less = new[] {
                new[] { "1.0.0-beta", "1.0.0" },
                new[] { "1.0.0-beta", "1.0.0-beta.1" },
                new[] { "1.0.0-beta.1", "1.0.0-beta.2" },
                new[] { "1.0.0-alpha.9", "1.0.0-alpha.10" },
                new[] { "1.0.0-1", "1.0.0-a" },
                new[] { "1.0.0", "1.0.1" },
                new[] { "1.9.0", "1.10.0" },
                new[] { "1.0.0", "2.0.0" },
                new[] { "0.9.9", "1.0.0" },
            };
            foreach (string[] pair in less)
            {
                SemVer a, b;
                if (!SemVer.TryParse(pair[0], out a) || !SemVer.TryParse(pair[1], out b))
                {
                    return false;
                }
                // Both directions are checked, so a comparison that is not antisymmetric also
                // fails.
                if (SemVer.Compare(a, b) >= 0 || SemVer.Compare(b, a) <= 0)
                {
                    return false;
                }
            }

            // Build metadata never decides comparison.
            SemVer m, n;
            if (!SemVer.TryParse("1.0.0+abc", out m) || !SemVer.TryParse("1.0.0+def", out n)
                || SemVer.Compare(m, n) != 0 || !SemVer.TryParse("1.0.0-beta+sha.5", out m)
                || !SemVer.TryParse("1.0.0-beta", out n) || SemVer.Compare(m, n) != 0)
            {
                return false;
            }
            // Beyond int64 on both sides: decimal identifiers stay ordered.
            if (!SemVer.TryParse("99999999999999999999.0.0", out m) || !SemVer.TryParse("99999999999999999998.0.0", out n)
                || SemVer.Compare(m, n) <= 0)
            {
                return false;
            }

            // Everything else is denied by default.
            string[] bad = new string[] { "1.0", "v1.0.0", "1", "", " 1.0.0", "1.0.0 ", "01.0.0",
                "1.0.0-", "1.0.0-01", "1.0.0-a..b", "1.0.0+", "1.0.0\n", "1.0.0-beta\n", null };
            // Null, surrounding whitespace and a trailing newline must all return false.
            foreach (string text in bad)
            {
                if (SemVer.TryParse(text, out m))
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// A validated release announcement. Only ever constructed through
    /// <see cref="UpdateChecker.Parse"/>, which enforces the latest.json
    /// contract and the SemVer relation before any value exists.
    /// </summary>
    internal sealed class LatestRelease
    {
        public readonly string Version;
        public readonly string File;
        public readonly string Url;
        public readonly string Sha256;
        public readonly long Size;
        public readonly string Notes;

        public LatestRelease(string version, string file, string url, string sha256, long size, string notes)
        {
            Version = version;
            File = file;
            Url = url;
            Sha256 = sha256;
            Size = size;
            Notes = notes;
        }
    }

    /// <summary>
    /// Reads the update announcement and judges it against the installed
    /// version. Deny by default: unreadable input, unreadable versions, a
    /// release that is not newer, an oversized value, an invalid file name,
    /// url or size, and a non-installer artifact all yield "no update".
    /// </summary>
    internal static class UpdateChecker
    {
        public const string DefaultOrigin = "https://updates.example";
        public const string LatestPath = "/plugin/latest.json";
        public const string OverrideEnvVar = "RALLAREN_UPDATE_URL";

        /// <summary>
        /// File is one plain base name with an installer, library or archive
        /// extension.
        /// </summary>
        private static readonly Regex FilePattern = new Regex(
            @"^[A-Za-z0-9][A-Za-z0-9._-]{0,127}\.(exe|dll|zip)\z", RegexOptions.CultureInvariant);
        private static readonly Regex Sha256Pattern = new Regex(
            @"^[0-9a-f]{64}\z", RegexOptions.CultureInvariant);

        /// <summary>
        /// Defence in depth for a syntactically valid but absurd announcement:
        /// 200 MB keeps a bogus size from stalling the download or the prompt.
        /// </summary>
        private const long MaxSize = 200L * 1024 * 1024;
        private const int MaxNotes = 500;
        private const int MaxJsonBytes = 64 * 1024;

        /// <summary>
        /// Set once <see cref="EnsureTls"/> has run.
        /// </summary>
        private static int _tlsDone;

        public static string OverrideUrl
        {
            get
            {
                // Read on every access, so LatestUrl and BaseOrigin each see the variable as it is
                // at that moment.
                string value = Environment.GetEnvironmentVariable(OverrideEnvVar);
                if (string.IsNullOrWhiteSpace(value))
                {
                    return null;
                }
                Uri uri;
                // Test hook only: anything that is not a plain http(s) URL is
                // ignored, so the endpoint can never be pointed at a file://
                // path or some other scheme through this variable.
                if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out uri)
                    || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
                {
                    return null;
                }
                return value.Trim();
            }
        }

        public static string LatestUrl
        {
            get { return OverrideUrl ?? (DefaultOrigin + LatestPath); }
        }

        /// <summary>
        /// Origin the installer is downloaded from: the test endpoint's origin
        /// when overridden, the production origin otherwise.
        /// </summary>
        public static string BaseOrigin
        {
            get
            {
                string over = OverrideUrl;
                return over == null ? DefaultOrigin : new Uri(over).GetLeftPart(UriPartial.Authority);
            }
        }

        /// <summary>
        /// Runs once per process, on the worker thread right before the first
        /// request: adds TLS 1.2 to the process-wide protocol set unless the
        /// system default is in use or TLS 1.2 is already enabled. Only
        /// upgrades, never downgrades.
        /// </summary>
        public static void EnsureTls()
        {
            // Exchange lets only the first caller run the body, even when a check and an install
            // start together.
            if (Interlocked.Exchange(ref _tlsDone, 1) != 0)
            {
                return;
            }
            SecurityProtocolType p = ServicePointManager.SecurityProtocol;
            // SystemDefault is left to the OS. OR-ing in Tls12 keeps every protocol the process
            // already enabled.
            if (p != SecurityProtocolType.SystemDefault && (p & SecurityProtocolType.Tls12) == 0)
            {
                ServicePointManager.SecurityProtocol = p | SecurityProtocolType.Tls12;
            }
        }

        /// <summary>
        /// Validates one announcement against the latest.json contract, then
        /// judges it against the installed version. Nothing is built unless
        /// every check passes: this is the single gate between a network
        /// response and any UI.
        /// </summary>
        public static LatestRelease Parse(string json, string installedVersion, out string reason)
        {
            reason = null;
            JObject root;
            try
            {
                // Null is read as empty text, which the self-test requires to be rejected with a
                // reason.
                using (JsonTextReader reader = new JsonTextReader(new StringReader(json ?? "")))
                {
                    // Keep every date-looking scalar as a plain string so the
                    // field check below sees exactly what the server wrote.
                    reader.DateParseHandling = DateParseHandling.None;
                    // "as JObject" turns an array or scalar root into null, which is reported
                    // below.
                    root = JToken.ReadFrom(reader) as JObject;
                }
            }
            catch (Exception)
            {
                reason = "unreadable JSON";
                return null;
            }
            if (root == null)
            {
                reason = "not a JSON object";
                return null;
            }

            // ReadString accepts only JSON strings, so a number or null in these fields counts as
            // missing.
            string verText = ReadString(root, "version");
            string fileText = ReadString(root, "file");
            string urlText = ReadString(root, "url");
            string sha = ReadString(root, "sha256");
            if (verText == null || fileText == null || urlText == null || sha == null)
            {
                reason = "missing or non-string field";
                return null;
            }

            SemVer latest;
            if (!SemVer.TryParse(verText, out latest))
            {
                reason = "unreadable version";
                return null;
            }

            // Only the text before the first '+' is parsed, so an installed build suffix never has
            // to fit the grammar: "0.9.0+abc123" becomes "0.9.0".
            string installedText = installedVersion ?? "";
            int plus = installedText.IndexOf('+');
            if (plus >= 0)
            {
                installedText = installedText.Substring(0, plus);
            }
            SemVer installed;
            if (!SemVer.TryParse(installedText, out installed))
            {
                reason = "unreadable installed version";
                return null;
            }
            // Judged before the field checks, so an announcement that is not newer reports
            // "already up to date" whatever else is wrong with it. Versions differing only in
            // build metadata count as equal and are denied.
            if (SemVer.Compare(latest, installed) <= 0)
            {
                reason = "already up to date";
                return null;
            }

            // Checked in order: file, url, sha256, size, installer type, then notes.
            if (!FilePattern.IsMatch(fileText) || fileText.Contains(".."))
            {
                reason = "invalid file name";
                return null;
            }
            // Only two exact spellings pass: "/plugin/" plus the file name, or DefaultOrigin plus
            // that path. The full form is checked against DefaultOrigin even when the endpoint is
            // overridden.
            string expectedPath = "/plugin/" + fileText;
            if (!string.Equals(urlText, expectedPath, StringComparison.Ordinal)
                && !string.Equals(urlText, DefaultOrigin + expectedPath, StringComparison.Ordinal))
            {
                reason = "url does not match the contract";
                return null;
            }
            // Lowercase only, matching the hex that UpdateInstaller.Hash produces and compares
            // ordinally.
            if (!Sha256Pattern.IsMatch(sha))
            {
                reason = "invalid sha256";
                return null;
            }
            JToken sizeToken;
            // A quoted number is a String token and 1.5 is a Float token, so both fail here.
            if (!root.TryGetValue("size", out sizeToken) || sizeToken.Type != JTokenType.Integer)
            {
                reason = "size is not an integer";
                return null;
            }
            long size;
            try
            {
                size = sizeToken.Value<long>();
            }
            catch (Exception)
            {
                // Integral literals beyond long.MaxValue are read as JTokenType.Integer.
                reason = "size out of range";
                return null;
            }
            // The accepted range is 1 to 209,715,200 bytes. A positive size also keeps the
            // installer's percent division from dividing by zero.
            if (size <= 0 || size > MaxSize)
            {
                reason = "size out of range";
                return null;
            }
            // Only an installer (.exe) is offered.
            if (!fileText.EndsWith(".exe", StringComparison.Ordinal))
            {
                reason = "release is not an installer (" + fileText + ")";
                return null;
            }

            // Missing or non-string notes become empty. Long notes are cut to 500 characters
            // rather than rejected.
            string notes = ReadString(root, "notes") ?? "";
            if (notes.Length > MaxNotes)
            {
                notes = notes.Substring(0, MaxNotes);
            }
            return new LatestRelease(verText, fileText, urlText, sha, size, notes);
        }

        private static string ReadString(JObject root, string name)
        {
            JToken token;
            return root.TryGetValue(name, out token) && token.Type == JTokenType.String
                ? token.Value<string>() : null;
        }

        /// <summary>
        /// Fire-and-forget check on a worker thread: never blocks the caller
        /// and never throws. Failure (unreachable server, bad status, bad or
        /// stale content) is logged and reported as no update only, with the
        /// exception type name so the cause is diagnosable without guesswork.
        /// </summary>
        public static void BeginCheck(string installedVersion, Action<LatestRelease> onFound)
        {
            // Resolved on the caller's thread when the check starts, so a later change to the
            // variable does not affect this check.
            string url = LatestUrl;
            Task.Run(async () =>
            {
                string reason = null;
                try
                {
                    EnsureTls();
                    string json = await FetchAsync(url).ConfigureAwait(false);
                    LatestRelease release = Parse(json, installedVersion, out reason);
                    if (release != null)
                    {
                        // Runs on the worker thread, so the callback must marshal to the UI
                        // itself. An exception it throws is caught below and logged as no update.
                        onFound(release);
                        return;
                    }
                }
                catch (Exception e)
                {
                    reason = e.GetType().Name + ": " + e.Message;
                }
                // reason is set on every path that reaches here, because Parse sets it whenever it
                // returns null.
                Current.Info("DorriVio: update check: no update (" + reason + ")");
            });
        }

        /// <summary>
        /// One bounded GET: no automatic redirects, short timeout, full content
        /// pre-buffered with a small cap so a hostile response cannot grow
        /// memory. A transport failure and a bad status both surface through
        /// the same awaited exception, so the caller logs one reason.
        /// </summary>
        private static async Task<string> FetchAsync(string url)
        {
            // With redirects off, a 3xx status fails the OK test below as "HTTP 301" or similar
            // instead of being followed.
            using (HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false })
            using (HttpClient client = new HttpClient(handler))
            {
                client.Timeout = TimeSpan.FromSeconds(10);
                // GetAsync buffers the whole body by default, and a body over 64 KiB fails the
                // request instead of being read.
                client.MaxResponseContentBufferSize = MaxJsonBytes;
                using (HttpResponseMessage response = await client.GetAsync(url).ConfigureAwait(false))
                {
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw new InvalidOperationException("HTTP " + (int)response.StatusCode);
                    }
                    byte[] bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    // Decoded as UTF-8 regardless of any charset header.
                    return new UTF8Encoding(false).GetString(bytes);
                }
            }
        }

        /// <summary>
        /// Self-test of the announcement contract: the example is accepted,
        /// each single deviation from it is rejected.
        /// </summary>
        public static bool SelfTest()
        {
            string reason;

            // Accepted: the example announcement against an older install.
            LatestRelease r = Parse(ContractExample, "0.9.0+abc123", out reason);
            if (r == null || r.Version != "1.0.0-beta" || r.Size != 4823040 || r.Notes != "First public build."
                || r.File != "DorriVio-1.0.0-beta-setup.exe")
            {
                return false;
            }

            // url may be the relative path or the full download address; unknown fields are allowed.
            if (Parse(Example("\"url\":\"" + DefaultOrigin + "/plugin/", "\"url\":\"/plugin/"), "0.9.0", out reason) == null
                || Parse(Example("\"size\"", "\"extra\":1,\"size\""), "0.9.0", out reason) == null)
            {
                return false;
            }
            // notes are optional.
            if (Parse(Example(",\"notes\":\"First public build.\"", ""), "0.9.0", out reason) == null)
            {
                return false;
            }

            // Over-long notes are capped before use, not rejected.
            string longNotes = new string('x', 900);
            LatestRelease capped = Parse(Example("First public build.", longNotes), "0.9.0", out reason);
            if (capped == null || capped.Notes.Length != MaxNotes)
            {
                return false;
            }

            // Each case is parsed against 0.9.0, so the version test passes and the one changed
            // fragment must be what rejects it.
            string[] rejected = new string[] {
                Example("00a08\"", "00a08\\n\""),                              // control char in sha256
                Example("DorriVio-1.0.0-beta-setup.exe", "DorriVio-1.0.0-beta-setup.exe\\n"), // control char in a string
                Example("\"file\":\"DorriVio-1.0.0-beta-setup.exe\",", ""), // missing file
                Example("\"size\":4823040", "\"size\":\"4823040\""),          // size as string
                Example("\"size\":4823040", "\"size\":1.5"),                  // size as float
                Example("\"size\":4823040", "\"size\":0"),                    // zero size
                Example("\"size\":4823040", "\"size\":999999999999"),             // beyond the installer size cap (200 MB)
                Example("9f86d081884c7d659a2feaa0c55ad015a3bf4f1b2b0b822cd15d6c15b0f00a08", "9F8B45B30C9E0C33CEF3F6525BE5DCBDBEEDC0B4EFCD9AC0342FF0D098DDD92F"), // uppercase sha256
                Example("https://updates.example/plugin", "https://evil.example/plugin"), // foreign host
                Example("https://updates.example/plugin", "http://updates.example/plugin"), // wrong scheme
                Example("setup.exe\",\"sha", "setup.exe?x=1\",\"sha"),           // query on file
                Example("\"url\":\"https://updates.example/plugin/DorriVio-1.0.0-beta-setup.exe\"", "\"url\":\"https://updates.example/plugin/other.exe\""), // url/file mismatch
                Example("DorriVio-1.0.0-beta-setup.exe", "a..b.exe"),   // path traversal
                Example("\"version\":\"1.0.0-beta\"", "\"version\":\"1.0\""),    // weak SemVer
                Example("\"version\":\"1.0.0-beta\"", "\"version\":\"v1.0.0\""),  // leading v
                Example("DorriVio-1.0.0-beta-setup.exe", "DorriVio-1.0.0-beta.zip"), // Windows may not auto-update to zip
                Example("DorriVio-1.0.0-beta-setup.exe", "DorriVio.dll"), // Windows may not auto-update to the bare DLL
                "[]", "", "not json", "{}",
            };
            foreach (string json in rejected)
            {
                // A rejection must also name its reason.
                if (Parse(json, "0.9.0", out reason) != null || string.IsNullOrEmpty(reason))
                {
                    return false;
                }
            }

            // Denied: not newer, or unreadable versions.
            if (Parse(ContractExample, "1.0.0-beta", out reason) != null     // same release
                || Parse(ContractExample, "1.0.0-beta+abc", out reason) != null // build metadata ignored
                || Parse(ContractExample, "1.0.0", out reason) != null       // installed is newer
                || Parse(ContractExample, "garbage", out reason) != null)    // unreadable installed version
            {
                return false;
            }
            return true;
        }

        // Reference announcement; Example replaces one fragment so each
        // rejected case changes exactly one thing.
        private const string ContractExample =
            "{\"version\":\"1.0.0-beta\",\"published\":\"2026-10-01\","
            + "\"file\":\"DorriVio-1.0.0-beta-setup.exe\","
            + "\"url\":\"https://updates.example/plugin/DorriVio-1.0.0-beta-setup.exe\","
            + "\"sha256\":\"9f86d081884c7d659a2feaa0c55ad015a3bf4f1b2b0b822cd15d6c15b0f00a08\","
            + "\"size\":4823040,\"notes\":\"First public build.\"}";

        /// <summary>
        /// string.Replace rewrites every occurrence. The file name appears in both "file" and
        /// "url", so replacing it keeps them consistent: "DorriVio-1.0.0-beta.zip" passes the url
        /// rule and fails only the installer rule.
        /// </summary>
        private static string Example(string oldValue, string newValue)
        {
            return ContractExample.Replace(oldValue, newValue);
        }
    }
}
