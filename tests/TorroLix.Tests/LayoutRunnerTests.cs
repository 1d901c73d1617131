/*
 * Runs whole layouts through LayoutRunner on an in-memory document whose first page is A4, then
 * inspects the pages it adds. Each run should add one LAYOUT page per sheet, holding a PATOKAN
 * PRIRAVAN group of marks and the placed stickers. It should report counts and a message and leave
 * the document's unit as it was, and a refused run adds no page. Positions are in millimetres,
 * with y growing upwards from the bottom edge.
 */
using System.Collections.Generic;
using System.Linq;
using Corel.Interop.VGCore;
using Xunit;

namespace TorroLix.Tests
{
    public class LayoutRunnerTests
    {
        private static Document DokumenA4(Application app, out Layer layer)
        {
            Document doc = app.CreateDocument();
            layer = doc.ActivePage.ActiveLayer;
            return doc;
        }

        /// <summary>
        /// Every shape on a sheet except the mark group counts as a placed sticker.
        /// </summary>
        private static List<Shape> Stiker(Page lembar, Shape patokan)
        {
            return lembar.ActiveLayer.Shapes.Where(s => s != patokan).ToList();
        }

        [Fact]
        public void SatuDesainMengisiSatuLembar()
        {
            var app = new Application();
            Document doc = DokumenA4(app, out Layer layer);
            // Inches are set so the test can check that Run puts the unit back afterwards.
            doc.Unit = cdrUnit.cdrInch;
            Shape desain = layer.CreateRectangle2(20, 20, 50, 50);
            desain.AddToSelection();
            // With Qty 0 and IsFiller set, the test expects the sheet to be filled, which takes 15
            // copies.
            var designs = new List<LayoutDesign> { new LayoutDesign { Template = desain, W = 50, H = 50, Qty = 0, IsFiller = true } };

            LayoutReport rep = LayoutRunner.Run(app, doc, designs, new LayoutSettings());

            Assert.True(rep.Success, rep.Message);
            Assert.Equal(15, rep.TotalMade);
            Assert.Equal(15, designs[0].Made);
            Assert.Equal(1, rep.Sheets);
            Assert.Equal(0, rep.Overlaps);
            Assert.Equal(2, doc.Pages.Count);
            Page lembar = doc.Pages[2];
            Assert.Equal("LAYOUT 1", lembar.Name);
            // Four round marks of 5 mm, centred 10 mm in from each edge, as one group.
            Shape patokan = lembar.ActiveLayer.Shapes.Single(s => s.Name == "PATOKAN PRIRAVAN");
            // The marks span from 10 - 2.5 = 7.5 to 200 + 2.5 = 202.5 across (195 mm) and from 7.5
            // to 289.5 upwards (282 mm).
            Assert.Equal(195, patokan.SizeWidth, 3);
            Assert.Equal(282, patokan.SizeHeight, 3);
            List<Shape> stiker = Stiker(lembar, patokan);
            Assert.Equal(15, stiker.Count);
            Assert.All(stiker, s => { Assert.Equal(50, s.SizeWidth, 3); Assert.Equal(50, s.SizeHeight, 3); });
            // The arrangement (3 x 5 with 3 mm gaps) is centred on the sheet.
            Assert.Equal(27, stiker.Min(s => s.LeftX), 3);
            Assert.Equal(17.5, stiker.Min(s => s.BottomY), 3);
            Assert.Equal(cdrUnit.cdrInch, doc.Unit);
            // The document records only the outermost closed command groups, so one entry means
            // the whole run is one undo step.
            Assert.Equal(new[] { "Priravan Layout" }, doc.UndoGroups);
            Assert.Same(lembar, doc.ActivePage);
        }

        [Fact]
        public void LembarDiBawah100MmTetapDalamMm()
        {
            var app = new Application();
            Document doc = DokumenA4(app, out Layer layer);
            doc.ActivePage.SizeWidth = 90;
            doc.ActivePage.SizeHeight = 60;
            // With a 5 mm margin, 80 x 50 mm remain, which is room for 3 x 2 pieces of 20 mm.
            Assert.True(LayoutRunner.TryGetSheetSize(doc, out double w, out double h));
            Assert.Equal(new[] { 90.0, 60.0 }, new[] { w, h });
            var designs = new List<LayoutDesign> { new LayoutDesign { Template = layer.CreateRectangle2(0, 0, 20, 20), W = 20, H = 20, IsFiller = true } };

            LayoutReport rep = LayoutRunner.Run(app, doc, designs, new LayoutSettings());

            Assert.True(rep.Success, rep.Message);
            Assert.Equal(6, rep.TotalMade);
            // The new sheet takes the size of the small page.
            Assert.Equal(90, doc.Pages[2].SizeWidth);
            Assert.Equal(60, doc.Pages[2].SizeHeight);
        }

