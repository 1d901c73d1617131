/*
 * Turns a resource name bound in WPF into a BitmapSource from the bitmaps in the assembly's
 * TorroLix.Properties.Resources. GetBitmap looks up the name with a fixed culture. Convert copies
 * the bitmap, gets a GDI handle from the copy, builds a WPF image from that handle and deletes
 * the handle. A null value or an unknown name gives null, and converting back is not supported.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Resources;
using System.Reflection;
using System.Globalization;

namespace TorroLix.Converters
{
    public class ResourceToMediaImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null) {return null;}

            // Get the resource as a GDI Bitmap and then clone it.
            Bitmap sourceBmp = GetBitmap( value.ToString() );
            if (sourceBmp == null) {return null;}  // The resource name wasn't valid.
            // The copy is the bitmap that gets disposed below, so sourceBmp itself is never
            // disposed here.
            Bitmap bmp = new Bitmap(sourceBmp);

            // Get an "hBitmap" from the one we have and then create a BitmapSource from it.
            System.IntPtr hBitmap = bmp.GetHbitmap();
            BitmapSource returnSource =
                System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                hBitmap, IntPtr.Zero, Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            // The returned image holds its own copy of the pixels, so the handle is deleted and
            // the copy disposed before returning.
            DeleteObject(hBitmap);
            bmp.Dispose();
            return returnSource;
        }

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        private Bitmap GetBitmap(string ResourceName)
        {
            // A new ResourceManager is created on every call.
            ResourceManager rm = new ResourceManager("TorroLix.Properties.Resources",
                System.Reflection.Assembly.GetExecutingAssembly());

            try
            {
                // The lookup uses this fixed culture instead of the current UI culture.
                CultureInfo ci = new CultureInfo("");
                // An unknown name makes GetObject return null, which Convert turns into a null
                // result. A resource that is not a bitmap throws on the cast.
                return ((Bitmap)(rm.GetObject(ResourceName, ci)));
            }
            catch (System.ArgumentNullException e)
            {
                throw e;
            }
        }
    }
}
