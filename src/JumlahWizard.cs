/*
 * Steps the user through one page per design to set a piece count, then through a summary page,
 * and draws a scaled sheet preview on the canvas beside the input. The constructor works out each
 * design's single-sheet capacity and an even default share. Every answer is kept as text in jwb,
 * so moving back and forth keeps what was typed. TampilTahap is the one place that switches pages:
 * it updates the progress bar, labels and buttons, then redraws either one design's grid or the
 * proportional bands of all designs. Only the final SUSUN click writes the counts back into the
 * LayoutDesign objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TorroLix
{
    public partial class JumlahWizard : Window
    {
        /// <summary>
        /// Starts true and is cleared only by the final SUSUN click, so closing the window any
        /// other way reports a cancel.
        /// </summary>
        public bool Dibatalkan { get; private set; }

        /// <summary>
        /// Shrinks the whole drawing from the 380x342 design area into canvas pixels; every preview
        /// position and size is multiplied by it last.
        /// </summary>
        private const double Skala = 0.68;

        private readonly List<LayoutDesign> designs;
        private readonly double gap, sheetW, sheetH, uW, uH;
        private readonly long[] kapasitas;   // satu lembar penuh satu desain terisolasi
        private readonly long[] bawaan;      // kapasitas dibagi rata, minimal 1
        private readonly string[] jwb;       // teks jawaban per desain

        /// <summary>
        /// Current page, counted from 1: pages 1..designs.Count ask for counts, and designs.Count +
        /// 1 is the summary.
        /// </summary>
        private int tahap = 1;
        /// <summary>
        /// Set while TampilTahap loads a stored answer into the text box, so TxtJawaban_TextChanged
        /// ignores that programmatic change.
        /// </summary>
        private bool sedangIsi = false;

        /// <summary>
        /// Millimetre-to-preview-pixel factor and the sheet's canvas origin, set by PosisiLembar
        /// and read by both preview drawers, so PosisiLembar must run before any cell or band is
        /// placed.
        /// </summary>
        private double skP;
        private double lembarKiri, lembarAtas;

        /// <summary>
        /// Fixed pools built once: 21 progress segments, 60 grid cells and 20 bands; drawing only
        /// repositions them and shows or hides them.
        /// </summary>
        private readonly List<Border> segmen = new List<Border>();
        private readonly List<Border> selList = new List<Border>();
        private readonly List<TextBlock> selTeks = new List<TextBlock>();
        private readonly List<Border> pitaList = new List<Border>();
        private readonly List<TextBlock> pitaTeks = new List<TextBlock>();

        // Warna per desain (biru, oranye, hijau, merah, ungu, kuning, toska, lainnya)
        private static readonly Brush WarnaOranye = new SolidColorBrush(Color.FromRgb(238, 118, 10));
        private static readonly Brush WarnaAbuSegmen = new SolidColorBrush(Color.FromRgb(215, 215, 215));
        private static readonly Brush WarnaSelBorder = new SolidColorBrush(Color.FromRgb(150, 150, 150));
        private static readonly Brush WarnaPitaBorder = new SolidColorBrush(Color.FromRgb(255, 255, 255));
        /// <summary>
        /// Index 0 belongs to design 1; WarnaBrush wraps larger design numbers around these eight
        /// entries.
        /// </summary>
        private static readonly Brush[] WarnaDesain = {
            new SolidColorBrush(Color.FromRgb(214, 228, 246)), new SolidColorBrush(Color.FromRgb(250, 214, 170)),
            new SolidColorBrush(Color.FromRgb(198, 232, 190)), new SolidColorBrush(Color.FromRgb(246, 200, 210)),
            new SolidColorBrush(Color.FromRgb(216, 200, 238)), new SolidColorBrush(Color.FromRgb(250, 238, 170)),
            new SolidColorBrush(Color.FromRgb(190, 228, 222)), new SolidColorBrush(Color.FromRgb(238, 205, 185)),
        };

        /// <summary>
        /// One count page per design plus the summary page.
        /// </summary>
        private int TotalTahap { get { return designs.Count + 1; } }

        public JumlahWizard(List<LayoutDesign> designs, double gap, double sheetW, double sheetH,
                            double uW, double uH)
        {
            Dibatalkan = true;
            this.designs = designs;
            this.gap = gap; this.sheetW = sheetW; this.sheetH = sheetH;
            this.uW = uW; this.uH = uH;
            int n = designs.Count;
            kapasitas = new long[n]; bawaan = new long[n]; jwb = new string[n];
            for (int i = 0; i < n; i++)
            {
                // Plain grid estimate in the effective cut area, the same measure the grid preview
                // uses.
                long kap = LayoutEngine.KapasitasSederhana(designs[i].W, designs[i].H, gap, uW, uH);
                kapasitas[i] = kap;
                // Default share is capacity divided by the number of designs, floored, and at
                // least 1: capacity 40 with 3 designs gives 13, capacity 1 with 3 designs gives 1.
                long bw = kap / n;
                if (bw < 1) bw = 1;
                bawaan[i] = bw;
                // Answers start as the default text, so a page left untouched passes validation.
                jwb[i] = bw.ToString(CultureInfo.InvariantCulture);
            }

            // The pools are added to RootCanvas, so they are built only after InitializeComponent;
            // the first page is drawn on Loaded.
            InitializeComponent();
            BangunSegmen();
            BangunSelDanPita();
            Loaded += JumlahWizard_Loaded;
        }

        private void JumlahWizard_Loaded(object sender, RoutedEventArgs e)
        {
            TampilTahap();
        }

        /// <summary>
        /// Segments sit 21.8 px apart from x=10.9; TampilTahap hides those beyond TotalTahap, so
        /// the bar can show at most 20 designs plus the summary.
        /// </summary>
        private void BangunSegmen()
        {
            // 21 segmen, lebar 17.7 px + jarak 21.8 px
            for (int i = 0; i < 21; i++)
            {
                Border b = new Border { Width = 17.7, Height = 4.1 };
                Canvas.SetLeft(b, 10.9 + i * 21.8);
                Canvas.SetTop(b, 49.0);
                RootCanvas.Children.Add(b);
                segmen.Add(b);
            }
        }

        /// <summary>
        /// Cells are small centred labels for one design's grid; bands are wider left-aligned
        /// strips for the summary. All start collapsed.
        /// </summary>
        private void BangunSelDanPita()
        {
            for (int i = 0; i < 60; i++)
            {
                TextBlock tb = new TextBlock { FontFamily = new FontFamily("Segoe UI"), FontSize = 8,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                Border b = new Border { BorderBrush = WarnaSelBorder, BorderThickness = new Thickness(1),
                    Child = tb, Visibility = Visibility.Collapsed };
                RootCanvas.Children.Add(b);
                selList.Add(b); selTeks.Add(tb);
            }
            for (int i = 0; i < 20; i++)
            {
                TextBlock tb = new TextBlock { FontFamily = new FontFamily("Segoe UI"), FontSize = 10,
                    HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
                    Padding = new Thickness(4, 0, 0, 0) };
                Border b = new Border { BorderBrush = WarnaPitaBorder, BorderThickness = new Thickness(1),
                    Child = tb, Visibility = Visibility.Collapsed };
                RootCanvas.Children.Add(b);
                pitaList.Add(b); pitaTeks.Add(tb);
            }
        }

        private string NamaTahap()
        {
            return tahap <= designs.Count ? ("Jumlah Desain " + tahap) : "Ringkasan";
        }

        /// <summary>
        /// Example: design 9 gets WarnaDesain[0] like design 1, and 0 maps to the last entry.
        /// </summary>
        private static Brush WarnaBrush(int i)
        {
            // 1..8 lalu ulang: (i-1) mod 8, termasuk pembulatan negatif
            return WarnaDesain[((i - 1) % 8 + 8) % 8];
        }

        /// <summary>
        /// Accepts a comma as the decimal separator by turning it into a point before an invariant
        /// parse. Empty or blank text counts as a valid 0, so callers that need a value must check
        /// for empty text themselves, as BtnLanjut_Click does.
        /// </summary>
        private static double Angka(string s, out bool ok)
        {
            string t = (s == null ? "" : s.Trim()).Replace(',', '.');
            if (t == "") { ok = true; return 0.0; }
            double v;
            ok = double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
            return ok ? v : 0.0;
        }

        /// <summary>
        /// Count for the page being shown, used by the live preview. Empty or unparsable text falls
        /// back to the default share; a typed value is clamped to 0..999999 and floored, so "12,7"
        /// previews 12 cells.
        /// </summary>
        private long JumlahAktif()
        {
            string t = (jwb[tahap - 1] == null ? "" : jwb[tahap - 1].Trim()).Replace(',', '.');
            double v;
            if (t == "" || !double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return bawaan[tahap - 1];
            if (v < 0) v = 0;
            if (v > 999999) v = 999999;
            return (long)Math.Floor(v);
        }

        /// <summary>
        /// Same clamping as JumlahAktif, but empty or unparsable text yields 0. The summary, the
        /// bands and the final write-back all use this, so a design whose stored text is not a
        /// number ends with quantity 0.
        /// </summary>
        private long JumlahDesain(int i)
        {
            string t = (jwb[i] == null ? "" : jwb[i].Trim()).Replace(',', '.');
            double v;
            if (t == "" || !double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return 0;
            if (v < 0) v = 0;
            if (v > 999999) v = 999999;
            return (long)Math.Floor(v);
        }

        // Kotak kertas diisi di tengah area 380x342 px.
        private void PosisiLembar()
        {
            // Sheet sizes of zero or less fall back to 210x297. The scale is the smaller of the
            // width fit and the height fit, so the sheet touches the area on one axis and is
            // centred on the other. For 210x297: 380/210=1.81 and 342/297=1.15, so skP=1.15, the
            // sheet is 241.8x342 px, and lembarKiri=(26+69.1)*0.68≈64.7.
            double sw = sheetW <= 0 ? 210.0 : sheetW, sh = sheetH <= 0 ? 297.0 : sheetH;
            skP = 380.0 / sw;
            if (342.0 / sh < skP) skP = 342.0 / sh;
            double lw = sw * skP, lh = sh * skP;
            lembarKiri = (26.0 + (380.0 - lw) / 2.0) * Skala;
            lembarAtas = (118.0 + (342.0 - lh) / 2.0) * Skala;
            Canvas.SetLeft(borderLembar, lembarKiri);
            Canvas.SetTop(borderLembar, lembarAtas);
            borderLembar.Width = lw * Skala;
            borderLembar.Height = lh * Skala;
            borderLembar.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shows up to 60 cells of the current design as they would lie on the sheet, in the
        /// orientation that fits more pieces; it runs again on every keystroke.
        /// </summary>
        private void GambarKisiDesain()
        {
            double sw = sheetW <= 0 ? 210.0 : sheetW, sh = sheetH <= 0 ? 297.0 : sheetH;
            LayoutDesign d = designs[tahap - 1];
            // Fallbacks keep the grid drawable for bad input: 50 mm pieces, zero gap, and the
            // whole sheet as cut area.
            double pw = d.W <= 0 ? 50.0 : d.W, ph = d.H <= 0 ? 50.0 : d.H;
            double g = gap < 0 ? 0.0 : gap;
            double ww = uW <= 0 ? sw : uW;     // area potong efektif
            double wh = uH <= 0 ? sh : uH;
            double ox = (sw - ww) / 2.0, oy = (sh - wh) / 2.0;  // area potong efektif di tengah lembar

            // Susunan terbaik satu jenis di area potong efektif: normal vs diputar 90 derajat.
            long colsNormal = 0, rowsNormal = 0, colsPutar = 0, rowsPutar = 0;
            if (pw + g > 0) colsNormal = (long)Math.Floor((ww + g) / (pw + g));
            if (ph + g > 0) rowsNormal = (long)Math.Floor((wh + g) / (ph + g));
            if (ph + g > 0) colsPutar = (long)Math.Floor((ww + g) / (ph + g));
            if (pw + g > 0) rowsPutar = (long)Math.Floor((wh + g) / (pw + g));
            long cols, rows;
            double bpw, bph;                   // lebar-tinggi kotak setelah (kalau perlu) diputar
            // Rotation wins only when strictly more pieces fit; on a tie the normal orientation
            // stays. Example: cut area 200x280, gap 3 and piece 50x30 give 3x8=24 normal and
            // 6x5=30 rotated, so cells are drawn 30x50.
            if (colsPutar * rowsPutar > colsNormal * rowsNormal)
            {
                cols = colsPutar; rows = rowsPutar;
                bpw = ph; bph = pw;
            }
            else
            {
                cols = colsNormal; rows = rowsNormal;
                bpw = pw; bph = ph;
            }

            long qty = JumlahAktif();
            long tampil = qty > 60 ? 60 : qty;         // sample grid max 60 kotak
            if (tampil > cols * rows) tampil = cols * rows;   // satu lembar saja
            PosisiLembar();

            // All pooled cells and bands are hidden first, so leftovers from a larger count or
            // from the summary page disappear.
            for (int i = 0; i < pitaList.Count; i++) pitaList[i].Visibility = Visibility.Collapsed;
            for (int i = 0; i < selList.Count; i++) selList[i].Visibility = Visibility.Collapsed;

            if (cols > 0 && tampil > 0)
            {
                // kisi ditengahkan mendatar di area potong efektif, mulai dari batas atasnya
                double x0 = ox + (ww - (cols * bpw + (cols - 1) * g)) / 2.0;
                // Cells fill left to right, cols per row, and each row steps down by piece height
                // plus gap, up to the rows that fit the cut area.
                for (long n = 0; n < tampil; n++)
                {
                    long c = n % cols, r = n / cols;
                    double left = lembarKiri + (x0 + c * (bpw + g)) * skP * Skala;
                    double top = lembarAtas + (oy + r * (bph + g)) * skP * Skala;
                    Border b = selList[(int)n];
                    Canvas.SetLeft(b, left);
                    Canvas.SetTop(b, top);
                    // Sizes are piece millimetres times skP and Skala; the label is shown only
                    // when a cell is at least 34x16 px before Skala.
                    b.Width = bpw * skP * Skala;
                    b.Height = bph * skP * Skala;
                    b.Background = WarnaBrush(tahap); // sama dengan pita di Tahap Ringkasan
                    // kalau tidak muat: kotak saja di ukuran yang benar, tanpa tulisan.
                    selTeks[(int)n].Text = bpw * skP >= 34 && bph * skP >= 16
                        ? LayoutEngine.FmtMm(bpw) + "x" + LayoutEngine.FmtMm(bph) : "";
                    b.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Draws the summary as stacked full-width bands from the top of the cut area, one for each
        /// design with a positive count. Each band is as tall as that design's share of the total
        /// piece area. Example: 10 pieces of 50x50 and 20 of 25x50 both give 25000 mm², so each
        /// band takes half the cut height. Bands are never shorter than 11 px.
        /// </summary>
        private void GambarPita()
        {
            double sw = sheetW <= 0 ? 210.0 : sheetW, sh = sheetH <= 0 ? 297.0 : sheetH;
            double ww = uW <= 0 ? sw : uW, wh = uH <= 0 ? sh : uH;
            double ox = (sw - ww) / 2.0, oy = (sh - wh) / 2.0;  // area potong efektif di tengah lembar

            PosisiLembar();
            for (int i = 0; i < selList.Count; i++) selList[i].Visibility = Visibility.Collapsed;
            for (int i = 0; i < pitaList.Count; i++) pitaList[i].Visibility = Visibility.Collapsed;

            double totalLuas = 0;
            int n = designs.Count;
            for (int i = 0; i < n; i++)
            {
                long q = JumlahDesain(i);
                if (q > 0) totalLuas += q * designs[i].W * designs[i].H;
            }
            // No bands are drawn when every count is 0; this also avoids dividing by zero below.
            if (totalLuas <= 0) return;

            double yPx = oy * skP;      // pita dimulai di batas atas area potong efektif
            int slot = 0;
            for (int i = 0; i < n; i++)
            {
                long q = JumlahDesain(i);
                if (q <= 0) continue;         // desain yang dihapus tidak dapat pita
                double tinggiPita = q * designs[i].W * designs[i].H / totalLuas * wh * skP;
                if (tinggiPita < 11) tinggiPita = 11;

                // slot counts only the bands drawn, while i keeps the design number, so colours
                // stay tied to their design even when some designs are skipped.
                Border b = pitaList[slot];
                Canvas.SetLeft(b, lembarKiri + ox * skP * Skala);
                Canvas.SetTop(b, lembarAtas + yPx * Skala);
                b.Width = ww * skP * Skala;
                b.Height = tinggiPita * Skala;
                b.Background = WarnaBrush(i + 1);
                pitaTeks[slot].Text = "Desain " + (i + 1) + ": " + q + " pcs";
                b.Visibility = Visibility.Visible;
                slot++;
                yPx += tinggiPita;
            }
        }

        /// <summary>
        /// Lists every design, including those with 0 pieces, and totals them with JumlahDesain.
        /// </summary>
        private string RingkasanTeks()
        {
            string t = "";
            long total = 0;
            for (int i = 0; i < designs.Count; i++)
            {
                long q = JumlahDesain(i);
                total += q;
                t += "Desain " + (i + 1) + " (" + LayoutEngine.FmtMm(designs[i].W) + " x " + LayoutEngine.FmtMm(designs[i].H) + " mm): " + q + " pcs\n";
            }
            t += "\nTotal: " + total + " pcs\nLembar: " + LayoutEngine.FmtMm(sheetW) + " x " + LayoutEngine.FmtMm(sheetH) + " mm\nJarak antar stiker & antar desain: " + LayoutEngine.FmtMm(gap) + " mm\n(diatur lewat AturLayout)\n\n"
                + "Semua desain disusun dalam lembar yang\nsama; jumlah yang tidak muat lanjut\nke lembar berikutnya.\n\nKlik SUSUN untuk mulai menyusun.";
            return t;
        }

        /// <summary>
        /// Must run after every change of tahap; it is the only code that shows or hides the input
        /// and switches between grid and bands.
        /// </summary>
        private void TampilTahap()
        {
            int total = TotalTahap;
            lblTahap.Text = "TAHAP " + tahap + " DARI " + total + " - " + NamaTahap().ToUpperInvariant();

            for (int i = 0; i < segmen.Count; i++)
            {
                if (i + 1 <= total)
                {
                    segmen[i].Visibility = Visibility.Visible;
                    // Segments up to the current page are orange, the rest grey.
                    segmen[i].Background = (i + 1 <= tahap) ? WarnaOranye : WarnaAbuSegmen;
                }
                else segmen[i].Visibility = Visibility.Collapsed;
            }

            btnKembali.IsEnabled = tahap > 1;
            // On the summary page the forward button becomes SUSUN, which finishes the dialog.
            btnLanjut.Content = (tahap > designs.Count) ? "SUSUN" : "LANJUT";

            if (tahap <= designs.Count)
            {
                lblPanelJudul.Text = "PRATINJAU - DESAIN " + tahap + " DI LEMBAR";
                LayoutDesign d = designs[tahap - 1];
                lblTanya.Text = "Desain " + tahap + " (" + LayoutEngine.FmtMm(d.W) + " x " + LayoutEngine.FmtMm(d.H) + " mm) - berapa pcs?";
                lblIsi.Text = "Semua desain terpilih disusun dalam\nSATU lembar yang sama, dibagi sesuai\njumlah masing-masing.\n\nSatu lembar penuh muat +/- " + kapasitas[tahap - 1] + " pcs\ndesain ini. Bawaan: " + kapasitas[tahap - 1] + " / " + designs.Count +
                              " desain\n= " + bawaan[tahap - 1] + " pcs.\n\nIsi 0 kalau desain ini tidak ikut dibuat.";
                lblJawabanCap.Visibility = Visibility.Visible;
                txtJawaban.Visibility = Visibility.Visible;
                // The guard stops the loaded answer from being written back into jwb and stops a
                // second redraw; GambarKisiDesain is called explicitly right after.
                sedangIsi = true;
                txtJawaban.Text = jwb[tahap - 1];
                sedangIsi = false;
                GambarKisiDesain();
                // Focus and select-all let the user replace the default just by typing.
                txtJawaban.Focus();
                txtJawaban.SelectAll();
            }
            else
            {
                lblPanelJudul.Text = "PRATINJAU LEMBAR TERBAGI";
                lblTanya.Text = "Ringkasan jumlah per desain:";
                lblIsi.Text = RingkasanTeks();
                lblJawabanCap.Visibility = Visibility.Hidden;
                txtJawaban.Visibility = Visibility.Hidden;
                GambarPita();
                btnLanjut.Focus();
            }
        }

        // ---- tombol & input ----
        private void BtnLanjut_Click(object sender, RoutedEventArgs e)
        {
            // Count pages validate before moving on; the summary page commits.
            if (tahap <= designs.Count)
            {
                string t = (txtJawaban.Text == null ? "" : txtJawaban.Text.Trim());
                bool ok;
                double v = Angka(t, out ok);
                // Accepts whole numbers 0..999999 with a comma or point as separator: "12,0"
                // passes and is stored as "12", while "", "-1", "2,5" and "abc" show the warning
                // and keep the page.
                if (t == "" || !ok || v < 0 || v != Math.Floor(v) || v > 999999)
                {
                    MessageBox.Show("Jumlah harus angka bulat 0 atau lebih (pcs), misalnya 0, 12, atau 50.",
                                    "Layout Priravan v1.0", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                jwb[tahap - 1] = ((long)v).ToString(CultureInfo.InvariantCulture);
                tahap++;
                TampilTahap();
            }
            else
            {
                for (int i = 0; i < designs.Count; i++)
                {
                    // Every design is written, zero counts included, and none stays marked as
                    // filler.
                    designs[i].Qty = JumlahDesain(i);
                    designs[i].IsFiller = false;
                }
                // The caller reads the counts from the same LayoutDesign objects it passed in.
                Dibatalkan = false;
                DialogResult = true;
                Close();
            }
        }

        private void BtnKembali_Click(object sender, RoutedEventArgs e)
        {
            // jawaban yang sedang diketik terbawa saat kembali (teks disimpan apa adanya)
            if (tahap <= designs.Count) jwb[tahap - 1] = (txtJawaban.Text == null ? "" : txtJawaban.Text.Trim());
            // On the first page the text is still stored, but the page does not change.
            if (tahap > 1)
            {
                tahap--;
                TampilTahap();
            }
        }

        private void BtnBatal_Click(object sender, RoutedEventArgs e)
        {
            Dibatalkan = true;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Every edit is stored trimmed and redraws the preview without validation; unparsable text
        /// previews the default share.
        /// </summary>
        private void TxtJawaban_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sedangIsi) return;
            if (tahap <= designs.Count)
            {
                jwb[tahap - 1] = (txtJawaban.Text == null ? "" : txtJawaban.Text.Trim());
                GambarKisiDesain();
            }
        }
    }
}
