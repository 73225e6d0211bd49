/*
 * Reads the options of a plug-in run from the key=value map that THLRUN or a dialog built. Every
 * reader takes a fallback that stands when the key is absent, so callers give their defaults at
 * the call. Numbers are read and written in the invariant culture.
 */
using System.Globalization;

namespace Galrano.Acad
{
    public static class Args
    {
        public static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// <summary>
        /// A key given with an empty value counts as set, so "keyplan" alone switches a stage on;
        /// "0" or "false" turn it off, and any other text leaves the fallback.
        /// </summary>
        public static bool B(IDictionary<string, string>? a, string key, bool def = false)
        {
            if (a == null || !a.TryGetValue(key, out var v)) return def;
            v = v.Trim();
            if (v.Length == 0 || v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (v == "0" || v.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            return def;
        }

        /// <summary>An empty value falls back too, so "tpl=" keeps the caller's default.</summary>
        public static string S(IDictionary<string, string>? a, string key, string def) =>
            a != null && a.TryGetValue(key, out var v) && v.Length > 0 ? v : def;

        public static double D(IDictionary<string, string>? a, string key, double def) =>
            a != null && a.TryGetValue(key, out var v) && double.TryParse(v, NumberStyles.Float, IC, out var d) ? d : def;

        /// <summary>Round-trip text that D reads back to the same value.</summary>
        public static string FormatNumber(double v) => v.ToString("R", IC);
    }
}
