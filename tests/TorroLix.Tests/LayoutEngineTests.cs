/*
 * Tests the layout engine's arithmetic, mostly on an A4 sheet (210 x 297 mm) with a 5 mm margin
 * and a 3 mm gap. It covers stacking rows of one design, choosing an order of designs across
 * sheets, the starting order, plain capacity and millimetre formatting.
 */
using Xunit;

namespace TorroLix.Tests
{
    public class LayoutEngineTests
    {
        [Fact]
        public void SimBlokMenumpukBarisSampaiBatasBawah()
        {
            // 50 x 30 on A4, margin 5, gap 3: 3 per row, rows at 5, 38, ... 236.
            LayoutEngine.SimResult penuh = LayoutEngine.SimBlok(5, 50, 30, 3, 210, 297, 5, -1, false);
            // Three pieces fit across, since 3 x 50 + 2 x 3 = 156 fits within 200 mm while four
            // need 206. The last row ends at 236 + 30 = 266, within 292, so Height is 266 - 5 =
            // 261.
            Assert.Equal(8, penuh.Rows);
            Assert.Equal(24, penuh.Qty);
            Assert.Equal(261, penuh.Height, 6);

            // A target stops at exactly that many pieces.
            LayoutEngine.SimResult sepuluh = LayoutEngine.SimBlok(5, 50, 30, 3, 210, 297, 5, 10, false);
            // Ten pieces take four rows, so Height is 3 x 33 + 30 = 129.
            Assert.Equal(10, sepuluh.Qty);
            Assert.Equal(new[] { 3, 3, 3, 3 }, sepuluh.ColsPerRow);
            Assert.Equal(129, sepuluh.Height, 6);

            // Below the last row only the wrapping run goes on from the top margin.
            LayoutEngine.SimResult bawah = LayoutEngine.SimBlok(270, 50, 30, 3, 210, 297, 5, 5, false);
            Assert.Equal(0, bawah.Qty);
            Assert.Equal(1e30, bawah.Height);
            Assert.Equal(5, LayoutEngine.SimBlok(270, 50, 30, 3, 210, 297, 5, 5, true).Qty);

            // Wider than the sheet: nothing fits.
            Assert.Equal(0, LayoutEngine.SimBlok(5, 250, 30, 3, 210, 297, 5, -1, false).Qty);
        }

        [Fact]
        public void UrutanTerbaikMemilihLembarTersedikitLaluSisaTerkecil()
        {
            long[] q = { 1, 1, 1 };
            double[] w = { 200, 200, 200 };
            double[] h = { 150, 130, 140 };

            // In order 0, 1, 2, the 150 and 130 designs share the first sheet and end at 288. The
            // 140 design goes to the second sheet and leaves 287 - 140 = 147.
            LayoutEngine.SimUrutan(new[] { 0, 1, 2 }, 3, q, w, h, 3, 210, 297, 5, out long lembar, out double sisa);
            Assert.Equal(2, lembar);
            Assert.Equal(147, sisa, 6);

            // In order 2, 0, 1, the 140 design stands alone on the first sheet. The 150 and 130
            // designs then take 283 mm of the second, leaving 4, so this order wins.
            int[] terbaik = LayoutEngine.UrutanTerbaik(q, w, h, 3, 3, 210, 297, 5);
            Assert.Equal(new[] { 2, 0, 1 }, terbaik);
            LayoutEngine.SimUrutan(terbaik, 3, q, w, h, 3, 210, 297, 5, out lembar, out sisa);
            Assert.Equal(2, lembar);
            Assert.Equal(4, sisa, 6);

            // A design that fits nowhere is dropped without adding a sheet.
            LayoutEngine.SimUrutan(new[] { 0 }, 1, new long[] { 3 }, new double[] { 400 }, new double[] { 400 },
                3, 210, 297, 5, out lembar, out sisa);
            // The remainder is the whole usable height, 297 - 2 x 5 = 287.
            Assert.Equal(1, lembar);
            Assert.Equal(287, sisa, 6);
        }

        [Fact]
        public void UrutanAwalDesainUtamaDuluLaluPengisiTerluasDulu()
        {
            double[] w = { 10, 30, 20, 40 };
            double[] h = { 10, 30, 20, 40 };
            bool[] pengisi = { true, false, true, false };
            // Main designs 3 and 1 come before fillers 2 and 0, each group largest first.
            Assert.Equal(new[] { 3, 1, 2, 0 }, LayoutEngine.UrutanAwal(w, h, pengisi, 4));
        }

        [Fact]
        public void KapasitasSederhanaMemakaiOrientasiTerbaik()
        {
            // At 50 wide, 3 x 8 = 24 pieces fit; turned to 30 wide, 6 x 5 = 30 fit, and the larger
            // count is kept. A zero or negative size gives 0.
            Assert.Equal(30, LayoutEngine.KapasitasSederhana(50, 30, 3, 200, 280));
            Assert.Equal(0, LayoutEngine.KapasitasSederhana(0, 30, 3, 200, 280));
            Assert.Equal(0, LayoutEngine.KapasitasSederhana(50, 30, 3, 200, -1));
        }

        [Fact]
        public void FmtMmSatuDesimalDenganKoma()
        {
            // Whole numbers get no trailing ",0".
            Assert.Equal("12,3", LayoutEngine.FmtMm(12.34));
            Assert.Equal("50", LayoutEngine.FmtMm(50));
        }
    }
}
