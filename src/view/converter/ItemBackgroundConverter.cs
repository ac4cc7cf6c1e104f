/*
 * Multi-value converter that stripes list rows. It looks up the current item's index in the
 * collection passed as the second bound value, then returns white for even indexes and light gray
 * for odd ones. With fewer than two values it always returns gray.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace lorverel.view.converter
{
    public class ItemBackgroundConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, 
            CultureInfo culture)
        {
            SolidColorBrush color = new SolidColorBrush();
            if (values.Length > 1)
            {
                var currentItem = values[0];
                dynamic listBoxItem = values[1];
                // Because values[1] is dynamic, IndexOf is resolved at runtime. An item that is
                // not found gives -1, and -1 % 2 is -1 in C#, so that row gets gray.
                var index = listBoxItem.IndexOf(currentItem);
                color.Color = index % 2 == 0 ? 
                    Color.FromRgb(255,255,255) : Color.FromRgb(240,239,245);
            }
            else
            {
                color.Color = Color.FromRgb(240,239,245);
            }
            return color;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, 
            CultureInfo culture)
        {
            return null;
        }
    }
}
