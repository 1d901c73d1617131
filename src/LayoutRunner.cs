/*
 * Lays out sticker designs in millimetres on newly added pages of a CorelDRAW document, filling
 * each sheet from the top margin downward in blocks of rows. Run validates the input, switches the
 * document to millimetres and orders the designs. It then repeatedly asks SimBlokPilih for the
 * next block and its orientation and hands that block to PlaceBlock, which pastes and duplicates
 * the template shape. When no block fits, FinishSheet centres the sheet's contents and draws
 * corner registration marks before a new sheet starts. Placement shares the clipboard and the
 * document selection, so these calls must keep this order; afterwards HitungTumpuk counts overlaps
 * and Run builds the summary.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Corel.Interop.VGCore;

namespace TorroLix
{
    public static class LayoutRunner
    {
        /// <summary>
        /// Sentinel for the bounding-box search in TengahkanSusunan: minimums start at +Huge and
        /// maximums at -Huge, so the first shape read replaces both.
        /// </summary>
        private const double Huge = 1e30;

        /// <summary>
        /// No exception leaves this method: every failure, including validation errors, comes back
        /// as a report with Success false and a message. Once the unit has been changed, the
        /// finally block restores the document's original unit on every path. The Made count of
        /// each design is written only when the run succeeds.
        /// </summary>
        public static LayoutReport Run(Application app, Document doc,
            List<LayoutDesign> designs, LayoutSettings st)
        {
            LayoutReport report = new LayoutReport();
            // tahap is reassigned before each phase so the catch block can report which phase
            // threw.
            string tahap = "cek dokumen & seleksi";
            bool unitDiubah = false;
            cdrUnit unitAsal = cdrUnit.cdrMillimeter;
            bool grupTerbuka = false;

            try
            {
                if (doc == null)
                    return Fail(report, "Tidak ada dokumen yang terbuka.");
                if (designs == null || designs.Count == 0)
                    return Fail(report, "Pilih dulu desain stikernya (boleh beberapa desain sekaligus).");

                Page aktif = doc.ActivePage;
                if (aktif == null)
                    return Fail(report, "Tidak ada halaman aktif.");

                tahap = "satuan mm";
                unitAsal = doc.Unit;
                // All later sizes, positions and SimBlok calls assume millimetres. unitDiubah is
                // set only after the switch, so the finally block never writes back a unit it did
                // not read.
                doc.Unit = cdrUnit.cdrMillimeter;
                unitDiubah = true;

                tahap = "pengaturan lembar";
                // ReadPageSize rounds the page size, already in millimetres, to one decimal.
                double sW = ReadPageSize(aktif.SizeWidth, cdrUnit.cdrMillimeter);
                double sH = ReadPageSize(aktif.SizeHeight, cdrUnit.cdrMillimeter);
                // A negative gap, margin or mark size is clamped to zero, and the mark inset patJ
                // is raised to at least 1 mm. Any shape style other than PersegiPanjang is
                // treated as Bulat.
                double gap = Math.Max(0, st.GapMm);
                double mrg = Math.Max(0, st.MarginMm);
                double patD = Math.Max(0, st.PatokMm);
                double patJ = st.PatokJarakMm < 1 ? 1 : st.PatokJarakMm;
                int bentuk = st.Bentuk == LayoutForm.PersegiPanjang ? LayoutForm.PersegiPanjang : LayoutForm.Bulat;
                if (sW <= 0 || sH <= 0)
                    return Fail(report, "Ukuran lembar tidak valid.");
                // Usable area inside the margins: a 210 × 297 sheet with a 10 mm margin leaves 190
                // × 277. It is only checked for being positive; the margin itself is what gets
                // passed on.
                double usW = sW - 2 * mrg;
                double usH = sH - 2 * mrg;
                if (usW <= 0 || usH <= 0)
                    return Fail(report, "Margin terlalu besar untuk lembar ini.");

                // Copies per-design data into parallel arrays indexed by input position. targ is 0
                // for fillers because they have no fixed quantity, and buatan accumulates how many
                // of each design were actually made.
                int n = designs.Count;
                double[] dW = new double[n];
                double[] dH = new double[n];
                long[] targ = new long[n];
                bool[] isF = new bool[n];
                long[] buatan = new long[n];
                for (int i = 0; i < n; i++)
                {
                    dW[i] = designs[i].W;
                    dH[i] = designs[i].H;
                    targ[i] = designs[i].IsFiller ? 0 : designs[i].Qty;
                    isF[i] = designs[i].IsFiller;
                }

                tahap = "cek muat desain";
                // Fails the whole run before any page is created if a design cannot fit even once
                // on an empty sheet starting at the top margin, either in its own orientation or
                // turned 90 degrees.
                for (int i = 0; i < n; i++)
                {
                    LayoutEngine.SimResult cek = LayoutEngine.SimBlok(mrg, dW[i], dH[i], gap,
                        sW, sH, mrg, -1, false);
                    if (cek.Qty <= 0)
                        cek = LayoutEngine.SimBlok(mrg, dH[i], dW[i], gap, sW, sH, mrg, -1, false);
                    if (cek.Qty <= 0)
                        return Fail(report, "Desain ukuran " +
                            LayoutEngine.FmtMm(dW[i]) + " x " + LayoutEngine.FmtMm(dH[i]) +
                            " mm lebih besar dari lembar - tidak muat sama sekali.");
                }

                // urutan holds input indices in placement order, and the report lists the designs
                // in this same order.
                int[] urutan = LayoutEngine.UrutanAwal(dW, dH, isF, n);
                // semuaPatokan stays true only when no design is a filler. With two or three such
                // designs, UrutanTerbaik replaces the initial order, using the target counts.
                bool semuaPatokan = true;
                for (int i = 0; i < n; i++)
                    if (isF[i]) semuaPatokan = false;
                if (n >= 2 && semuaPatokan && n <= 3)
                    urutan = LayoutEngine.UrutanTerbaik(targ, dW, dH, n, gap, sW, sH, mrg);

                tahap = "susun di halaman layout";
                // lembar counts the sheets created so far and becomes the number in each page
                // name; gagal collects stickers that could not be made.
                long lembar = 1, totalBuat = 0, gagal = 0;
                bool adaPutar = false;
                List<Page> lembarDibuat = new List<Page>();
                // All page creation and placement happen inside one command group, so the layout
                // forms a single undoable step. grupTerbuka lets the catch block close the group
                // if something throws while it is open.
                doc.BeginCommandGroup("Priravan Layout");
                grupTerbuka = true;
                try { app.Optimization = true; } catch { }

                Page halLayout = BuatLembar(doc, sW, sH, lembar);
                lembarDibuat.Add(halLayout);
                // Read right after the first layout page is added, and used at the end as the
                // index of the page to activate and fit in the view.
                long idxHalAwal = doc.Pages.Count;
                // yCursor is the distance in mm from the top edge where the next block starts.
                // barisAwalBaru is true while the current sheet holds no block yet. It is not
                // reset between designs, so the next design continues on the same sheet below the
                // previous one.
                double yCursor = mrg;
                bool barisAwalBaru = true;

                for (int j = 0; j < n; j++)
                {
                    int idx = urutan[j];
                    // perlu is the remaining count for a design with a target, or -1 for a filler.
                    // A filler gets exactly one block, because the negative value is reset to 0
                    // after its first placement.
                    long perlu = isF[idx] ? -1 : targ[idx];
                    while (perlu != 0)
                    {
                        long qtyBlok, rows;
                        List<int> colsBaris;
                        bool pakaiPutar;
                        double pw, ph;
                        SimBlokPilih(yCursor, dW[idx], dH[idx], gap, sW, sH, mrg,
                            perlu, out qtyBlok, out rows, out colsBaris, out pakaiPutar, out pw, out ph);

                        // Nothing fits below yCursor. If the sheet already holds blocks, it is
                        // finished, a new one is started and the same design is retried. If the
                        // sheet is empty, the design can never fit, so its remaining quantity goes
                        // to gagal and the design is dropped; this also stops the loop from adding
                        // empty sheets.
                        if (qtyBlok <= 0)
                        {
                            if (barisAwalBaru)
                            {
                                if (perlu > 0) gagal += perlu;
                                perlu = 0;
                                break;
                            }
                            FinishSheet(app, halLayout, sW, sH, patD, patJ, bentuk);
                            lembar++;
                            halLayout = BuatLembar(doc, sW, sH, lembar);
                            lembarDibuat.Add(halLayout);
                            yCursor = mrg;
                            barisAwalBaru = true;
                            continue;
                        }

                        // Height of the chosen block. For example, 3 rows of 20 mm with a 2 mm gap
                        // give 3·20 + 2·2 = 64 mm, and yCursor then moves down 64 + 2 = 66 mm to
                        // leave a gap below the block.
                        double blockH = rows * ph + (rows - 1) * gap;
                        long dibuat = PlaceBlock(app, doc, designs[idx].Template, halLayout, yCursor,
                            pw, ph, gap, sW, sH, mrg, qtyBlok, rows, colsBaris, pakaiPutar,
                            ref adaPutar, ref gagal);
                        buatan[idx] += dibuat;
                        totalBuat += dibuat;
                        // For a design with a target, the placed count is subtracted. If a block
                        // placed nothing, the rest is abandoned rather than retried, because
                        // retrying would never end the loop.
                        if (perlu > 0)
                        {
                            perlu -= dibuat;
                            if (perlu > 0 && dibuat == 0) perlu = 0;
                        }
                        yCursor = yCursor + blockH + gap;
                        barisAwalBaru = false;
                        // Clamping to zero ends the loop for a filler after its single block.
                        if (perlu < 0) perlu = 0;
                    }
                }

                // The last sheet is finished here because the loop only finishes a sheet when it
                // moves on to a new one.
                try { app.Optimization = false; } catch { }
                FinishSheet(app, halLayout, sW, sH, patD, patJ, bentuk);
                doc.EndCommandGroup();
                grupTerbuka = false;
                try { app.Optimization = false; } catch { }
                try { doc.ClearSelection(); } catch { }
                // Activating and fitting the first layout sheet is best effort; a failure here
                // leaves the finished layout as it is.
                try
                {
                    Page pgFirst = doc.Pages[(int)idxHalAwal];
                    pgFirst.Activate();
                    dynamic aw = app.ActiveWindow;
                    aw.ActiveView.SetFitToPage();
                    aw.Refresh();
                }
                catch { }

                // objGenap counts top-level shapes on the active layer of every page, and objOut
                // counts those on the layout sheets only, including the mark group. tumpuk sums
                // overlapping pairs sheet by sheet, so stickers on different sheets are never
                // compared.
                long objOut = 0, objGenap = 0, tumpuk = 0;
                try
                {
                    foreach (Page pgS in doc.Pages)
                    {
                        try { objGenap += pgS.ActiveLayer.Shapes.Count; } catch { }
                    }
                    foreach (Page lb in lembarDibuat)
                    {
                        try { objOut += lb.ActiveLayer.Shapes.Count; } catch { }
                        tumpuk += HitungTumpuk(lb, sW, sH);
                    }
                }
                catch { }

                // The filler label is printed only when fillers and targeted designs are mixed in
                // one run.
                bool adaFiller = false, adaTarget = false;
                for (int k = 0; k < n; k++)
                {
                    if (isF[k]) adaFiller = true;
                    else adaTarget = true;
                }

                StringBuilder sb = new StringBuilder();
                sb.Append("Selesai!\n\n");
                for (int j = 0; j < n; j++)
                {
                    // Report lines are numbered by placement order, so the first line is the first
                    // design placed, which is not necessarily the first one selected.
                    int drawn = urutan[j];
                    sb.Append("Desain ").Append(j + 1)
                      .Append(" (").Append(LayoutEngine.FmtMm(dW[drawn]))
                      .Append(" x ").Append(LayoutEngine.FmtMm(dH[drawn]))
                      .Append(" mm): ").Append(buatan[drawn]).Append(" pcs");
                    if (isF[drawn] && adaFiller && adaTarget)
                        sb.Append(" (pengisi)");
                    sb.Append("\n");
                }
                sb.Append("\nTotal ").Append(totalBuat).Append(" stiker di ")
                  .Append(lembar).Append(" halaman LAYOUT (")
                  .Append(LayoutEngine.FmtMm(sW)).Append(" x ")
                  .Append(LayoutEngine.FmtMm(sH)).Append(" mm).");
                if (adaPutar)
                    sb.Append("\nSebagian desain diputar 90 derajat supaya muat lebih rapat.");
                // The mark note follows GambarPatokan: nothing when patD is 0, otherwise the
                // corner-bar wording for PersegiPanjang or the dot wording with its size.
                if (patD > 0)
                {
                    if (bentuk == LayoutForm.PersegiPanjang)
                        sb.Append("\nPatokan siku cutting (garis 1 pt) dibuat di 4 sudut tiap lembar, digrup jadi satu.");
                    else
                        sb.Append("\nTitik patokan cutting ").Append(LayoutEngine.FmtMm(patD))
                          .Append(" mm dibuat di 4 sudut tiap lembar, digrup jadi satu.");
                }
                if (gagal > 0)
                    sb.Append("\nCatatan: ").Append(gagal).Append(" stiker gagal dibuat.");
                sb.Append("\nCek isi dokumen: objek di halaman LAYOUT terhitung ")
                  .Append(objOut).Append(" (desain + titik patokan); total objek dokumen ")
                  .Append(objGenap).Append(".");
                sb.Append("\nCek tumpuk: ").Append(tumpuk)
                  .Append(" pasang stiker bertumpuk.");

                // Made is written back by input index, so it matches designs rather than urutan.
                for (int i = 0; i < n; i++)
                    designs[i].Made = buatan[i];

                report.Success = true;
                report.Message = sb.ToString();
                report.TotalMade = totalBuat;
                report.Sheets = lembar;
                report.Failed = gagal;
                report.Overlaps = tumpuk;
                report.LayoutObjects = objOut;
                report.TotalObjects = objGenap;
                report.AnyRotated = adaPutar;
                return report;
            }
            catch (Exception ex)
            {
                // Closes the command group if it is still open and turns Optimization off; the
                // message names the last phase reached.
                try { if (grupTerbuka) doc.EndCommandGroup(); } catch { }
                try { app.Optimization = false; } catch { }
                return Fail(report, "Ada error di tahap: " + tahap + "\n" + ex.Message +
                    "\n\nScreenshot pesan ini dan kirim ke TorroLix.");
            }
            finally
            {
                if (unitDiubah)
                {
                    try { doc.Unit = unitAsal; } catch { }
                }
            }
        }

        /// <summary>
        /// Overwrites only Success and Message on the given report and returns the same instance,
        /// so any fields set earlier keep their values.
        /// </summary>
        private static LayoutReport Fail(LayoutReport rep, string msg)
        {
            rep.Success = false;
            rep.Message = msg;
            return rep;
        }

        /// <summary>
        /// Reads the active page size in millimetres, in whatever unit the document currently uses
        /// (see ReadPageSize). It returns false when there is no page, when a size is
        /// not positive, or on any exception; both outputs are 0 when there is no page or when an
        /// exception occurs.
        /// </summary>
        public static bool TryGetSheetSize(Document doc, out double sW, out double sH)
        {
            sW = 0; sH = 0;
            try
            {
                Page p = doc.ActivePage;
                if (p == null) return false;
                sW = ReadPageSize(p.SizeWidth, doc.Unit);
                sH = ReadPageSize(p.SizeHeight, doc.Unit);
                return sW > 0 && sH > 0;
            }
            catch { return false; }
        }

        private static double ReadPageSize(double raw, cdrUnit unit)
        {
            // A value in millimetres is kept; in any other unit, values under 100 are treated as
            // inches and multiplied by 25.4, and larger values as millimetres. The result is
            // rounded half up to 0.1 mm: 11.69 in gives 296.926, which becomes 296.9 mm, and 210
            // stays 210.
            double mm = raw < 100 && unit != cdrUnit.cdrMillimeter ? raw * 25.4 : raw;
            return Math.Floor(mm * 10 + 0.5) / 10;
        }

        private static void SimBlokPilih(
            double yCursor, double dW, double dH, double gap, double sW, double sH, double mrg,
            long perlu,
            out long qtyBlok, out long rows, out List<int> colsBaris, out bool pakaiPutar,
            out double pw, out double ph)
        {
            // By default nothing fits and the design is upright, which is what the caller sees if
            // every simulation places nothing.
            qtyBlok = 0; rows = 0; colsBaris = new List<int>();
            pakaiPutar = false; pw = dW; ph = dH;
            // For a filler, the orientation that places more pieces in one block wins, and a tie
            // keeps the design upright. A final simulation with the chosen size supplies the rows
            // and the column count of each row.
            if (perlu < 0)
            {
                LayoutEngine.SimResult normal = LayoutEngine.SimBlok(yCursor, dW, dH, gap,
                    sW, sH, mrg, perlu, false);
                LayoutEngine.SimResult diputar = LayoutEngine.SimBlok(yCursor, dH, dW, gap, sW, sH, mrg,
                    perlu, false);
                if (diputar.Qty > normal.Qty) pakaiPutar = true;
                pw = pakaiPutar ? dH : dW; ph = pakaiPutar ? dW : dH;
                LayoutEngine.SimResult fin = LayoutEngine.SimBlok(yCursor, pw, ph, gap, sW, sH, mrg,
                    perlu, false);
                qtyBlok = fin.Qty; rows = fin.Rows; colsBaris = fin.ColsPerRow;
                return;
            }
            // For a target, both orientations are simulated with the last flag true and compared
            // by block Height; rotation is chosen only if it gives a strictly shorter block. The
            // final simulation with the flag false supplies the quantity and row layout that are
            // actually placed.
            LayoutEngine.SimResult sim = LayoutEngine.SimBlok(yCursor, dW, dH, gap, sW, sH, mrg,
                perlu, true);
            LayoutEngine.SimResult simTurn = LayoutEngine.SimBlok(yCursor, dH, dW, gap, sW, sH, mrg,
                perlu, true);
            if (simTurn.Height < sim.Height) pakaiPutar = true;
            pw = pakaiPutar ? dH : dW; ph = pakaiPutar ? dW : dH;
            LayoutEngine.SimResult final = LayoutEngine.SimBlok(yCursor, pw, ph, gap, sW, sH, mrg,
                perlu, false);
            qtyBlok = final.Qty; rows = final.Rows; colsBaris = final.ColsPerRow;
            // If the chosen orientation places nothing, the other one is tried and adopted only if
            // it places something. Otherwise qtyBlok stays 0 and the caller treats the sheet as
            // full.
            if (qtyBlok <= 0)
            {
                pw = pakaiPutar ? dW : dH; ph = pakaiPutar ? dH : dW;
                final = LayoutEngine.SimBlok(yCursor, pw, ph, gap, sW, sH, mrg, perlu, false);
                if (final.Qty > 0)
                {
                    pakaiPutar = !pakaiPutar;
                    qtyBlok = final.Qty; rows = final.Rows; colsBaris = final.ColsPerRow;
                }
            }
        }

        /// <summary>
        /// Places up to qtyBlok copies of template in rows on pg, starting at yCursor, and returns
        /// how many were made. Each failed copy is added to gagal, and adaPutar is set whenever a
        /// rotation succeeds.
        /// </summary>
        private static long PlaceBlock(Application app, Document doc, Shape template,
            Page pg, double yCursor,
            double pw, double ph, double gap, double sW, double sH, double mrg,
            long qtyBlok, long rows, List<int> colsBaris, bool pakaiPutar,
            ref bool adaPutar, ref long gagal)
        {
            long dibuat = 0;
            // The template alone must be selected before Copy, because the selection range is what
            // goes to the clipboard. Every later PasteOne call pastes this clipboard content.
            try { doc.ClearSelection(); } catch { }
            try { template.AddToSelection(); } catch { }
            try { doc.SelectionRange.Copy(); } catch { }

            // prevRow keeps the shapes of the last row that placed anything, prevRowIdx its row
            // number and prevRowCount its size. Later rows are made by duplicating that row
            // downward instead of pasting.
            List<Shape> prevRow = new List<Shape>();
            long prevRowIdx = 0;
            long prevRowCount = 0;

            for (long row = 1; row <= rows; row++)
            {
                if (dibuat >= qtyBlok) break;
                // The column count comes from colsBaris for this row, where a missing entry means
                // 0, and is capped by what remains. For example, qtyBlok 10 with 4 per row gives
                // rows of 4, 4 and 2.
                int colsThis = row - 1 < colsBaris.Count ? colsBaris[(int)row - 1] : 0;
                if (colsThis > qtyBlok - dibuat) colsThis = (int)(qtyBlok - dibuat);
                if (colsThis <= 0) continue;

                double drawX = mrg;
                // Row centre in page coordinates, where y grows upward from the bottom edge while
                // yCursor counts down from the top. With sH 297, yCursor 10, ph 20, gap 2 and row
                // 2, this gives 297 − (10 + 22 + 10) = 255.
                double drawY = sH - (yCursor + (row - 1) * (ph + gap) + ph / 2.0);
                List<Shape> thisRow = new List<Shape>();
                long placedThis = 0;

                // The first row that places anything is built from one pasted copy, rotated if
                // needed, then duplicated sideways by pw + gap for each further column. A failed
                // paste counts the whole row as failed.
                if (prevRowCount == 0)
                {
                    Shape first = PasteOne(doc, pg);
                    if (first == null) gagal += colsThis;
                    else
                    {
                        if (pakaiPutar)
                        {
                            try { first.Rotate(90); adaPutar = true; } catch { }
                        }
                        double wantX = drawX + pw / 2.0;
                        // The centre is set and read back up to three times until it lies within 1
                        // mm of the target, because every later copy is offset from this shape.
                        for (int att = 0; att < 3; att++)
                        {
                            try { first.CenterX = wantX; first.CenterY = drawY; } catch { }
                            double rx = 0, ry = 0;
                            try { rx = first.CenterX; ry = first.CenterY; } catch { }
                            if (Math.Abs(rx - wantX) <= 1 && Math.Abs(ry - drawY) <= 1) break;
                        }
                        placedThis = 1;
                        thisRow.Add(first);
                        Shape cur = first;
                        for (int k = 2; k <= colsThis; k++)
                        {
                            Shape dup = null;
                            try { dup = cur.Duplicate(pw + gap, 0); } catch { }
                            // If Duplicate fails, a new copy is pasted. It needs its own rotation,
                            // because it comes from the clipboard and not from the rotated
                            // neighbour.
                            if (dup == null)
                            {
                                dup = PasteOne(doc, pg);
                                if (dup != null && pakaiPutar)
                                {
                                    try { dup.Rotate(90); adaPutar = true; } catch { }
                                }
                            }
                            if (dup != null)
                            {
                                double wantCx = drawX + pw / 2.0 + (k - 1) * (pw + gap);
                                try
                                {
                                    // A duplicate normally lands at the offset already, so its
                                    // centre is reset only when it is more than 1 mm off.
                                    if (Math.Abs(dup.CenterX - wantCx) > 1 || Math.Abs(dup.CenterY - drawY) > 1)
                                    {
                                        dup.CenterX = wantCx;
                                        dup.CenterY = drawY;
                                    }
                                }
                                catch { }
                                placedThis++;
                                thisRow.Add(dup);
                                cur = dup;
                            }
                            else gagal++;
                        }
                    }
                }
                else
                {
                    bool belum = false;
                    long made = 0;
                    // When the column count matches, each shape of the previous row is duplicated
                    // straight down by (ph + gap) times the row distance, which also bridges rows
                    // that placed nothing. For example, two rows apart with ph 20 and gap 2 moves
                    // 44 mm. Partial failures are counted in gagal and the row keeps what was
                    // made.
                    if (colsThis == prevRowCount)
                    {
                        for (int c = 0; c < prevRowCount; c++)
                        {
                            Shape d = null;
                            try { d = prevRow[c].Duplicate(0, -(ph + gap) * (row - prevRowIdx)); } catch { }
                            if (d != null) { made++; thisRow.Add(d); }
                            else gagal++;
                        }
                        if (made == 0) belum = true;
                    }
                    else belum = true;

                    // A differing count, or nothing duplicated, rebuilds the row column by column.
                    // Each column is duplicated down from the previous row where that column
                    // exists, otherwise sideways from the last shape of this row, and pasted as a
                    // last resort; each shape is then centred explicitly.
                    if (belum)
                    {
                        made = 0;
                        thisRow.Clear();
                        for (int k = 1; k <= colsThis; k++)
                        {
                            Shape d = null;
                            try
                            {
                                if (k <= prevRowCount)
                                    d = prevRow[k - 1].Duplicate(0, -(ph + gap) * (row - prevRowIdx));
                                else if (made > 0)
                                    d = thisRow[(int)made - 1].Duplicate(pw + gap, 0);
                            }
                            catch { }
                            if (d == null)
                            {
                                d = PasteOne(doc, pg);
                                if (d != null && pakaiPutar)
                                {
                                    try { d.Rotate(90); adaPutar = true; } catch { }
                                }
                            }
                            if (d != null)
                            {
                                try
                                {
                                    d.CenterX = drawX + pw / 2.0 + (k - 1) * (pw + gap);
                                    d.CenterY = drawY;
                                }
                                catch { }
                                made++;
                                thisRow.Add(d);
                            }
                            else gagal++;
                        }
                    }
                    placedThis = made;
                }

                // A row that placed nothing leaves prevRow unchanged, so the next row duplicates
                // from the last successful row with a larger offset.
                if (placedThis > 0)
                {
                    prevRowCount = placedThis;
                    prevRow = new List<Shape>(thisRow);
                    prevRowIdx = row;
                    dibuat += placedThis;
                }
                try
                {
                    app.Optimization = false;
                    app.Optimization = true;
                }
                catch { }
            }
            return dibuat;
        }

        /// <summary>
        /// Pastes the clipboard onto the page's active layer and reads the pasted shapes back from
        /// the selection. Several shapes are grouped so that each sticker is one shape; if grouping
        /// fails, the first shape is returned. The result is null on an empty paste or any error.
        /// </summary>
        private static Shape PasteOne(Document doc, Page pg)
        {
            try
            {
                pg.Activate();
                pg.ActiveLayer.Paste();
                ShapeRange r = doc.SelectionRange;
                if (r == null || r.Count == 0) return null;
                if (r.Count > 1)
                {
                    try
                    {
                        Shape g = r.Group();
                        if (g != null) return g;
                    }
                    catch { }
                }
                foreach (Shape s in r)
                    return s;
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Adds one page of the sheet size and activates it, so that pastes and created shapes go
        /// onto it. The page is named with the sheet number, and a naming failure is ignored.
        /// </summary>
        private static Page BuatLembar(Document doc, double sW, double sH, long nomor)
        {
            Page pg = doc.AddPagesEx(1, sW, sH);
            pg.Activate();
            try { pg.Name = "LAYOUT " + nomor; } catch { }
            return pg;
        }

        private static void FinishSheet(Application app, Page pg, double sW, double sH,
            double patD, double patJ, int bentuk)
        {
            // Centring must come before the marks are drawn; otherwise the marks would be part of
            // the bounding box and would be shifted off their fixed corner positions.
            TengahkanSusunan(pg, sW, sH);
            GambarPatokan(app, pg, sW, sH, patD, patJ, bentuk);
        }

        /// <summary>
        /// Moves every shape on the active layer by the same offset so the bounding box of the
        /// arrangement is centred on the sheet. For example, content spanning x 10–190 on a 210 mm
        /// sheet has its centre at 100 and moves 5 mm right. Shifts under 0.05 mm on both axes are
        /// skipped, and a read error leaves the sheet untouched.
        /// </summary>
        private static void TengahkanSusunan(Page pg, double sW, double sH)
        {
            double xMin = Huge, xMax = -Huge, yMin = Huge, yMax = -Huge;
            bool ada = false;
            try
            {
                foreach (Shape s in pg.ActiveLayer.Shapes)
                {
                    if (s.LeftX < xMin) xMin = s.LeftX;
                    if (s.RightX > xMax) xMax = s.RightX;
                    if (s.BottomY < yMin) yMin = s.BottomY;
                    if (s.TopY > yMax) yMax = s.TopY;
                    ada = true;
                }
            }
            catch { return; }
            if (!ada || xMax <= xMin) return;
            double geserX = sW / 2 - (xMin + xMax) / 2;
            double geserY = sH / 2 - (yMin + yMax) / 2;
            if (Math.Abs(geserX) < 0.05 && Math.Abs(geserY) < 0.05) return;
            try
            {
                foreach (Shape s in pg.ActiveLayer.Shapes)
                {
                    s.CenterX = s.CenterX + geserX;
                    s.CenterY = s.CenterY + geserY;
                }
            }
            catch { }
        }

        /// <summary>
        /// Draws black registration marks inset patJ from each sheet edge and then groups them; a
        /// patD of 0 draws nothing. PersegiPanjang draws two 10 × 0.35 mm bars per corner forming
        /// an L whose outer edges lie at patJ, so patD only switches it on. For example, patJ 5 puts
        /// the bottom-left vertical bar over x 5–5.35 and y 5–15. Bulat draws four circles of
        /// diameter patD centred patJ from both edges.
        /// </summary>
        private static void GambarPatokan(Application app, Page pg,
            double sW, double sH, double patD, double patJ, int bentuk)
        {
            if (patD <= 0) return;
            List<Shape> kumpul = new List<Shape>();
            Layer layer = pg.ActiveLayer;
            Color hitam = null;
            try { hitam = app.CreateRGBColor(0, 0, 0); } catch { }

            if (bentuk == LayoutForm.PersegiPanjang)
            {
                double L = 10;
                double T = 0.35;
                BuatLengan(layer, kumpul, hitam, patJ + T / 2, patJ + L / 2, T, L);
                BuatLengan(layer, kumpul, hitam, patJ + L / 2, patJ + T / 2, L, T);
                BuatLengan(layer, kumpul, hitam, sW - patJ - T / 2, patJ + L / 2, T, L);
                BuatLengan(layer, kumpul, hitam, sW - patJ - L / 2, patJ + T / 2, L, T);
                BuatLengan(layer, kumpul, hitam, patJ + T / 2, sH - patJ - L / 2, T, L);
                BuatLengan(layer, kumpul, hitam, patJ + L / 2, sH - patJ - T / 2, L, T);
                BuatLengan(layer, kumpul, hitam, sW - patJ - T / 2, sH - patJ - L / 2, T, L);
                BuatLengan(layer, kumpul, hitam, sW - patJ - L / 2, sH - patJ - T / 2, L, T);
            }
            else
            {
                double rPat = patD / 2.0;
                double[,] koor = {
                    { patJ,        sH - patJ        },
                    { sW - patJ,   sH - patJ        },
                    { patJ,        patJ             },
                    { sW - patJ,   patJ             }
                };
                for (int k = 0; k < 4; k++)
                {
                    try
                    {
                        Shape c = layer.CreateEllipse2(
                            koor[k, 0], koor[k, 1], rPat, rPat, 90, 90, false);
                        if (hitam != null) c.Fill.ApplyUniformFill(hitam);
                        kumpul.Add(c);
                    }
                    catch { }
                }
            }

            // Grouping is tried through a new ShapeRange and then through the document selection.
            // The group gets the fixed name that HitungTumpuk uses to skip it, while a single mark
            // is left ungrouped and unnamed.
            if (kumpul.Count > 1)
            {
                Shape grupObj = null;
                try
                {
                    if (pg.Parent is Document)
                    {
                        ShapeRange sr = new ShapeRange();
                        foreach (Shape s in kumpul) sr.Add(s);
                        grupObj = sr.Group();
                    }
                }
                catch { grupObj = null; }
                if (grupObj == null)
                {
                    try
                    {
                        ShapeRange sr2 = new ShapeRange();
                        foreach (Shape s in kumpul) sr2.Add(s);
                        grupObj = sr2.Group();
                    }
                    catch { grupObj = null; }
                }
                if (grupObj == null)
                {
                    try
                    {
                        Document dDoc = pg.Parent as Document;
                        if (dDoc != null)
                        {
                            dDoc.ClearSelection();
                            foreach (Shape s in kumpul) s.AddToSelection();
                            grupObj = dDoc.SelectionRange.Group();
                        }
                    }
                    catch { grupObj = null; }
                }
                if (grupObj != null)
                {
                    try { grupObj.Name = "PATOKAN PRIRAVAN"; } catch { }
                }
            }
        }

        /// <summary>
        /// Creates a w × h rectangle at the origin, fills it black when a colour is available, then
        /// moves its centre to (cx, cy). On any error the bar is skipped and is not added to
        /// kumpul.
        /// </summary>
        private static void BuatLengan(Layer layer, List<Shape> kumpul, Color hitam,
            double cx, double cy, double w, double h)
        {
            try
            {
                Shape s = layer.CreateRectangle2(
                    0, 0, w, h,
                    0, 0, 0, 0);
                if (hitam != null) s.Fill.ApplyUniformFill(hitam);
                s.CenterX = cx;
                s.CenterY = cy;
                kumpul.Add(s);
            }
            catch { }
        }

        /// <summary>
        /// Counts pairs of shapes on the sheet's active layer whose boxes overlap by more than 1 mm
        /// on both axes. It ignores the mark group, shapes covering over 80% of the sheet in both
        /// directions and shapes of 100 mm² or less. At most 2000 shapes are compared, each pair
        /// once.
        /// </summary>
        private static long HitungTumpuk(Page pg, double sW, double sH)
        {
            long ganda = 0;
            try
            {
                List<Shape> list = new List<Shape>();
                List<double> ll = new List<double>();
                List<double> rr = new List<double>();
                List<double> tt = new List<double>();
                List<double> bb = new List<double>();
                foreach (Shape s in pg.ActiveLayer.Shapes)
                {
                    string nm = "";
                    try { nm = s.Name ?? ""; } catch { }
                    if (nm == "PATOKAN PRIRAVAN") continue;
                    double cw = 0, ch = 0;
                    try { cw = s.SizeWidth; ch = s.SizeHeight; }
                    catch { continue; }
                    if (cw > 0.8 * sW && ch > 0.8 * sH) continue;
                    if (cw * ch <= 100) continue;
                    if (list.Count >= 2000) break;
                    list.Add(s);
                    try
                    {
                        ll.Add(s.LeftX); rr.Add(s.RightX); tt.Add(s.TopY); bb.Add(s.BottomY);
                    }
                    catch { list.RemoveAt(list.Count - 1); }
                }
                for (int i = 0; i < list.Count - 1; i++)
                {
                    for (int j = i + 1; j < list.Count; j++)
                    {
                        // Example: if A's right edge is at 50 and B's left edge at 49.5, the check
                        // 49.5 + 1 < 50 fails, so touching or nearly touching neighbours are not
                        // counted.
                        if (ll[i] + 1 < rr[j] && ll[j] + 1 < rr[i] &&
                            bb[i] + 1 < tt[j] && bb[j] + 1 < tt[i])
                        {
                            ganda++;
                        }
                    }
                }
            }
            catch { }
            return ganda;
        }
    }
}
