/*
 * Holds the layout distances in millimetres and the Bentuk choice, and loads and saves them
 * through LocalStore in settings.json. Load starts from the field defaults and replaces each one
 * only when its key is present and parses. A missing or damaged file therefore leaves the defaults
 * in place. Save writes every field back with the invariant culture, which matches how Load reads
 * them.
 */
using System.Collections.Generic;
using System.Globalization;

namespace TorroLix
{
    public class LayoutSettings
    {
        public double GapMm = 3;
        public double MarginMm = 5;
        public double PatokMm = 5;
        public double PatokJarakMm = 10;
        public int Bentuk = LayoutForm.Bulat;

        public static LayoutSettings Load()
        {
            LayoutSettings s = new LayoutSettings();
            try
            {
                Dictionary<string, string> d = LocalStore.ReadFlatJson(LocalStore.SettingsPath);
                double v;
                // The invariant culture means the file always uses a dot as the decimal separator,
                // whatever the system locale. A value of 2.5 is therefore read the same way on
                // every machine.
                if (d.ContainsKey("jarak") && double.TryParse(d["jarak"], NumberStyles.Any, CultureInfo.InvariantCulture, out v)) s.GapMm = v;
                if (d.ContainsKey("margin") && double.TryParse(d["margin"], NumberStyles.Any, CultureInfo.InvariantCulture, out v)) s.MarginMm = v;
                if (d.ContainsKey("patokan") && double.TryParse(d["patokan"], NumberStyles.Any, CultureInfo.InvariantCulture, out v)) s.PatokMm = v;
                if (d.ContainsKey("patokanJarak") && double.TryParse(d["patokanJarak"], NumberStyles.Any, CultureInfo.InvariantCulture, out v)) s.PatokJarakMm = v;
                int bv;
                // Only Bulat or PersegiPanjang are accepted; any other number keeps the default,
                // Bulat.
                if (d.ContainsKey("bentuk") && int.TryParse(d["bentuk"], out bv) && (bv == LayoutForm.Bulat || bv == LayoutForm.PersegiPanjang)) s.Bentuk = bv;
            }
            catch { }
            return s;
        }

        public void Save()
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            d["jarak"] = GapMm.ToString(CultureInfo.InvariantCulture);
            d["margin"] = MarginMm.ToString(CultureInfo.InvariantCulture);
            d["patokan"] = PatokMm.ToString(CultureInfo.InvariantCulture);
            d["patokanJarak"] = PatokJarakMm.ToString(CultureInfo.InvariantCulture);
            d["bentuk"] = Bentuk.ToString(CultureInfo.InvariantCulture);
            // Writes all five keys and replaces the whole file.
            LocalStore.WriteFlatJson(LocalStore.SettingsPath, d);
        }
    }

    /// <summary>
    /// Values of LayoutSettings.Bentuk: round dots, or corner bars (ComboBox order: Bulat first).
    /// </summary>
    public static class LayoutForm
    {
        public const int Bulat = 1;
        public const int PersegiPanjang = 2;
    }
}
