/*
 * Maps an XmlQueryConditionType to a short marker string for display. Null or an unlisted value
 * gives an empty string, and ConvertBack always returns an empty string.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using QuataLin.Service;

namespace QuataLin.UI.Global.Converters
{
  public class ConditionTypeConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      if (value == null)
        return string.Empty;
      switch ((XmlQueryConditionType) value)
      {
        case XmlQueryConditionType.Equal:
          return "x-q:=";
        case XmlQueryConditionType.Like:
          return "x-q~";
        case XmlQueryConditionType.Contain:
          return "x-q?";
        case XmlQueryConditionType.BeginWith:
          return "x-q^";
        case XmlQueryConditionType.EndWith:
          return "x-q$";
        case XmlQueryConditionType.MatchPattern:
          return "x-q*";
        case XmlQueryConditionType.InList:
          return "x-q∈";
        case XmlQueryConditionType.Null:
          return "x-q∅";
        default:
          return string.Empty;
      }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      return string.Empty;
    }
  }
}
