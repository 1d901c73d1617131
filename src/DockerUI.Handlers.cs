/*
 * Drives the docker's two views, an activation grid and a layout grid, which TampilkanAktivasi and
 * TampilkanLayout switch between. On load it fills the panel from saved settings, then either asks
 * for a code or checks the stored licence with the server. Every server reply from check,
 * activate, trial or release is copied into licenseState and saved, and a failed network check
 * falls back to the last good result for up to 14 days. The layout button reads and saves the
 * panel settings, groups the selected shapes by size into designs, asks for quantities when there
 * is more than one design, and passes the designs to LayoutRunner.Run.
 */
using Corel.Interop.VGCore;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;


namespace TorroLix
{
    public partial class DockerUI
    {
        /// <summary>
        /// Machine id, read once; it is compared with the id stored with the licence and sent with
        /// every server call.
        /// </summary>
        private readonly string pcCode;
        /// <summary>
        /// In-memory licence record: successful replies are copied here and saved, and Clear is
        /// called whenever the licence is rejected or released.
        /// </summary>
        private LicenseState licenseState;
        /// <summary>
        /// Layout values loaded at start and written back by BacaPengaturanDariPanel before each
        /// layout run.
        /// </summary>
        private LayoutSettings settings;
        /// <summary>
        /// Set while PeriksaLisensi awaits the server, so a second call, such as a click on Cek
        /// ulang, returns at once instead of overlapping.
        /// </summary>
        private bool sedangPeriksa;

        public DockerUI(object app)
        {
            InitializeComponent();
            // The cast yields null if the host object is not a VGCore Application, so later code
            // checks corelApp before use.
            corelApp = app as Corel.Interop.VGCore.Application;
            // A failing styles controller is kept as null so the docker still opens, and the
            // Loaded handler then skips the theme.
            try { stylesController = new TorroLix.Styles.StylesController(this.Resources, corelApp); }
            catch { stylesController = null; }
            pcCode = LocalStore.GetMachineId();
            licenseState = LicenseState.Load();
            settings = LayoutSettings.Load();
            Loaded += DockerUI_Loaded;
        }

        // --- Startup utama ----------------------------------------------------
        private void DockerUI_Loaded(object sender, RoutedEventArgs e)
        {
            // Apply tema dari preferensi user
            try { if (stylesController != null) stylesController.LoadThemeFromPreference(); } catch { }

            txtPcCode.Text = pcCode;
            // The settings boxes are filled before the licence decides which grid shows, so the
            // layout grid is ready whichever path follows.
            IsiPengaturanKePanel();
            PerbaruiInfoLembar();

            // Lisensi boleh cuma dipakai di 1 PC. Kalau state yg tersimpan dibuat
            // saat PC code beda — buang, anggap belum diaktifkan.
            if (licenseState.HasCode && !string.IsNullOrEmpty(licenseState.PcCode)
                && licenseState.PcCode != pcCode)
            {
                // Clear also drops the stored code, so the next start goes straight to activation.
                licenseState.Clear();
                TampilkanAktivasi("Lisensi ini terikat di PC lain. Masukkan kode lisensi untuk PC ini.");
                return;
            }

            // A stored code whose PcCode matches or is empty goes to the server check.
            if (licenseState.HasCode)
                PeriksaLisensi();
            else
                TampilkanAktivasi("Masukkan kode lisensi, atau coba gratis 3 hari.");
        }

