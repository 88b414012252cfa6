/*
 * Converts a bool into a Grid row or column size: true takes one star share of the space, and
 * false gives zero pixels. A non-bool value returns UnsetValue. ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace QuataLin.UI.Global.Converters
{
  public class BoolToGridLength : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      if (!(value is bool))
        return DependencyProperty.UnsetValue;
      if ((bool) value)
        return new GridLength(1.0, GridUnitType.Star);
      return new GridLength(0.0);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      throw new NotImplementedException();
    }
  }
}
