/*
 * Evaluates the arithmetic expression passed as the converter parameter against the bound values,
 * where {n} stands for values[n]. Each expression text is parsed once by ExpressionParser into a
 * tree of IExpression nodes and cached. The tree is then evaluated in decimal on every conversion,
 * and the result is cast to the binding's target type. Any failure in parsing, evaluating or
 * casting goes to ProcessException and yields UnsetValue. ProvideValue returns the instance
 * itself, so the converter can be written inline in XAML.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace QuataLin.UI.Global.Converters
{
  public partial class MathConverter : MarkupExtension, IMultiValueConverter, IValueConverter
  {
    /// <summary>
    /// The key is the exact parameter text, so texts that differ only in spacing are parsed and
    /// stored separately.
    /// </summary>
    private Dictionary<string, MathConverter.IExpression> _cache = new Dictionary<string, MathConverter.IExpression>();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      // A single-value binding is wrapped as a one-element array, so its value is {0}.
      return this.Convert(new object[1]{ value }, targetType, parameter, culture);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      throw new NotImplementedException();
    }

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
      try
      {
        // Example: the parameter "({0} - 10) / 2" with values [50] gives 20, returned as 20.0 for
        // a double target. A null parameter throws here and ends in UnsetValue.
        decimal result = this._ParseMath(parameter.ToString()).GetValue(values);
        if (targetType == typeof (decimal))
          return result;
        if (targetType == typeof (string))
          return result.ToString();
        // The decimal-to-int and decimal-to-long casts truncate toward zero and throw
        // OverflowException when out of range. The catch below handles that.
        if (targetType == typeof (int))
          return (int) result;
        if (targetType == typeof (double))
          return (double) result;
        if (targetType == typeof (long))
          return (long) result;
        // Any other target type, including object, ends here and yields UnsetValue.
        throw new ArgumentException(string.Format("Unsupported return type : {0}, Supported types : decimal, string, int, long, double.", targetType.FullName));
      }
      catch (Exception ex)
      {
        this.ProcessException(ex);
      }
      return DependencyProperty.UnsetValue;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
      throw new NotImplementedException();
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
      return this;
    }

    /// <summary>
    /// The method is virtual so subclasses can report errors differently. The default writes only
    /// the message to the console.
    /// </summary>
    protected virtual void ProcessException(Exception ex)
    {
      Console.WriteLine(ex.Message);
    }

    private MathConverter.IExpression _ParseMath(string parensExpression)
    {
      MathConverter.IExpression node = null;
      if (!this._cache.TryGetValue(parensExpression, out node))
      {
        node = new MathConverter.ExpressionParser().ParseMath(parensExpression);
        this._cache[parensExpression] = node;
      }
      return node;
    }

    private interface IExpression
    {
      decimal GetValue(object[] values);
    }

    private sealed partial class NumericConstant : MathConverter.IExpression
    {
      private decimal _value;

      public NumericConstant(decimal value)
      {
        this._value = value;
      }

      public decimal GetValue(object[] values)
      {
        return this._value;
      }
    }

    private sealed partial class ConstantOperand : MathConverter.IExpression
    {
      private int _index;

      public ConstantOperand(int index)
      {
        this._index = index;
      }

      public decimal GetValue(object[] values)
      {
        // The value is converted with the invariant culture, so a string such as "1.5" parses
        // regardless of UI culture. An index past the end of values throws, and the converter then
        // returns UnsetValue.
        return System.Convert.ToDecimal(values[this._index], CultureInfo.InvariantCulture);
      }
    }

    private sealed partial class BinaryOperator : MathConverter.IExpression
    {
      private Func<decimal, decimal, decimal> _func;
      private MathConverter.IExpression _left;
      private MathConverter.IExpression _right;

      /// <summary>
      /// The parser creates this node only for + - * /, so the default case is reached only by
      /// other callers.
      /// </summary>
      public BinaryOperator(char op, MathConverter.IExpression left, MathConverter.IExpression right)
      {
        this._left = left;
        this._right = right;
        switch (op)
        {
          case '+':
            this._func = (a, b) => a + b;
            break;
          case '-':
            this._func = (a, b) => a - b;
            break;
          case '*':
            this._func = (a, b) => a * b;
            break;
          case '/':
            // Dividing by a decimal zero throws DivideByZeroException, which Convert catches.
            this._func = (a, b) => a / b;
            break;
          default:
            throw new ArgumentException("Internal error. Unexpected operator: " + op);
        }
      }

      public decimal GetValue(object[] values)
      {
        return this._func(this._left.GetValue(values), this._right.GetValue(values));
      }
    }

    private sealed partial class GroupedExpression : MathConverter.IExpression
    {
      /// <summary>
      /// The node only forwards to the inner node. The grouping already lives in the shape of the
      /// tree.
      /// </summary>
      private MathConverter.IExpression _value;

      public GroupedExpression(MathConverter.IExpression value)
      {
        this._value = value;
      }

      public decimal GetValue(object[] values)
      {
        return this._value.GetValue(values);
      }
    }

    private sealed partial class ExpressionParser
    {
      /// <summary>
      /// The text and read position are reset on each ParseMath call. Convert creates a new parser
      /// for every cache miss.
      /// </summary>
      private string _mathExpression;
      private int _offset;

      /// <summary>
      /// Decimal numbers, operands {0}, {1}... for values[0], values[1]..., + - * / with * and /
      /// first, left to right, and parentheses. Anything else throws.
      /// </summary>
      public MathConverter.IExpression ParseMath(string mathExpression)
      {
        this._mathExpression = mathExpression;
        this._offset = 0;
        MathConverter.IExpression expression = this.ParseSum();
        // Text left over after a complete sum is rejected. Example: "2 3" stops after 2, and Peek
        // then finds '3'.
        if (this.Peek() != '\0')
          throw new FormatException("Unexpected character at " + this._offset + " in " + mathExpression);
        return expression;
      }

      private MathConverter.IExpression ParseSum()
      {
        MathConverter.IExpression left = this.ParseProduct();
        while (this.Peek() == '+' || this.Peek() == '-')
        {
          // The loop folds the operators to the left, so "10 - 4 - 3" becomes (10 - 4) - 3 = 3.
          // Peek has already moved _offset onto the operator that is read here.
          char op = this._mathExpression[this._offset++];
          left = new MathConverter.BinaryOperator(op, left, this.ParseProduct());
        }
        return left;
      }

      private MathConverter.IExpression ParseProduct()
      {
        // Products are parsed one level below sums, so "2 + 3 * 4" becomes 2 + (3 * 4) = 14.
        MathConverter.IExpression left = this.ParseOperand();
        while (this.Peek() == '*' || this.Peek() == '/')
        {
          char op = this._mathExpression[this._offset++];
          left = new MathConverter.BinaryOperator(op, left, this.ParseOperand());
        }
        return left;
      }

      private MathConverter.IExpression ParseOperand()
      {
        char next = this.Peek();
        if (next == '(')
        {
          this._offset++;
          MathConverter.IExpression inner = this.ParseSum();
          this.Expect(')');
          return new MathConverter.GroupedExpression(inner);
        }
        if (next == '{')
        {
          this._offset++;
          // ReadWhile does not skip spaces, so "{ 0}" or "{}" passes an empty string to int.Parse
          // and throws. "{0 }" works because Expect skips the space through Peek.
          int index = int.Parse(this.ReadWhile(char.IsDigit), CultureInfo.InvariantCulture);
          this.Expect('}');
          return new MathConverter.ConstantOperand(index);
        }
        // There is no unary minus, so "-5" reads an empty number and throws. "1.2.3" is read whole
        // and then fails in decimal.Parse.
        return new MathConverter.NumericConstant(decimal.Parse(this.ReadWhile(c => char.IsDigit(c) || c == '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture));
      }

      private string ReadWhile(Func<char, bool> accept)
      {
        int start = this._offset;
        // Leading spaces must already be skipped, which ParseOperand does by calling Peek first.
        while (this._offset < this._mathExpression.Length && accept(this._mathExpression[this._offset]))
          this._offset++;
        return this._mathExpression.Substring(start, this._offset - start);
      }

      private void Expect(char expected)
      {
        if (this.Peek() != expected)
          throw new FormatException("Expected '" + expected + "' at " + this._offset + " in " + this._mathExpression);
        this._offset++;
      }

      /// <summary>
      /// The next character after white space, or '\0' at the end.
      /// </summary>
      private char Peek()
      {
        // Peek moves _offset past any spaces, so after a call the returned character is at
        // _offset.
        while (this._offset < this._mathExpression.Length && char.IsWhiteSpace(this._mathExpression[this._offset]))
          this._offset++;
        return this._offset < this._mathExpression.Length ? this._mathExpression[this._offset] : '\0';
      }
    }
  }
}
