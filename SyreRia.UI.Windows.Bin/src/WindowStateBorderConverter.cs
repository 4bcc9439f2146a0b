/*
 * Turns a window state into a number for a binding: 0 when maximized and 1 for any other
 * WindowState. A value that is not a WindowState is returned unchanged, and ConvertBack throws, so
 * only one-way bindings can use it.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace SyreRia.UI.Windows
{
    public class WindowStateBorderConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is WindowState)
            {
                WindowState ws = (WindowState)value;
                switch (ws)
                {
                    case WindowState.Maximized:
                        // Returned as a boxed int; Normal or Minimized skip this case and get 1
                        // below.
                        return 0;
                }

                return 1;
            }

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
