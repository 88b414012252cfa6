/*
 * Turns an int count into a Visibility. A count of zero is Visible and any other count is
 * Collapsed, and setting Not swaps the two. A non-int returns UnsetValue.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace QuataLin.UI.Global.Converters
{
  public class CountToBool : IValueConverter
  {
    // Constructors
    public CountToBool()
    {
    }

    // Properties
    public bool Not { get; set; }

    // Methods
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      return this._Convert(value);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      return null;
    }

    private object _Convert(object value)
    {
      if (!(value is int))
      {
        return DependencyProperty.UnsetValue;
      }

      // Example: a count of 3 with Not false gives false ^ false = false, so Collapsed. With Not
      // true it gives true, so Visible.
      if (((((int) value) == 0) ^ this.Not))
      {
        return System.Windows.Visibility.Visible;
      }

      return System.Windows.Visibility.Collapsed;
    }
  }
}