        // --- Cek lisensi ke server -------------------------------------------
        private async void PeriksaLisensi()
        {
            if (sedangPeriksa) return;
            sedangPeriksa = true;
            try
            {
                lblLisensi.Text = "Memeriksa lisensi...";
                // The await resumes on the UI thread, so the labels below can be set directly.
                var r = await LicenseService.CheckAsync(licenseState.Code, pcCode);

                if (r.IsNetworkError)
                {
                    // The offline fallback needs a previous good status, a last check under 14
                    // days ago and an unexpired trial. Example: AKTIF last checked 10 days ago
                    // stays usable, while the same status checked 15 days ago is cleared.
                    bool pernahOk = (licenseState.LastOkStatus == "AKTIF" || licenseState.LastOkStatus == "COBA");
                    bool dalamTenggang = licenseState.LastCheckUtc.HasValue
                                         && (DateTime.UtcNow - licenseState.LastCheckUtc.Value).TotalDays < 14;
                    // This is true unless the last good status was COBA and its end date has
                    // passed, so an AKTIF licence only depends on the 14-day window.
                    bool trialMasih = !(licenseState.LastOkStatus == "COBA"
                                        && licenseState.TrialUntilUtc.HasValue
                                        && licenseState.TrialUntilUtc.Value <= DateTime.UtcNow);

                    if (pernahOk && dalamTenggang && trialMasih)
                        TampilkanLayout("Tidak ada internet — memakai hasil cek terakhir (luring).");
                    else
                    {
                        // Clearing here means the next start also asks for a code instead of
                        // retrying the old one.
                        licenseState.Clear();
                        TampilkanAktivasi("Tidak ada internet dan masa tenggang 14"
                                          + " hari sudah habis. Sambungkan internet sekali untuk cek ulang, lalu masukkan kode lisensi.");
                    }
                    return;
                }

                // Trial and warranty dates are overwritten only when the server sends them, so
                // earlier stored values otherwise remain.
                if (r.Ok)
                {
                    licenseState.Status = r.Status;
                    licenseState.Package = r.Package;
                    licenseState.PcCode = pcCode;
                    if (r.TrialUntilUtc.HasValue) licenseState.TrialUntilUtc = r.TrialUntilUtc.Value;
                    if (r.WarrantyUntilUtc.HasValue) licenseState.WarrantyUntilUtc = r.WarrantyUntilUtc.Value;
                    // These two fields are what the offline fallback above reads on the next
                    // failed check.
                    licenseState.LastCheckUtc = DateTime.UtcNow;
                    licenseState.LastOkStatus = r.Status;
                    licenseState.Save();
                    TampilkanLayout(null);
                }
                else
                {
                    // The server's error text is shown when present, otherwise the returned
                    // status.
                    string why = string.IsNullOrEmpty(r.Error) ? r.Status : r.Error;
                    licenseState.Clear();
                    TampilkanAktivasi("Lisensi ditolak: " + why);
                }
            }
            finally { sedangPeriksa = false; }
        }

        private async void BtnAktifkan_Click(object sender, RoutedEventArgs e)
        {
            // The code is trimmed and upper-cased invariantly before it is sent and stored.
            string kode = txtKode.Text.Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(kode)) { lblAktivasiStatus.Text = "Masukkan dulu kode lisensinya."; return; }
            // Disabled during the request so it cannot be sent twice, and re-enabled in finally
            // even if the call throws.
            btnAktifkan.IsEnabled = false;
            lblAktivasiStatus.Text = "Menghubungi server...";
            try
            {
                var r = await LicenseService.ActivateAsync(kode, pcCode);
                if (r.Ok)
                {
                    licenseState.Code = kode;
                    licenseState.Status = r.Status;
                    licenseState.Package = r.Package;
                    licenseState.PcCode = pcCode;
                    // Only the warranty date is taken from the activation reply, and TrialUntilUtc
                    // keeps whatever was stored before.
                    if (r.WarrantyUntilUtc.HasValue) licenseState.WarrantyUntilUtc = r.WarrantyUntilUtc.Value;
                    licenseState.LastCheckUtc = DateTime.UtcNow;
                    licenseState.LastOkStatus = r.Status;
                    licenseState.Save();
                    TampilkanLayout(null);
                }
                else
                    lblAktivasiStatus.Text = "Gagal: " + (string.IsNullOrEmpty(r.Error) ? r.Status : r.Error);
            }
            finally { btnAktifkan.IsEnabled = true; }
        }

        private async void BtnCoba_Click(object sender, RoutedEventArgs e)
        {
            btnCoba.IsEnabled = false;
            lblAktivasiStatus.Text = "Menghubungi server...";
            try
            {
                // Only the machine id is sent, and the code the server returns becomes the stored
                // licence code that later checks use.
                var r = await LicenseService.TrialAsync(pcCode);
                if (r.Ok)
                {
                    licenseState.Code = r.Code;
                    // The status is set to COBA whatever the server's Status field says, and the
                    // trial end date is stored as returned, including no value.
                    licenseState.Status = "COBA";
                    licenseState.Package = r.Package;
                    licenseState.PcCode = pcCode;
                    licenseState.TrialUntilUtc = r.TrialUntilUtc;
                    licenseState.LastCheckUtc = DateTime.UtcNow;
                    licenseState.LastOkStatus = "COBA";
                    licenseState.Save();
                    TampilkanLayout(null);
                }
                else
                    lblAktivasiStatus.Text = "Gagal: " + (string.IsNullOrEmpty(r.Error) ? r.Status : r.Error);
            }
            finally { btnCoba.IsEnabled = true; }
        }

