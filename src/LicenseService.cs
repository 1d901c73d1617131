/*
 * Sends licence requests to the online service and turns its flat JSON replies into LicenseResult
 * objects. Each public async method builds a small JSON body by hand, escaping values through Esc.
 * It then runs the blocking PostJson on a thread-pool task so the caller can await it. PostJson
 * uses one shared static HttpClient, and Parse reads the reply's fields through FlatJson. Any
 * exception from the request or the parsing becomes a result marked IsNetworkError and never
 * escapes the task.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace TorroLix
{
    /// <summary>Hasil satu panggilan ke Worker API lisensi.</summary>
    public class LicenseResult
    {
        /// <summary>
        /// Taken from the reply's ok field. It is false when that field is missing or is anything
        /// other than exactly true or false.
        /// </summary>
        public bool Ok;              // true = sukses (ok:true)
        public string Status = "";
        public string Package = "";
        public string Code = "";
        public string Error = "";    // pesan cacat teknis (bahasa Indonesia)
        public string Message = "";
        /// <summary>
        /// Set only by NetworkError. A reply the server did send, even one with ok false, leaves it
        /// false.
        /// </summary>
        public bool IsNetworkError;   // gagal hubungi server
        /// <summary>
        /// Null when the reply has no trial_until field or when ParseIsoDate cannot read its text.
        /// </summary>
        public DateTime? TrialUntilUtc;
        public DateTime? WarrantyUntilUtc;
        /// <summary>
        /// Stays 0 when warranty_months is missing or is not a whole number.
        /// </summary>
        public int WarrantyMonths;
        /// <summary>
        /// Empty for a network error, since no reply was read.
        /// </summary>
        public string Raw = "";       // JSON mentah jawaban server
    }

    public static class LicenseService
    {
        public static readonly string BaseUrl = Environment.GetEnvironmentVariable("TORROLIX_LICENSE_URL") ?? "https://license-api.example";

        /// <summary>
        /// One client is shared by every call and is created the first time the class is used.
        /// </summary>
        static readonly HttpClient Http = CreateClient();

        static HttpClient CreateClient()
        {
            var c = new HttpClient();
            // A request that takes longer than 15 seconds throws, and the callers turn that into a
            // network-error result.
            c.Timeout = TimeSpan.FromSeconds(15);
            return c;
        }

        /// <summary>POST JSON ke Worker, kembalikan body teks (raw JSON).</summary>
        static string PostJson(string path, string json)
        {
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                // Any HTTP status is accepted here. The body is parsed whatever the status code,
                // and only the ok field decides success.
                var resp = Http.PostAsync(BaseUrl + path, content).Result;
                return resp.Content.ReadAsStringAsync().Result;
            }
        }

        static LicenseResult Parse(string raw)
        {
            var r = new LicenseResult();
            r.Raw = raw ?? "";
            r.Ok = FlatJson.GetBool(raw, "ok", false);
            // Missing fields fall back to empty strings, so callers can compare them without null
            // checks.
            r.Status = FlatJson.GetString(raw, "status") ?? "";
            r.Package = FlatJson.GetString(raw, "package") ?? "";
            r.Code = FlatJson.GetString(raw, "code") ?? "";
            r.Error = FlatJson.GetString(raw, "error") ?? "";
            r.Message = FlatJson.GetString(raw, "message") ?? "";
            r.TrialUntilUtc = FlatJson.ParseIsoDate(FlatJson.GetString(raw, "trial_until"));
            r.WarrantyUntilUtc = FlatJson.ParseIsoDate(FlatJson.GetString(raw, "warranty_until"));
            int m;
            if (int.TryParse(FlatJson.GetString(raw, "warranty_months") ?? "", out m)) r.WarrantyMonths = m;
            // Ensures a failed result always carries some text: a reply with ok false and neither
            // error nor message gets a fixed Indonesian note.
            if (!r.Ok && string.IsNullOrEmpty(r.Error) && string.IsNullOrEmpty(r.Message))
                r.Error = "Server menjawab tanpa keterangan.";
            return r;
        }

        static LicenseResult NetworkError(Exception ex)
        {
            // Only the exception's type name goes into the message. Because PostJson waits with
            // Result, a failed request usually shows up here as AggregateException.
            return new LicenseResult
            {
                Ok = false,
                IsNetworkError = true,
                Error = "Tidak bisa menghubungi server lisensi (" + ex.GetType().Name + ")."
            };
        }

        /// <summary>
        /// Null becomes an empty string, so a missing value is sent as an empty JSON string and
        /// does not break the body.
        /// </summary>
        static string Esc(string s) { return FlatJson.Escape(s ?? ""); }

        public static Task<LicenseResult> CheckAsync(string code, string pcCode)
        {
            // Task.Run moves the blocking HTTP wait off the caller's thread. The lambda catches
            // everything, so awaiting the task always yields a result.
            return Task.Run(new Func<LicenseResult>(() =>
            {
                try
                {
                    var req = "{\"code\":\"" + Esc(code) + "\",\"pc_code\":\"" + Esc(pcCode) + "\"}";
                    return Parse(PostJson("/api/cek", req));
                }
                catch (Exception ex) { return NetworkError(ex); }
            }));
        }

        public static Task<LicenseResult> ActivateAsync(string code, string pcCode)
        {
            return Task.Run(new Func<LicenseResult>(() =>
            {
                try
                {
                    // Same body as CheckAsync; only the endpoint differs.
                    var req = "{\"code\":\"" + Esc(code) + "\",\"pc_code\":\"" + Esc(pcCode) + "\"}";
                    return Parse(PostJson("/api/aktivasi", req));
                }
                catch (Exception ex) { return NetworkError(ex); }
            }));
        }

        public static Task<LicenseResult> TrialAsync(string pcCode)
        {
            return Task.Run(new Func<LicenseResult>(() =>
            {
                try
                {
                    // A trial request sends only the machine fingerprint, with no licence code.
                    var req = "{\"pc_code\":\"" + Esc(pcCode) + "\"}";
                    return Parse(PostJson("/api/coba", req));
                }
                catch (Exception ex) { return NetworkError(ex); }
            }));
        }

        public static Task<LicenseResult> ReleaseAsync(string code, string pcCode)
        {
            return Task.Run(new Func<LicenseResult>(() =>
            {
                try
                {
                    // Sends the same code and pc_code pair that activation sends.
                    var req = "{\"code\":\"" + Esc(code) + "\",\"pc_code\":\"" + Esc(pcCode) + "\"}";
                    return Parse(PostJson("/api/lepas", req));
                }
                catch (Exception ex) { return NetworkError(ex); }
            }));
        }
    }
}
