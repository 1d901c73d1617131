/*
 * Keeps the licence record saved on this machine in license.json, as string fields and nullable
 * UTC dates. Load fills a fresh instance from whatever keys the file holds, Save writes all fields
 * back, and Clear wipes both the object and the file. Dates go through FlatJson.ToIso and
 * ParseIsoDate, so an unset date is saved as an empty string and read back as null.
 */
using System;
using System.Collections.Generic;

namespace TorroLix
{
    public class LicenseState
    {
        public string Code = "";
        public string Status = "";
        public string Package = "";
        public string PcCode = "";
        public DateTime? TrialUntilUtc;
        public DateTime? WarrantyUntilUtc;
        public DateTime? LastCheckUtc;
        public string LastOkStatus = "";

        /// <summary>
        /// True for any code that is not empty, even one the server has never confirmed.
        /// </summary>
        public bool HasCode { get { return !string.IsNullOrEmpty(Code); } }

        public static LicenseState Load()
        {
            LicenseState s = new LicenseState();
            try
            {
                Dictionary<string, string> d = LocalStore.ReadFlatJson(LocalStore.LicensePath);
                if (d.ContainsKey("code")) s.Code = d["code"];
                if (d.ContainsKey("status")) s.Status = d["status"];
                if (d.ContainsKey("package")) s.Package = d["package"];
                if (d.ContainsKey("pc_code")) s.PcCode = d["pc_code"];
                // An empty or unreadable date becomes null instead of failing the load.
                if (d.ContainsKey("trial_until")) s.TrialUntilUtc = FlatJson.ParseIsoDate(d["trial_until"]);
                if (d.ContainsKey("warranty_until")) s.WarrantyUntilUtc = FlatJson.ParseIsoDate(d["warranty_until"]);
                if (d.ContainsKey("last_check")) s.LastCheckUtc = FlatJson.ParseIsoDate(d["last_check"]);
                if (d.ContainsKey("last_ok")) s.LastOkStatus = d["last_ok"];
            }
            catch { }
            // Returns defaults for every field the file lacks, including when the file is missing.
            return s;
        }

        public void Save()
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            d["code"] = Code ?? "";
            d["status"] = Status ?? "";
            d["package"] = Package ?? "";
            d["pc_code"] = PcCode ?? "";
            d["trial_until"] = TrialUntilUtc.HasValue ? FlatJson.ToIso(TrialUntilUtc.Value) : "";
            d["warranty_until"] = WarrantyUntilUtc.HasValue ? FlatJson.ToIso(WarrantyUntilUtc.Value) : "";
            d["last_check"] = LastCheckUtc.HasValue ? FlatJson.ToIso(LastCheckUtc.Value) : "";
            d["last_ok"] = LastOkStatus ?? "";
            LocalStore.WriteFlatJson(LocalStore.LicensePath, d);
        }

        public void Clear()
        {
            Code = ""; Status = ""; Package = ""; PcCode = "";
            TrialUntilUtc = null; WarrantyUntilUtc = null; LastCheckUtc = null; LastOkStatus = "";
            // Deleting the file means the next Load starts from the same defaults as a first run.
            LocalStore.DeleteFile(LocalStore.LicensePath);
        }
    }
}
