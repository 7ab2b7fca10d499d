using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace DorriVio
{
    /// <summary>
    /// Parsing the settings panel commits with, kept apart from the panel's event handlers so it
    /// can be self-tested.
    /// </summary>
    internal static class SettingsInput
    {
        /// <summary>
        /// A valid port is exactly 1-65535: digits only, no sign, no whitespace inside the number;
        /// surrounding whitespace is trimmed.
        /// </summary>
        public static bool TryParsePort(string text, out int port)
        {
            // The port is 0 on every failure, and the self-test checks this for "0".
            port = 0;
            if (text == null) return false;

            string trimmed = text.Trim();
            int value;
            // NumberStyles.None rejects a sign, a decimal point, thousands separators and inner
            // whitespace. A value too large for int, such as "99999999999999", fails TryParse
            // rather than throwing.
            if (trimmed.Length == 0 ||
                !int.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out value) ||
                value < 1 || value > 65535)
            {
                return false;
            }

            port = value;
            return true;
        }

        /// <summary>
        /// Empty means "ask for the pitboard by broadcast"; a value means the socket sends
        /// straight there. Only an IPv4 literal in full dotted form is accepted -- a hostname is
        /// never resolved, and IPAddress.TryParse alone would also accept shorthand forms such as
        /// "192.168.1" or "5".
        /// </summary>
        public static bool TryParseManualIp(string text, out string ip)
        {
            // The output is "" both on failure and for empty input, so callers must use the return
            // value to tell them apart.
            ip = "";
            // Null and whitespace-only input succeed as empty, which selects broadcast discovery.
            if (text == null) return true;

            string trimmed = text.Trim();
            if (trimmed.Length == 0) return true;

            IPAddress address;
            if (!IPAddress.TryParse(trimmed, out address)) return false;
            // Any IPv6 address, such as "::1", is rejected here.
            if (address.AddressFamily != AddressFamily.InterNetwork) return false;
            // Requiring four dotted parts rejects shorthand such as "192.168.1" that TryParse
            // would accept.
            if (trimmed.Split('.').Length != 4) return false;

            // The trimmed text is stored as typed, not the parsed address's ToString form.
            ip = trimmed;
            return true;
        }

        /// <summary>
        /// Checks both parsers against known inputs; logs an error when one fails.
        /// </summary>
        public static bool SelfTest()
        {
            int port;
            string ip;
            bool ok = true;

            // Each check runs on its own line with &=, so every case is evaluated even after an
            // earlier one fails.
            ok &= TryParsePort("20777", out port) && port == 20777;
            ok &= TryParsePort(" 1 ", out port) && port == 1;
            ok &= TryParsePort("65535", out port) && port == 65535;
            ok &= !TryParsePort("0", out port) && port == 0;
            ok &= !TryParsePort("65536", out port);
            ok &= !TryParsePort("-5", out port);
            ok &= !TryParsePort("", out port);
            ok &= !TryParsePort("   ", out port);
            ok &= !TryParsePort("12a", out port);
            ok &= !TryParsePort("1.5", out port);
            ok &= !TryParsePort(null, out port);
            ok &= !TryParsePort("99999999999999", out port);

            ok &= TryParseManualIp("", out ip) && ip == "";
            ok &= TryParseManualIp(null, out ip) && ip == "";
            ok &= TryParseManualIp("   ", out ip) && ip == "";
            ok &= TryParseManualIp(" 192.168.1.42 ", out ip) && ip == "192.168.1.42";
            ok &= !TryParseManualIp("::1", out ip);
            ok &= !TryParseManualIp("192.168.1", out ip) && ip == "";
            ok &= !TryParseManualIp("5", out ip);
            ok &= !TryParseManualIp("tablet", out ip);
            ok &= !TryParseManualIp("300.1.1.1", out ip);

            if (!ok) SimHub.Logging.Current.Error("SettingsInput.SelfTest failed");
            return ok;
        }
    }
}