        private void BtnSalinPc_Click(object sender, RoutedEventArgs e)
        {
            // Clipboard access can throw, and on failure the code is shown so it can be copied by
            // hand.
            try { System.Windows.Clipboard.SetText(pcCode); lblAktivasiStatus.Text = "Kode PC disalin."; }
            catch { lblAktivasiStatus.Text = "Gagal menyalin — catat manual: " + pcCode; }
        }

        private void BtnBeli_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The message carries the machine id and is escaped with EscapeDataString so its
                // spaces and colon survive in the query string.
                string pesan = "Halo TorroLix, saya mau beli lisensi. Kode PC saya: " + pcCode;
                string url = "https://wa.me/620000000000?text=" + Uri.EscapeDataString(pesan);
                // The shell opens the link with its default handler, and any failure falls through
                // to the catch below.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch
            {
                string fallback = "Gagal membuka WhatsApp — hubungi 0800-0000-0000, Kode PC: " + pcCode;
                // The text goes to both labels because this handler serves the buy buttons in both
                // grids and only one grid is visible.
                lblAktivasiStatus.Text = fallback; lblHasil.Text = fallback;
            }
        }

        /// <summary>
        /// This runs the same guarded check, so a click during a running check does nothing.
        /// </summary>
        private void BtnCekUlang_Click(object sender, RoutedEventArgs e) => PeriksaLisensi();

        private async void BtnLepas_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens unless the user answers Yes.
            var ok = MessageBox.Show("Lepas lisensi dari PC ini?\nKode bisa dipakai lagi di PC lain (sisa jatah pindah berkurang 1).",
                "TorroLix", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (ok != MessageBoxResult.Yes) return;
            btnLepas.IsEnabled = false;
            try
            {
                var r = await LicenseService.ReleaseAsync(licenseState.Code, pcCode);
                if (r.Ok)
                {
                    // Local state is cleared only after the server confirms. On failure the
                    // licence stays and the error goes to lblHasil in the layout grid, where this
                    // button sits.
                    licenseState.Clear();
                    TampilkanAktivasi("Lisensi dilepas. " + r.Message);
                }
                else
                    lblHasil.Text = "Gagal melepas: " + (string.IsNullOrEmpty(r.Error) ? r.Status : r.Error);
            }
            finally { btnLepas.IsEnabled = true; }
        }

        // --- Toggle tampilan --------------------------------------------------
        private void TampilkanLayout(string catatan)
        {
            gridAktivasi.Visibility = Visibility.Collapsed;
            gridLayout.Visibility = Visibility.Visible;
            // The status is shown as stored, except that COBA is labelled as a trial.
            string s = (licenseState.Status == "COBA" ? "COBA (trial)" : licenseState.Status);
            string info = "Lisensi: " + s;
            if (!string.IsNullOrEmpty(licenseState.Package)) info += " — " + licenseState.Package;
            if (licenseState.Status == "COBA" && licenseState.TrialUntilUtc.HasValue)
            {
                // Remaining days count UTC calendar dates and are clamped to at least 1. Example:
                // a trial ending tomorrow shows 1, and one that ended earlier today also shows 1.
                int sisa = (licenseState.TrialUntilUtc.Value.Date - DateTime.UtcNow.Date).Days;
                if (sisa < 1) sisa = 1;
                info += " — sisa " + sisa + " hari";
            }
            if (licenseState.Status == "AKTIF" && licenseState.WarrantyUntilUtc.HasValue)
            {
                // The warranty date is converted to local time and written as day, abbreviated
                // month and year in the id-ID culture.
                info += "\nGaransi update s.d. " + licenseState.WarrantyUntilUtc.Value.ToLocalTime().ToString("d MMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("id-ID"));
            }
            if (!string.IsNullOrEmpty(catatan)) info += "\n" + catatan;
            lblLisensi.Text = info;
            // The sheet info is refreshed every time the layout grid is shown.
            PerbaruiInfoLembar();
        }

        private void TampilkanAktivasi(string pesan)
        {
            gridLayout.Visibility = Visibility.Collapsed;
            gridAktivasi.Visibility = Visibility.Visible;
            lblLisensi.Text = "Lisensi belum aktif.";
            // The status label is only replaced when a message is given, so an earlier message
            // otherwise stays.
            if (!string.IsNullOrEmpty(pesan)) lblAktivasiStatus.Text = pesan;
        }

        // --- Pengaturan layout ------------------------------------------------
        private void IsiPengaturanKePanel()
        {
            // Numbers are shown with a dot, and ParseAngka accepts either a dot or a comma when
            // reading them back.
            txtJarak.Text = settings.GapMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
            txtMargin.Text = settings.MarginMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
            txtPatokan.Text = settings.PatokMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
            txtPatokJarak.Text = settings.PatokJarakMm.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Index 1 is Persegi panjang and anything else is Bulat, matching the ComboBox item
            // order.
            cmbBentuk.SelectedIndex = (settings.Bentuk == LayoutForm.PersegiPanjang) ? 1 : 0;
        }

        /// <summary>
        /// The method returns false without saving if any value is negative, and unparsable text
        /// keeps the current stored value. Example: "abc" in Jarak keeps the old GapMm, while "-1"
        /// anywhere rejects all four values.
        /// </summary>
        private bool BacaPengaturanDariPanel()
        {
            double jarak = ParseAngka(txtJarak.Text, settings.GapMm);
            double margin = ParseAngka(txtMargin.Text, settings.MarginMm);
            double patokan = ParseAngka(txtPatokan.Text, settings.PatokMm);
            double patokJarak = ParseAngka(txtPatokJarak.Text, settings.PatokJarakMm);
            if (jarak < 0 || margin < 0 || patokan < 0 || patokJarak < 0)
            {
                lblHasil.Text = "Angka pengaturan tidak boleh negatif.";
                return false;
            }
            settings.GapMm = jarak;
            settings.MarginMm = margin;
            settings.PatokMm = patokan;
            settings.PatokJarakMm = patokJarak;
            settings.Bentuk = (cmbBentuk.SelectedIndex == 1) ? LayoutForm.PersegiPanjang : LayoutForm.Bulat;
            // Settings are saved before every layout attempt, even one that later stops for lack
            // of a selection.
            settings.Save();
            return true;
        }

        private static double ParseAngka(string teks, double bawaan)
        {
            double v;
            // Commas become dots so "2,5" parses as 2.5. Float style allows a sign, a decimal
            // point and an exponent but no thousands separators, so "1.000,5" fails and the
            // default is used.
            if (double.TryParse((teks ?? "").Trim().Replace(',', '.'),
                                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v))
                return v;
            return bawaan;
        }

        private static long ParseBulat(string teks, long bawaan)
        {
            long v;
            return long.TryParse((teks ?? "").Trim(), out v) ? v : bawaan;
        }

        private void PerbaruiInfoLembar()
        {
            // Any COM error while reading the document clears the label instead of surfacing.
            try
            {
                var doc = (corelApp != null) ? corelApp.ActiveDocument : null;
                if (doc == null) { lblLembar.Text = "Buka dulu dokumen CorelDRAW."; return; }
                double w, h;
                if (LayoutRunner.TryGetSheetSize(doc, out w, out h))
                    lblLembar.Text = "Lembar kerja aktif: " + FmtMm(w) + " x " + FmtMm(h) + " mm (halaman LAYOUT mengikuti ukuran ini).";
                else
                    lblLembar.Text = "Ukuran lembar tidak terbaca.";
            }
            catch { lblLembar.Text = ""; }
        }

        /// <summary>
        /// Formats with one decimal and a comma separator, so 210 becomes "210,0" and 215.9 becomes
        /// "215,9".
        /// </summary>
        private static string FmtMm(double v) =>
            v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');

        // --- Susun ke lembar --------------------------------------------------
        private void BtnSusun_Click(object sender, RoutedEventArgs e)
        {
            if (!BacaPengaturanDariPanel()) return;

            if (corelApp == null) { lblHasil.Text = "CorelDRAW tidak terhubung."; return; }
            Corel.Interop.VGCore.Document doc = null;
            // A throwing ActiveDocument call is treated the same as having no document.
            try { doc = corelApp.ActiveDocument; } catch { }
            if (doc == null) { lblHasil.Text = "Buka dulu dokumen CorelDRAW."; return; }

            // Baca seleksi dulu (bukan popup): hanya desain yg di-klik yg disusun.
            // Bisa lebih dari 1 jenis (maks 20); masing2 akan diminta jumlahnya.
            var designs = KelompokkanSeleksi(doc);
            // Nothing is laid out, and no dialog opens, until at least one sized shape is
            // selected.
            if (designs == null || designs.Count == 0)
            {
                lblHasil.Text = "Pilih dulu desain stikernya (klik desain di halaman), lalu klik Susun ke Lembar.";
                return;
            }

            if (designs.Count == 1)
            {
                // Satu desain: seluruh lembar diisi rapat — tanpa menanya jumlah
                designs[0].Qty = 0;
                // With one design no quantity wizard is shown.
                designs[0].IsFiller = true;
                JalankanLayout(designs);
                return;
            }

            // Lebih dari satu desain: tanya jumlah untuk masing-masing
            double sheetW = 0, sheetH = 0;
            LayoutRunner.TryGetSheetSize(doc, out sheetW, out sheetH);
            // The fill area is the sheet minus the margin on both sides. Example: a 210 x 297
            // sheet with a 5 mm margin gives 200 x 287.
            double fillSheetW = sheetW - 2 * settings.MarginMm;
            double fillSheetH = sheetH - 2 * settings.MarginMm;

            // Quantities are read back from the same LayoutDesign objects after the dialog closes.
            var wiz = new JumlahWizard(designs, settings.GapMm, sheetW, sheetH, fillSheetW, fillSheetH);
            bool? hasil;
            try { hasil = wiz.ShowDialog(); }
            catch (Exception ex) { lblHasil.Text = "Gagal membuka formulir jumlah: " + ex.Message; return; }
            // Any result other than a confirmed dialog, or a wizard marked Dibatalkan, ends
            // silently with the label cleared.
            if (hasil != true || wiz.Dibatalkan) { lblHasil.Text = ""; return; }

            long totalQty = 0;
            foreach (var d in designs) totalQty += d.Qty;
            // If every design was given 0 pieces, for example three designs at 0, 0 and 0, the run
            // stops before layout.
            if (totalQty <= 0)
            {
                lblHasil.Text = "Jumlah pcs semuanya 0 — isi dulu jumlahnya.";
                return;
            }

            JalankanLayout(designs);
        }

        private void JalankanLayout(List<LayoutDesign> designs)
        {
            Corel.Interop.VGCore.Document doc = null;
            try { doc = corelApp.ActiveDocument; } catch { }
            if (doc == null) { lblHasil.Text = "Dokumen tidak ditemukan."; return; }

            lblHasil.Text = "Menyusun...";
            try
            {
                // All placement happens in LayoutRunner.Run. Its message is shown whether or not
                // it succeeds, and the sheet info is refreshed only on success.
                LayoutReport rep = LayoutRunner.Run(corelApp, doc, designs, settings);
                lblHasil.Text = rep.Message;
                if (rep.Success) PerbaruiInfoLembar();
            }
            catch (Exception ex)
            {
                lblHasil.Text = "Gagal menyusun: " + ex.Message;
            }
        }

        // Kelompokkan shape yang diseleksi berdasarkan ukurannya (toleransi 0.15 mm).
        // Tiap kelompok unik jadi satu LayoutDesign.
        private List<LayoutDesign> KelompokkanSeleksi(Corel.Interop.VGCore.Document doc)
        {
            // An empty list, never null, is returned when nothing is selected.
            var daftar = new List<LayoutDesign>();
            Corel.Interop.VGCore.ShapeRange sr = null;
            try { sr = doc.SelectionRange; } catch { }
            if (sr == null || sr.Count == 0) return daftar;

            // This default is what the finally block restores if reading doc.Unit throws.
            var unitLama = Corel.Interop.VGCore.cdrUnit.cdrMillimeter;
            try
            {
                unitLama = doc.Unit;
                // Sizes are read in millimetres so they compare against the 0.15 mm tolerance and
                // match the mm settings, and the earlier unit is restored in finally even if the
                // loop throws.
                doc.Unit = Corel.Interop.VGCore.cdrUnit.cdrMillimeter;
            }
            catch { }

            try
            {
                foreach (Corel.Interop.VGCore.Shape shp in sr)
                {
                    double w = 0, h = 0;
                    // Shapes whose size cannot be read, or is zero or negative, are skipped.
                    try { w = shp.SizeWidth; h = shp.SizeHeight; }
                    catch { continue; }
                    if (w <= 0 || h <= 0) continue;

                    LayoutDesign cocok = null;
                    foreach (var d in daftar)
                    {
                        // Each shape joins the first design within 0.15 mm on both axes. Example:
                        // after a 50.0 x 50.0 shape, a 50.1 x 49.9 shape joins it, while 50.2 x
                        // 50.0 starts a new design.
                        if (Math.Abs(d.W - w) <= 0.15 && Math.Abs(d.H - h) <= 0.15)
                        { cocok = d; break; }
                    }
                    if (cocok == null)
                    {
                        // Once 20 distinct sizes are found, the loop stops and no further shapes
                        // are examined.
                        if (daftar.Count >= 20) break;
                        // Only the first shape of each size group is kept as the Template, and
                        // later matching shapes add nothing.
                        daftar.Add(new LayoutDesign { Template = shp, W = w, H = h });
                    }
                }
            }
            finally
            {
                try { doc.Unit = unitLama; } catch { }
            }
            return daftar;
        }
    }
}
