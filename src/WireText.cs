/*
 * Provides scanned-device records and the text helpers the bridge wire format uses: UTF-8 base64
 * fields, 48-bit address parsing and formatting, request-id sanitizing and device-line trimming.
 */
using System;
using System.Globalization;
using System.Text;

namespace RALVOVAN.BleBridge
{
    internal sealed class BleDeviceInfo
    {
        public ulong Address { get; set; }
        public string Name { get; set; }
        public short Rssi { get; set; }
        /// <summary>
        /// Zero-padded 12 hex digits, so address 0x1 becomes "000000000001".
        /// </summary>
        public string AddressHex { get { return Address.ToString("X12", CultureInfo.InvariantCulture); } }
        /// <summary>
        /// Formats the low 48 bits as six colon-separated bytes, so 0x0123456789AB becomes
        /// "01:23:45:67:89:AB". Higher bits are ignored.
        /// </summary>
        public string AddressText
        {
            get
            {
                return string.Format(CultureInfo.InvariantCulture,
                    "{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}",
                    (Address >> 40) & 0xFF, (Address >> 32) & 0xFF, (Address >> 24) & 0xFF,
                    (Address >> 16) & 0xFF, (Address >> 8) & 0xFF, Address & 0xFF);
            }
        }
    }

    internal static class WireText
    {
        public static string ToBase64(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        /// <summary>
        /// Malformed base64 returns false with an empty value. Invalid UTF-8 bytes do not fail,
        /// because Encoding.UTF8 replaces them.
        /// </summary>
        public static bool TryFromBase64(string encoded, out string value)
        {
            value = string.Empty;
            try
            {
                var bytes = Convert.FromBase64String(encoded ?? string.Empty);
                value = Encoding.UTF8.GetString(bytes);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Strips colons, dashes, spaces and an optional "0x" prefix, then requires exactly 12 hex
        /// digits, so "01:23:45:67:89:ab" parses to 0x0123456789AB.
        /// </summary>
        public static bool TryParseAddress(string text, out ulong address)
        {
            address = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            var clean = text.Trim().Replace(":", string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty);
            if (clean.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) clean = clean.Substring(2);
            if (clean.Length != 12) return false;
            return ulong.TryParse(clean, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out address);
        }

        /// <summary>
        /// Keeps letters, digits, '-', '_' and '.' up to 64 characters. Input that is blank, or
        /// that has no allowed characters, becomes "0".
        /// </summary>
        public static string CleanId(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "0";
            var b = new StringBuilder();
            for (var i = 0; i < value.Length && b.Length < 64; i++)
            {
                var ch = value[i];
                if (char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' || ch == '.') b.Append(ch);
            }
            return b.Length == 0 ? "0" : b.ToString();
        }

        /// <summary>
        /// Only CR and LF are removed from both ends, so spaces and tabs are preserved.
        /// </summary>
        public static string NormalizeDeviceLine(string line)
        {
            return (line ?? string.Empty).Trim('\r', '\n');
        }
    }
}
