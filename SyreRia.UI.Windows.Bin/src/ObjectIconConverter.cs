using SyreRia.UI.Common;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace SyreRia.UI.Windows
{
    /// <summary>
    /// StatusItem icons are urls - this converter will convert the url into icon
    /// </summary>
    public class ObjectIconConverter : IValueConverter
    {
        /// <summary>
        /// Names are looked up in the ApplicationIcons resources of SyreRia.UI.Common, the assembly
        /// that holds them.
        /// </summary>
        private static ResourceManager ResourceMgr = new ResourceManager("SyreRia.UI.Common.Resources.ApplicationIcons", typeof(Common.Utils).Assembly);

        /// <summary>
        /// Convert icon specification to bitmap image.
        /// </summary>
        /// <param name="resource_name">Image resource name</param>
        /// <returns>A bitmap image</returns>
        private static BitmapImage GetBitmapImageFromResource(string resource_name)
        {
            // The stream is not disposed here because it becomes the image's StreamSource. If the
            // resource name is unknown, the cast yields null and Save throws.
            var ms = new MemoryStream();
            var bitmap = (Bitmap)ResourceMgr.GetObject(resource_name);
            // PNG keeps the bitmap's transparency.
            bitmap.Save(ms, ImageFormat.Png);

            BitmapImage result = new BitmapImage();
            result.BeginInit();
            result.StreamSource = ms;
            result.EndInit();

            return result;
        }

        /// <summary>
        /// Convert method (from StatusItem to image)
        /// </summary>
        /// <param name="value"></param>
        /// <param name="target_type"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(object value, Type target_type, object parameter, CultureInfo culture)
        {
            string icon_url = null;

            if (value is StatusItem)
            {
                icon_url = (value as StatusItem).IconUrl;
            }
            else if (value is PopupWindowMessage)
            {
                icon_url = (value as PopupWindowMessage).IconUrl;
            }
            else if (value is string)
            {
                icon_url = value as string;
            }

            if (!String.IsNullOrEmpty(icon_url))
            {
                if (icon_url.StartsWith("syreria://"))
                {
                    return GetBitmapImageFromResource(icon_url.Substring(10));
                }

                // Any other non-empty string must be an absolute URI, or the Uri constructor
                // throws.
                return new BitmapImage(new Uri(icon_url));
            }

            // A null or empty URL, or a value of any other type, shows the warning icon.
            return GetBitmapImageFromResource("warning");
        }

        /// <summary>
        /// ConvertBack is not supported for this converter
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The converter is used one way only.
            return null;
        }
    }
}
