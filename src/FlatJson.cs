/*
 * Reads and writes one-level JSON without a JSON library. GetString does the main work: it finds
 * the first quoted key that a colon follows and skips to the colon. It then returns either the
 * unescaped string or the raw token up to a comma, closing brace or whitespace. GetBool and
 * ParseAll are built on GetString, while ParseIsoDate and ToIso convert dates to and from UTC
 * text. Escape is the writing side, used by LocalStore and LicenseService.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TorroLix
{
    /// <summary>
    /// Parser JSON datar (satu level, tanpa object/array bersarang) untuk respons
    /// Worker API dan file lokal plugin. Nilai tersimpan sebagai string; akses
    /// typed lewat GetString/GetBool/ParseIsoDate. Tahan bentuk JSON tak terduga:
    /// nilai non-string diperlakukan apa adanya sebagai string ("null", "true", dll).
    /// </summary>
    public static class FlatJson
    {
        public static string Escape(string s)
        {
            if (s == null) return "";
            // Backslashes are doubled before quotes are escaped. In the other order, the backslash
            // added before each quote would be doubled too. For example, a"b becomes a\"b.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>Ambil nilai key sebagai teks. Null jika key tak ada. String diunescape.</summary>
        public static string GetString(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return null;
            string pat = "\"" + key + "\"";
            // Takes the first ordinal, case-sensitive match of the quoted key that a colon follows,
            // so a string value equal to the key is skipped.
            int ki = json.IndexOf(pat, StringComparison.Ordinal);
            while (ki >= 0 && !json.Substring(ki + pat.Length).TrimStart().StartsWith(":", StringComparison.Ordinal))
                ki = json.IndexOf(pat, ki + 1, StringComparison.Ordinal);
            if (ki < 0) return null;
            int i = json.IndexOf(':', ki + pat.Length);
            if (i < 0) return null;
            i++;
            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            if (i >= json.Length) return null;

            if (json[i] == '"')
            {
                var sb = new StringBuilder();
                i++;
                while (i < json.Length)
                {
                    char c = json[i];
                    if (c == '\\' && i + 1 < json.Length)
                    {
                        char n = json[i + 1];
                        if (n == '"' || n == '\\' || n == '/') { sb.Append(n); i += 2; continue; }
                        if (n == 'n') { sb.Append('\n'); i += 2; continue; }
                        if (n == 't') { sb.Append('\t'); i += 2; continue; }
                        if (n == 'r') { sb.Append('\r'); i += 2; continue; }
                        if (n == 'b') { sb.Append('\b'); i += 2; continue; }
                        if (n == 'f') { sb.Append('\f'); i += 2; continue; }
                        int u;
                        if (n == 'u' && i + 6 <= json.Length && int.TryParse(json.Substring(i + 2, 4),
                                NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out u))
                        { sb.Append((char)u); i += 6; continue; }
                        sb.Append(n); i += 2; continue;
                    }
                    if (c == '"') return sb.ToString();
                    sb.Append(c); i++;
                }
                return sb.ToString(); // tanpa tutup kutip — kembalikan apa adanya
            }

            // Nilai bukan string: angka / true / false / null atau bentuk tak biasa.
            int start = i;
            while (i < json.Length && json[i] != ',' && json[i] != '}' && !char.IsWhiteSpace(json[i])) i++;
            // For {"ok": true} this returns the text true. An empty token returns null.
            return i > start ? json.Substring(start, i - start) : null;
        }

        public static bool GetBool(string json, string key, bool defaultValue)
        {
            string v = GetString(json, key);
            if (v == null) return defaultValue;
            // Only the exact lower-case words count, so True or 1 fall back to defaultValue.
            if (v == "true") return true;
            if (v == "false") return false;
            return defaultValue;
        }

        /// <summary>Black-box aman: gagal/sebagian tetap mengembalikan hasil terparse sejauh bisa.</summary>
        public static Dictionary<string, string> ParseAll(string json)
        {
            var d = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(json)) return d;
            int i = 0;
            while (i < json.Length)
            {
                // Every quoted run is tried as a key and kept only when GetString finds it as a
                // key with a value, so a string value adds nothing unless it also names a key.
                int k1 = json.IndexOf('"', i);
                if (k1 < 0) break;
                int k2 = json.IndexOf('"', k1 + 1);
                if (k2 < 0) break;
                string key = json.Substring(k1 + 1, k2 - k1 - 1);
                string val = GetString(json, key);
                if (val != null) d[key] = val;
                // Resumes after the closing quote, so the loop always moves forward and ends.
                i = k2 + 1;
            }
            return d;
        }

        /// <summary>Parse ISO-8601 (Z atau offset) jadi DateTime UTC, null jika gagal.</summary>
        public static DateTime? ParseIsoDate(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            DateTime dt;
            // Text without a zone is taken as UTC, and text with Z or an offset is converted to
            // UTC.
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt))
                return dt.ToUniversalTime();
            return null;
        }

        public static string ToIso(DateTime utc)
        {
            // Fractions of a second are dropped, so a date that is written and read back can
            // differ by less than a second.
            return utc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }
    }
}