        [Fact]
        public void BeberapaDesainBerlanjutKeLembarKedua()
        {
            var app = new Application();
            Document doc = DokumenA4(app, out Layer layer);
            var designs = new List<LayoutDesign>
            {
                new LayoutDesign { Template = layer.CreateRectangle2(0, 0, 50, 50), W = 50, H = 50, Qty = 20 },
                new LayoutDesign { Template = layer.CreateRectangle2(0, 0, 40, 30), W = 40, H = 30, Qty = 10 },
            };

            LayoutReport rep = LayoutRunner.Run(app, doc, designs, new LayoutSettings());

            Assert.True(rep.Success, rep.Message);
            Assert.Equal(2, rep.Sheets);
            Assert.Equal(30, rep.TotalMade);
            Assert.Equal(0, rep.Failed);
            Assert.Equal(0, rep.Overlaps);
            Assert.True(rep.AnyRotated);
            Assert.Equal(20, designs[0].Made);
            Assert.Equal(10, designs[1].Made);
            // Pages[1] is the original page, and the layout sheets follow it in order.
            Assert.Equal(new[] { "LAYOUT 1", "LAYOUT 2" }, doc.Pages.Skip(1).Select(p => p.Name));
            // The smaller design is placed first, turned to 30 x 40 (6 + 4), and the 50 x 50 design
            // fills three rows below it before it goes on to the second sheet.
            Shape pat1 = doc.Pages[2].ActiveLayer.Shapes.Single(s => s.Name == "PATOKAN PRIRAVAN");
            List<Shape> lembar1 = Stiker(doc.Pages[2], pat1);
            Assert.Equal(10, lembar1.Count(s => s.SizeWidth == 30 && s.SizeHeight == 40));
            Assert.Equal(9, lembar1.Count(s => s.SizeWidth == 50));
            Shape pat2 = doc.Pages[3].ActiveLayer.Shapes.Single(s => s.Name == "PATOKAN PRIRAVAN");
            Assert.Equal(11, Stiker(doc.Pages[3], pat2).Count(s => s.SizeWidth == 50));
            // The message numbers the designs in placement order, so the 40 x 30 design, second in
            // the list, is Desain 1.
            Assert.Contains("Desain 1 (40 x 30 mm): 10 pcs\nDesain 2 (50 x 50 mm): 20 pcs\n", rep.Message);
            Assert.Contains("Total 30 stiker di 2 halaman LAYOUT (210 x 297 mm).", rep.Message);
            // 32 matches the 30 stickers plus one mark group on each of the two sheets.
            Assert.Equal(32, rep.LayoutObjects);
        }

        [Fact]
        public void PatokanPersegiPanjangJadiSikuDiEmpatSudut()
        {
            var app = new Application();
            Document doc = DokumenA4(app, out Layer layer);
            var designs = new List<LayoutDesign> { new LayoutDesign { Template = layer.CreateRectangle2(0, 0, 50, 50), W = 50, H = 50, IsFiller = true } };
            var st = new LayoutSettings { Bentuk = LayoutForm.PersegiPanjang };

            LayoutReport rep = LayoutRunner.Run(app, doc, designs, st);

            Assert.True(rep.Success, rep.Message);
            // Eight bars whose outer edges lie 10 mm in from the sheet's edges.
            Shape patokan = doc.Pages[2].ActiveLayer.Shapes.Single(s => s.Name == "PATOKAN PRIRAVAN");
            Assert.Equal(10, patokan.LeftX, 3);
            Assert.Equal(10, patokan.BottomY, 3);
            Assert.Equal(200, patokan.RightX, 3);
            Assert.Equal(287, patokan.TopY, 3);
            // The report names the corner-mark style it drew.
            Assert.Contains("Patokan siku cutting", rep.Message);
        }

        [Theory]
        [InlineData(300, 300, 5, "lebih besar dari lembar")]
        [InlineData(50, 50, 110, "Margin terlalu besar")]
        public void YangTidakMuatDitolakTanpaHalamanBaru(double w, double h, double margin, string pesan)
        {
            var app = new Application();
            Document doc = DokumenA4(app, out Layer layer);
            doc.Unit = cdrUnit.cdrInch;
            // A 300 x 300 design exceeds the 210 x 297 sheet, and a 110 mm margin on each side
            // leaves 210 - 220 = -10 mm of width.
            var designs = new List<LayoutDesign> { new LayoutDesign { Template = layer.CreateRectangle2(0, 0, w, h), W = w, H = h, Qty = 5 } };

            LayoutReport rep = LayoutRunner.Run(app, doc, designs, new LayoutSettings { MarginMm = margin });

            Assert.False(rep.Success);
            Assert.Contains(pesan, rep.Message);
            // A refused run adds no page, counts nothing as made and still restores the unit.
            Assert.Equal(1, doc.Pages.Count);
            Assert.Equal(0, designs[0].Made);
            Assert.Equal(cdrUnit.cdrInch, doc.Unit);
        }

        [Fact]
        public void BeginDrawDanEndDrawJadiSatuLangkahUndo()
        {
            var app = new Application();
            Document doc = app.CreateDocument();

            // BeginDraw turns events off and optimisation on. EndDraw must restore both, leave
            // PreserveSelection false and close one outermost command group around the two
            // rectangles.
            app.BeginDraw();
            Assert.False(app.EventsEnabled);
            Assert.True(app.Optimization);
            doc.ActivePage.ActiveLayer.CreateRectangle2(0, 0, 10, 10);
            doc.ActivePage.ActiveLayer.CreateRectangle2(20, 0, 10, 10);
            app.EndDraw();

            Assert.Single(doc.UndoGroups);
            Assert.True(app.EventsEnabled);
            Assert.False(app.Optimization);
            Assert.False(doc.PreserveSelection);
        }
    }
}
