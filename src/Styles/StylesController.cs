/*
 * Puts a light or a dark theme into the docker's resources as implicit styles, so the panel, its
 * text and its text boxes follow the host's UI colour scheme. The scheme is read through the
 * CorelDRAW Application; a scheme whose name says dark or black gives the dark theme, and an
 * unknown or unreadable preference keeps the light one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TorroLix.Styles
{
    public class StylesController
    {
        private readonly ResourceDictionary resources;
        private readonly Corel.Interop.VGCore.Application corelApp;
        /// <summary>
        /// The theme now merged into resources, replaced when the theme is loaded again.
        /// </summary>
        private ResourceDictionary tema;

        public StylesController(ResourceDictionary resources, Corel.Interop.VGCore.Application corelApp)
        {
            this.resources = resources;
            this.corelApp = corelApp;
        }

        public void LoadThemeFromPreference()
        {
            string skema = "";
            try { skema = Convert.ToString(corelApp.GetApplicationPreferenceValue("WindowScheme", "Colors")) ?? ""; }
            catch { }
            bool gelap = skema.IndexOf("dark", StringComparison.OrdinalIgnoreCase) >= 0
                         || skema.IndexOf("black", StringComparison.OrdinalIgnoreCase) >= 0;
            PasangTema(gelap);
        }

        private void PasangTema(bool gelap)
        {
            Brush latar = new SolidColorBrush(gelap ? Color.FromRgb(45, 45, 48) : Color.FromRgb(244, 244, 244));
            Brush teks = new SolidColorBrush(gelap ? Color.FromRgb(241, 241, 241) : Color.FromRgb(30, 30, 30));
            Brush kotak = new SolidColorBrush(gelap ? Color.FromRgb(62, 62, 66) : Colors.White);

            var baru = new ResourceDictionary();
            baru[typeof(StackPanel)] = Gaya(typeof(StackPanel), Panel.BackgroundProperty, latar);
            baru[typeof(TextBlock)] = Gaya(typeof(TextBlock), TextBlock.ForegroundProperty, teks);
            Style gayaKotak = Gaya(typeof(TextBox), Control.BackgroundProperty, kotak);
            gayaKotak.Setters.Add(new Setter(Control.ForegroundProperty, teks));
            baru[typeof(TextBox)] = gayaKotak;

            if (tema != null) resources.MergedDictionaries.Remove(tema);
            resources.MergedDictionaries.Add(baru);
            tema = baru;
        }

        private static Style Gaya(Type jenis, DependencyProperty properti, object nilai)
        {
            var s = new Style(jenis);
            s.Setters.Add(new Setter(properti, nilai));
            return s;
        }
    }
}
