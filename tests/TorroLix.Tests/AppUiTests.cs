/*
 * Checks that AppUI.xslt and then UserUI.xslt, applied to a bare UI configuration, add a menu item
 * that opens a docker hosting the WPF DockerUI class. The bare configuration has empty items and
 * dockers lists and one command bar with an empty menu. The assertions follow guidRef links from
 * the menu item to its command, and from the docker to its hosted item.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;
using Xunit;

namespace TorroLix.Tests
{
    public class AppUiTests
    {
        private static XDocument Terapkan(string xslt, XDocument ruang)
        {
            var t = new XslCompiledTransform();
            // The stylesheet is looked up next to the test assembly, so both XSLT files must be
            // copied to the output folder.
            t.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, xslt));
            var hasil = new XDocument();
            using (XmlWriter w = hasil.CreateWriter()) t.Transform(ruang.CreateReader(), w);
            return hasil;
        }

        [Fact]
        public void MenuMembukaDockerYangMemuatDockerUI()
        {
            var ruang = XDocument.Parse("<uiConfig><items/><dockers/><commandBars>"
                + "<commandBarData guid='7c905e5b-13f0-4e6d-b1c4-7ca7e8ff2d66'><menu/></commandBarData>"
                + "</commandBars></uiConfig>");

            XDocument ui = Terapkan("UserUI.xslt", Terapkan("AppUI.xslt", ruang));

            string tombol = ui.Descendants("menu").Single().Element("item").Attribute("guidRef").Value;
            XElement perintah = ui.Descendants("itemData").Single(e => (string)e.Attribute("guid") == tombol);
            XElement docker = ui.Descendants("dockerData").Single();
            Assert.Equal("*Docker('" + (string)docker.Attribute("guid") + "')", (string)perintah.Attribute("check"));
            string isi = (string)docker.Descendants("item").Single().Attribute("guidRef");
            XElement host = ui.Descendants("itemData").Single(e => (string)e.Attribute("guid") == isi);
            Assert.Equal("wpfhost", (string)host.Attribute("type"));
            Assert.EndsWith("\\TorroLix.dll,TorroLix.DockerUI", (string)host.Attribute("hostedType"));
        }
    }
}
