/*
 * Holds the design and report data and the sheet-filling arithmetic, all in millimetres. SimBlok
 * stacks rows of one design down the sheet. SimUrutan chains such blocks design after design and
 * opens a new sheet when one no longer fits. UrutanTerbaik runs SimUrutan on every order of the
 * designs and keeps the one with the fewest sheets, then the least leftover height.
 * KapasitasSederhana gives the plain grid estimate the quantity dialog shows, and FmtMm formats
 * sizes for labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Corel.Interop.VGCore;

namespace TorroLix
{
    public class LayoutDesign
    {
        public Shape Template;   // objek master
        public double W;         // ukuran desain, mm
        public double H;
        public long Qty;         // jumlah permintaan
        /// <summary>
        /// Filler designs are placed after the main ones by UrutanAwal; the quantity dialog clears
        /// this flag.
        /// </summary>
        public bool IsFiller;
        public long Made;        // jumlah yang benar-benar tersusun
    }

    public class LayoutReport
    {
        public bool Success;
        public long TotalMade;
        public long Sheets;
        public long Failed;
        public long Overlaps;
        public long LayoutObjects;
        public long TotalObjects;
        public bool AnyRotated;
        public string Message = "";
    }

    public static class LayoutEngine
    {
        /// <summary>
        /// Outcome of one SimBlok run: pieces placed, rows used and block height.
        /// </summary>
        public class SimResult
        {
            public long Qty;
            public long Rows;
            public double Height;             // mm; 1e30 jika tidak muat
            public List<int> ColsPerRow = new List<int>(); // jumlah stiker per baris
        }

        // Berapa kolom muat dalam satu baris pada area potong efektif (sW - margin kanan-kiri), dalam mm.
        public static int ColsBarisIni(double pw, double gap, double sW, double mrg)
        {
            // Every row has the same width, so the count depends only on piece width. The added
            // gap allows for one gap fewer than pieces: sheet 210, margin 5, gap 3 and piece 50
            // give floor(203/53)=3.
            if (pw + gap <= 0) return 0;
            double lebarEfektif = sW - 2 * mrg;
            int c = (int)Math.Floor((lebarEfektif + gap) / (pw + gap));
            if (c < 0) c = 0;
            return c;
        }

        // Simulasi satu blok (satu jenis desain, ukuran pw x ph, koordinat lembar dalam mm).
        // siklus = true: kalau baris berikutnya tidak muat lagi di bawah, lanjut dari atas (y = margin).
        public static SimResult SimBlok(double yTop, double pw, double ph, double gap, double sW, double sH,
                                        double mrg, long perlu, bool siklus)
        {
            // Height stays 1e30 for unusable input or when nothing is placed, so such a result
            // always loses a height comparison.
            SimResult r = new SimResult();
            r.Height = 1e30;
            if (pw <= 0 || ph <= 0) return r;
            if (ColsBarisIni(pw, gap, sW, mrg) < 1) return r;

            // A row fits when y plus ph stays within sH minus the bottom margin, with 0.001 mm
            // tolerance; rows step by ph+gap. Example: yTop 5, ph 30, gap 3, sH 297, margin 5 give
            // rows at 5, 38, … 236, so 8 rows and height 8*30+7*3=261.
            double y = yTop;
            long guard = 0;
            while (true)
            {
                guard++;
                // Hard stop after 200000 rows; this is also what ends a wrapping run whose perlu
                // is not positive.
                if (guard > 200000) break;

                if (y + ph > sH - mrg + 0.001)
                {
                    // In wrapping mode the stack restarts at the top margin, so the count includes
                    // rows lying over earlier ones.
                    if (!siklus) break;
                    y = mrg;
                    if (y + ph > sH - mrg + 0.001) break;
                }

                int cols = ColsBarisIni(pw, gap, sW, mrg);
                r.Rows += 1;
                r.ColsPerRow.Add(cols);
                r.Qty += cols;
                // A perlu of zero or less means no limit: rows fill until the bottom.
                if (perlu > 0 && r.Qty >= perlu)
                {
                    r.Qty = perlu;   // cukupkan tepat sejumlah yang diperlukan
                    break;
                }
                y += ph + gap;
            }

            // Trailing rows with no pieces are dropped before the height is computed.
            while (r.Rows > 0 && r.ColsPerRow[(int)r.Rows - 1] <= 0)
            {
                r.Rows -= 1;
                r.ColsPerRow.RemoveAt((int)r.Rows);
            }
            if (r.Rows > 0)
                r.Height = r.Rows * ph + (r.Rows - 1) * gap;
            if (r.Qty <= 0)
                r.Height = 1e30;

            return r;
        }

        // Simulasi satu urutan alokasi seluruh desain: hasilnya jumlah lembar dan sisa tinggi di lembar terakhir.
        // Desain berikutnya lanjut di bawah desain sebelumnya; yang tidak muat pindah ke lembar baru.
        public static void SimUrutan(int[] urt, int nU, long[] qArr, double[] wArr, double[] hArr,
                                     double gap, double sW, double sH, double mrg,
                                     out long lembarHasil, out double sisaHasil)
        {
            // kaki is the top of the free space on the current sheet; it advances by each placed
            // block plus one gap.
            double kaki = mrg;
            bool kosong = true;    // true = lembar masih kosong (belum ada desain di sini)
            lembarHasil = 1;
            sisaHasil = sH - 2 * mrg;

            for (int k = 0; k < nU; k++)
            {
                int n = urt[k];
                long sisa = qArr[n];

                while (sisa > 0)
                {
                    // Pilih orientasi yang bloknya lebih rendah: normal atau diputar
                    SimResult asN = SimBlok(kaki, wArr[n], hArr[n], gap, sW, sH, mrg, sisa, true);
                    SimResult asP = SimBlok(kaki, hArr[n], wArr[n], gap, sW, sH, mrg, sisa, true);
                    // Both trial runs wrap to the top, so each counts all remaining pieces, and
                    // the orientation with the lower full block wins; ties keep the normal
                    // orientation.
                    bool putar = asP.Height < asN.Height;
                    double pw = putar ? hArr[n] : wArr[n];
                    double ph = putar ? wArr[n] : hArr[n];
                    // The real placement does not wrap: it takes only what fits below kaki on this
                    // sheet, and the other orientation is tried if this one places nothing.
                    SimResult blok = SimBlok(kaki, pw, ph, gap, sW, sH, mrg, sisa, false);
                    if (blok.Qty <= 0)
                    {
                        pw = putar ? wArr[n] : hArr[n];
                        ph = putar ? hArr[n] : wArr[n];
                        blok = SimBlok(kaki, pw, ph, gap, sW, sH, mrg, sisa, false);
                    }

                    // A design that fits nowhere on an empty sheet is dropped without adding a
                    // sheet; otherwise a new sheet is opened and the same remaining count is tried
                    // again.
                    if (blok.Qty <= 0)
                    {
                        // Tidak muat sama sekali di lembar ini
                        if (kosong || (asN.Qty <= 0 && asP.Qty <= 0)) { sisa = 0; break; } // ukuran lebih besar dari lembar

                        // Lembar isi, desain lanjut di lembar berikutnya
                        lembarHasil += 1;
                        kaki = mrg;
                        kosong = true;
                        continue;
                    }

                    sisa -= blok.Qty;
                    // Example: 8 rows of 30 mm with gap 3 starting at kaki 5 move kaki to
                    // 5+261+3=269.
                    kaki += blok.Rows * ph + (blok.Rows - 1) * gap + gap;
                    kosong = false;
                }
            }

            // Leftover height on the last sheet takes back the gap added after the last block; if
            // nothing was placed, the initial usable height sH - 2*mrg is kept.
            if (!kosong)
                sisaHasil = sH - mrg - (kaki - gap);
        }

        // Pilih urutan alokasi: butuh lembar paling sedikit; kalau sama, sisa paling kecil.
        // Semua permutasi dicoba berurutan (leksikografis naik).
        public static int[] UrutanTerbaik(long[] qArr, double[] wArr, double[] hArr, int nU,
                                          double gap, double sW, double sH, double mrg)
        {
            // Starting from the identity order, the smallest permutation, means every one of the
            // nU! orders is tried; 8 designs need 40320 runs of SimUrutan.
            int[] idx = new int[nU];
            int[] uTerbaik = new int[nU];
            for (int i = 0; i < nU; i++) { idx[i] = i; uTerbaik[i] = i; }

            bool ada = false;
            long lbTerbaik = 0;
            double sisaTerbaik = 0;

            while (true)
            {
                long lb;
                double sisa;
                SimUrutan(idx, nU, qArr, wArr, hArr, gap, sW, sH, mrg, out lb, out sisa);
                // Fewer sheets wins; with equal sheets the leftover must be smaller by more than
                // 0.001 mm, so on a tie the earliest order is kept.
                if (!ada || lb < lbTerbaik || (lb == lbTerbaik && sisa < sisaTerbaik - 0.001))
                {
                    ada = true;
                    lbTerbaik = lb;
                    sisaTerbaik = sisa;
                    Array.Copy(idx, uTerbaik, nU);
                }

                // permutasi berikutnya
                int p = nU - 2;
                // Next permutation: find the rightmost rise p, swap idx[p] with the rightmost
                // larger element, then reverse the tail. Example: 0,2,1 gives p=0, swaps to 1,2,0,
                // then reverses to 1,0,2. No rise means the last order was reached.
                while (p >= 0)
                {
                    if (idx[p] < idx[p + 1]) break;
                    p--;
                }
                if (p < 0) break;
                int q = nU - 1;
                while (idx[q] < idx[p]) q--;
                int tmp = idx[p]; idx[p] = idx[q]; idx[q] = tmp;
                for (int k = 0; k < (nU - p - 1) / 2; k++)
                {
                    tmp = idx[p + 1 + k]; idx[p + 1 + k] = idx[nU - 1 - k]; idx[nU - 1 - k] = tmp;
                }
            }
            return uTerbaik;
        }

        // Urutan awal: desain utama dulu, lalu pengisi; di tiap kelompok luas terbesar dulu.
        public static int[] UrutanAwal(double[] wArr, double[] hArr, bool[] isFiller, int n)
        {
            // Main designs keep their input order ahead of fillers; the swap sort then orders each
            // group by area, largest first.
            List<int> mayor = new List<int>();
            for (int i = 0; i < n; i++) if (!isFiller[i]) mayor.Add(i);
            int nMayor = mayor.Count;

            List<int> all = new List<int>(mayor);
            for (int i = 0; i < n; i++) if (isFiller[i]) all.Add(i);
            int[] u = all.ToArray();

            for (int i = 0; i < n - 1; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    // Positions below nMayor always hold main designs, since swaps happen only
                    // within one group.
                    bool sameGroup = (j < nMayor) == (i < nMayor);
                    if (sameGroup && wArr[u[j]] * hArr[u[j]] > wArr[u[i]] * hArr[u[i]])
                    {
                        int tmp = u[i]; u[i] = u[j]; u[j] = tmp;
                    }
                }
            }
            return u;
        }

        // Kapasitas satu lembar untuk satu desain, normal atau diputar 90 derajat.
        public static long Kapasitas(double w, double h, double gap, double sW, double sH, double mrg)
        {
            // Fills from the top margin with no quantity limit and no wrapping, once per
            // orientation, and keeps the larger count.
            SimResult mn = SimBlok(mrg, w, h, gap, sW, sH, mrg, -1, false);
            SimResult mp = SimBlok(mrg, h, w, gap, sW, sH, mrg, -1, false);
            return Math.Max(mn.Qty, mp.Qty);
        }

        // Perkiraan jumlah stiker muat di area potong efektif, normal atau diputar 90 derajat,
        // dipakai di jendela JUMLAH.
        public static long KapasitasSederhana(double w, double h, double gap, double uW, double uH)
        {
            // Any size of zero or less gives 0.
            if (w <= 0 || h <= 0 || uW <= 0 || uH <= 0) return 0;
            long normal = KapSatu(w, h, gap, uW, uH);
            long diputar = KapSatu(h, w, gap, uW, uH);
            return Math.Max(normal, diputar);
        }

        /// <summary>
        /// Plain grid: floor((uW+gap)/(w+gap)) columns times floor((uH+gap)/(h+gap)) rows. Example:
        /// 50x30, gap 3, area 200x280 give 3x8=24, rotated 6x5=30, so the estimate is 30.
        /// </summary>
        private static long KapSatu(double w, double h, double gap, double uW, double uH)
        {
            if (w + gap <= 0 || h + gap <= 0) return 0;
            long cols = (long)Math.Floor((uW + gap) / (w + gap));
            long rows = (long)Math.Floor((uH + gap) / (h + gap));
            if (cols < 0) cols = 0;
            if (rows < 0) rows = 0;
            return cols * rows;
        }

        public static string FmtMm(double v)
        {
            // At most one decimal, with a comma as separator: 12.34 gives "12,3" and 50 gives
            // "50".
            return v.ToString("0.#", CultureInfo.InvariantCulture).Replace(".", ",");
        }
    }
}
