/*
 * Derives a machine fingerprint from three WMI values: the baseboard serial, the processor id and
 * the BIOS serial. AmbilSatu runs one WMI query and returns the first value that Pakai accepts,
 * skipping blanks and the filler texts listed in Placeholder. ComputeFingerprint labels each value
 * it finds, joins them with bars, hashes the result with SHA-256 and formats part of the hash like
 * a GUID. It returns null when no source gives a value or when anything throws, and LocalStore
 * then falls back to other ids.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace TorroLix
{
    /// <summary>
    /// Sidik jari perangkat stabil (serial komponen), bukan GUID dari registry.
    /// </summary>
    public static class HardwareId
    {
        static readonly string[] Placeholder = new[]
        {
            "", "TO BE FILLED BY O.E.M.", "TO BE FILLED BY OEM", "NONE", "DEFAULT STRING",
            "NOT APPLICABLE", "NOT SPECIFIED", "0", "00000000", "N/A"
        };

        static bool Pakai(string v)
        {
            // The trimmed text is compared without regard to case, so " none " is rejected as
            // well.
            if (string.IsNullOrEmpty(v)) return false;
            var t = v.Trim();
            if (t.Length == 0) return false;
            foreach (var ph in Placeholder)
            {
                if (string.Equals(t, ph, StringComparison.OrdinalIgnoreCase)) return false;
            }
            return true;
        }

        static string AmbilSatu(string query, string kolom)
        {
            try
            {
                using (var s = new ManagementObjectSearcher(query))
                {
                    // An error reading one object moves on to the next object. A failure of the
                    // query itself ends in null.
                    foreach (ManagementObject o in s.Get())
                    {
                        try
                        {
                            var val = o[kolom];
                            if (val != null && Pakai(val.ToString()))
                                return val.ToString().Trim();
                        }
                        catch { }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>SHA256(motherboard|cpu|bios) → format 8-4-4-4-12 huruf besar.</summary>
        public static string ComputeFingerprint()
        {
            try
            {
                var parts = new List<string>();

                string mb = AmbilSatu("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber");
                // The prefixes tie each value to its source, so a missing part changes the hashed
                // text instead of letting another part's value take its place.
                if (mb != null) parts.Add("MB:" + mb);

                string cpu = AmbilSatu("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");
                if (cpu != null) parts.Add("CPU:" + cpu);

                string bios = AmbilSatu("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber");
                if (bios != null) parts.Add("BIOS:" + bios);

                // When no part is found, no hash is made, so the caller can tell a real
                // fingerprint from no fingerprint.
                if (parts.Count == 0) return null;

                var src = string.Join("|", parts);
                using (SHA256 sha = SHA256.Create())
                {
                    var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(src));
                    var hex = BitConverter.ToString(hash).Replace("-", "").ToUpperInvariant();
                    // The 32-byte hash gives 64 hex digits. Only the first 32 are kept, cut into
                    // groups of 8-4-4-4-12.
                    return hex.Substring(0, 8) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4)
                        + "-" + hex.Substring(16, 4) + "-" + hex.Substring(20, 12);
                }
            }
            catch { return null; }
        }
    }
}
