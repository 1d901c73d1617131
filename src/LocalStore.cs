/*
 * Keeps the plugin's local files in a TorroLix folder under the user's roaming application data,
 * and supplies the machine id. GetMachineId prefers the hardware fingerprint, then an id saved
 * earlier, and finally a new GUID. ReadFlatJson and WriteFlatJson store string-to-string maps as
 * one-level JSON through FlatJson. Every file operation swallows its exceptions, so a missing or
 * unreadable file shows up as an empty map or a write that is skipped without notice.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TorroLix
{
    public static class LocalStore
    {
        /// <summary>
        /// Recomputed on every access. Nothing here creates the folder, which is why the writers
        /// call EnsureDir first.
        /// </summary>
        public static string BaseDir
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "TorroLix");
            }
        }

        public static string MachineIdPath { get { return Path.Combine(BaseDir, "machine.id"); } }
        public static string LicensePath { get { return Path.Combine(BaseDir, "license.json"); } }
        public static string SettingsPath { get { return Path.Combine(BaseDir, "settings.json"); } }

        static void EnsureDir()
        {
            try { Directory.CreateDirectory(BaseDir); }
            catch { }
        }

        /// <summary>
        /// Fingerprint hardware stabil (motherboard + CPU + BIOS serial), format:
        /// 8-4-4-4-12 huruf besar.
        /// </summary>
        public static string GetMachineId()
        {
            try
            {
                EnsureDir();
                // A fresh hardware value always wins and overwrites machine.id, so the saved id
                // follows the hardware.
                var hw = HardwareId.ComputeFingerprint();
                if (!string.IsNullOrEmpty(hw))
                {
                    // Sinkron ke machine.id
                    try { File.WriteAllText(MachineIdPath, hw); } catch { }
                    return hw;
                }

                if (File.Exists(MachineIdPath))
                {
                    var existing = (File.ReadAllText(MachineIdPath) ?? "").Trim();
                    // A saved id shorter than 8 characters after trimming is ignored and replaced.
                    if (existing.Length >= 8)
                        return existing;
                }

                // Last resort when there is neither a hardware value nor a usable file. The D
                // format gives the same 8-4-4-4-12 upper-case shape as the fingerprint.
                var g = Guid.NewGuid().ToString("D").ToUpperInvariant();
                try { File.WriteAllText(MachineIdPath, g); } catch { }
                return g;
            }
            catch
            {
                // The caller still gets an id even when a step throws. This one is not saved, so
                // it changes on every call.
                return Guid.NewGuid().ToString("D").ToUpperInvariant();
            }
        }

        public static Dictionary<string, string> ReadFlatJson(string path)
        {
            var d = new Dictionary<string, string>();
            try
            {
                if (!File.Exists(path)) return d;
                var json = File.ReadAllText(path);
                // A later duplicate of a key overwrites an earlier one.
                foreach (KeyValuePair<string, string> kv in FlatJson.ParseAll(json))
                    d[kv.Key] = kv.Value;
            }
            catch { }
            return d;
        }

        public static void WriteFlatJson(string path, Dictionary<string, string> values)
        {
            try
            {
                EnsureDir();
                var sb = new System.Text.StringBuilder();
                sb.Append("{");
                bool first = true;
                foreach (KeyValuePair<string, string> kv in values)
                {
                    if (!first) sb.Append(", ");
                    first = false;
                    // Every value is written as a quoted string, so numbers come back as text; for
                    // example 3.5 is stored as "3.5".
                    sb.Append("\"").Append(FlatJson.Escape(kv.Key)).Append("\": \"")
                      .Append(FlatJson.Escape(kv.Value ?? "")).Append("\"");
                }
                sb.Append("}");
                // Replaces the whole file, so any key that is not in values is dropped.
                File.WriteAllText(path, sb.ToString());
            }
            catch { }
        }

        public static void DeleteFile(string path)
        {
            // A missing file is skipped, and a failed delete is ignored.
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }
    }
}
