/*
 * Tests the files kept on disk and the flat JSON helpers behind them. The licence state, the
 * layout settings and the machine id are each saved and read back, and escaping, string and
 * boolean lookup and ISO date parsing are checked. Every test starts with none of the three files
 * present, so results don't depend on test order.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TorroLix.Tests
{
    /// <summary>
    /// The saved files, in a temporary application-data folder (under Mono it follows
    /// XDG_CONFIG_HOME); a test fails rather than touch the user's real one.
    /// </summary>
    public class BerkasLokalTests
    {
        /// <summary>
        /// The constructor's first assertion reads Folder before LocalStore.BaseDir, so
        /// XDG_CONFIG_HOME is set before the store is first asked for its folder. One fresh folder
        /// serves the whole class.
        /// </summary>
        private static readonly string Folder = FolderSementara();

        private static string FolderSementara()
        {
            string d = Path.Combine(Path.GetTempPath(), "torrolix-uji-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", d);
            return d;
        }

        public BerkasLokalTests()
        {
            Assert.StartsWith(Folder, LocalStore.BaseDir);
            // xUnit builds a new instance for each test, so these deletions run before every test.
            LocalStore.DeleteFile(LocalStore.LicensePath);
            LocalStore.DeleteFile(LocalStore.SettingsPath);
            LocalStore.DeleteFile(LocalStore.MachineIdPath);
        }

        [Fact]
        public void LicenseStateDisimpanDibacaDanDihapus()
        {
            var s = new LicenseState
            {
                Code = "ABC-123", Status = "COBA", Package = "PRO", PcCode = "PC-1",
                TrialUntilUtc = new DateTime(2026, 12, 19, 8, 30, 0, DateTimeKind.Utc),
                WarrantyUntilUtc = new DateTime(2027, 6, 1, 0, 0, 0, DateTimeKind.Utc),
                LastCheckUtc = new DateTime(2026, 12, 16, 1, 2, 3, DateTimeKind.Utc),
                LastOkStatus = "COBA"
            };
            s.Save();

            LicenseState b = LicenseState.Load();
            Assert.Equal(s.Code, b.Code);
            Assert.Equal(s.Status, b.Status);
            Assert.Equal(s.Package, b.Package);
            Assert.Equal(s.PcCode, b.PcCode);
            Assert.Equal(s.TrialUntilUtc, b.TrialUntilUtc);
            Assert.Equal(s.WarrantyUntilUtc, b.WarrantyUntilUtc);
            Assert.Equal(s.LastCheckUtc, b.LastCheckUtc);
            Assert.Equal(s.LastOkStatus, b.LastOkStatus);

            // A warranty saved as null must read back as null and not keep the earlier value.
            s.WarrantyUntilUtc = null;
            s.Save();
            Assert.Null(LicenseState.Load().WarrantyUntilUtc);

            // Clear on the loaded copy removes the one shared file, so a later Load finds no code.
            b.Clear();
            Assert.False(File.Exists(LocalStore.LicensePath));
            Assert.False(LicenseState.Load().HasCode);
        }

        [Fact]
        public void LayoutSettingsMemakaiBawaanUntukNilaiYangTidakSah()
        {
            // With no settings file, every value takes its default.
            LayoutSettings a = LayoutSettings.Load();
            Assert.Equal(new double[] { 3, 5, 5, 10 }, new[] { a.GapMm, a.MarginMm, a.PatokMm, a.PatokJarakMm });
            Assert.Equal(LayoutForm.Bulat, a.Bentuk);

            // A non-numeric gap falls back to 3, a number written as a string is still read as
            // 7.5, and "3" is not accepted as a form, so Bulat stays.
            File.WriteAllText(LocalStore.SettingsPath, "{\"jarak\": \"abc\", \"margin\": \"7.5\", \"bentuk\": \"3\"}");
            LayoutSettings b = LayoutSettings.Load();
            Assert.Equal(3, b.GapMm);
            Assert.Equal(7.5, b.MarginMm);
            Assert.Equal(LayoutForm.Bulat, b.Bentuk);
        }

        [Fact]
        public void LayoutSettingsDisimpanDanDibacaUtuhDalamBudayaIndonesia()
        {
            CultureInfo asal = Thread.CurrentThread.CurrentCulture;
            // id-ID writes decimals with a comma, so 2.5 and 4.25 survive only if saving and
            // loading ignore the thread's culture. The finally block restores the culture for
            // later tests.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("id-ID");
            try
            {
                new LayoutSettings { GapMm = 2.5, MarginMm = 0, PatokMm = 4.25, PatokJarakMm = 12, Bentuk = LayoutForm.PersegiPanjang }.Save();
                LayoutSettings b = LayoutSettings.Load();
                Assert.Equal(new[] { 2.5, 0, 4.25, 12 }, new[] { b.GapMm, b.MarginMm, b.PatokMm, b.PatokJarakMm });
                Assert.Equal(LayoutForm.PersegiPanjang, b.Bentuk);
            }
            finally { Thread.CurrentThread.CurrentCulture = asal; }
        }

        [Fact]
        public void GetMachineIdTetapSamaDanMenggantiIdPendek()
        {
            // A three-character id is not kept. GetMachineId writes a new id in upper-case GUID
            // form, returns the same id on the next call and stores exactly that text.
            File.WriteAllText(LocalStore.MachineIdPath, "abc");
            string a = LocalStore.GetMachineId();
            Assert.Matches("^[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}$", a);
            Assert.Equal(a, LocalStore.GetMachineId());
            Assert.Equal(a, File.ReadAllText(LocalStore.MachineIdPath));
        }

        [Fact]
        public void FlatJsonMembacaTeksBerlolosDanTokenBukanString()
        {
            string nilai = "C:\\data\\\"kode\"";
            // Backslashes and quotes go through Escape and come back out of GetString unchanged.
            // The number token comes back as the text "12", and a missing key gives null from
            // GetString and the given default from GetBool.
            string json = "{\"a\": \"" + FlatJson.Escape(nilai) + "\", \"ok\": true, \"n\": 12, \"b\":false}";
            Assert.Equal(nilai, FlatJson.GetString(json, "a"));
            Assert.True(FlatJson.GetBool(json, "ok", false));
            Assert.False(FlatJson.GetBool(json, "b", true));
            Assert.Equal("12", FlatJson.GetString(json, "n"));
            Assert.Null(FlatJson.GetString(json, "hilang"));
            Assert.True(FlatJson.GetBool(json, "hilang", true));
            // A string value equal to a key's name is not that key, and is no key itself.
            var d = FlatJson.ParseAll("{\"a\": \"b\", \"c\": \"d\", \"b\": \"e\"}");
            // The pairs are sorted so the check does not depend on dictionary order.
            Assert.Equal(new[] { "a=b", "b=e", "c=d" }, d.Select(kv => kv.Key + "=" + kv.Value).OrderBy(x => x));
        }

        [Fact]
        public void ParseIsoDateMengubahZonaKeUtc()
        {
            var utc = new DateTime(2026, 12, 16, 3, 0, 0, DateTimeKind.Utc);
            Assert.Equal(utc, FlatJson.ParseIsoDate("2026-12-16T03:00:00Z"));
            // Ten o'clock at +07:00 is three o'clock UTC, and ToIso writes it back with a Z
            // suffix.
            DateTime? offset = FlatJson.ParseIsoDate("2026-12-16T10:00:00+07:00");
            Assert.Equal(utc, offset);
            Assert.Equal(DateTimeKind.Utc, offset.Value.Kind);
            Assert.Equal("2026-12-16T03:00:00Z", FlatJson.ToIso(offset.Value));
            Assert.Null(FlatJson.ParseIsoDate("bukan tanggal"));
        }
    }
}
