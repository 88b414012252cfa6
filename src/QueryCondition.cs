/*
 * One test on a single schema node's value, of type Equal, Contain, Like, BeginWith, EndWith,
 * MatchPattern or InList. Negation is stored here but applied by ConditionGroup.Evaluate, not by
 * Matches. The constructor derives what Matches needs from the value, a regex for Like and a split
 * list for InList. That state is rebuilt whenever Clone goes through the constructor, and
 * CloneWithNode makes a copy whose node is placed onto another node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using QuataLin.Service;

/// <summary>クエリ条件</summary>
public sealed partial class QueryCondition
{
    /// <summary>対象となる要素</summary>
    private SchemaNode pField;

    /// <summary>Not条件</summary>
    private bool pNotCondition;

    /// <summary>クエリタイプ</summary>
    private XmlQueryConditionType pQueryType;

    /// <summary>条件value値1</summary>
    private string pValue;

    /// <summary>条件list値1</summary>
    private List<string> pValues;

    /// <summary>正規表現保持用</summary>
    private string pPattern;

    /// <summary>要素を取得する</summary>
    /// <returns>要素</returns>
    public SchemaNode GetNode()
    {
        return this.pField;
    }

    /// <summary>要素を格納する</summary>
    /// <param name="value">要素</param>
    public void SetNode(SchemaNode value)
    {
        this.pField = value;
    }

    /// <summary>Not条件を取得する</summary>
    /// <returns>Not条件</returns>
    public bool IsNegated()
    {
        return this.pNotCondition;
    }

    /// <summary>Not条件を格納する</summary>
    /// <param name="value">Not条件</param>
    public void SetNegated(bool value)
    {
        this.pNotCondition = value;
    }

    /// <summary>クエリタイプを取得する</summary>
    /// <returns>クエリタイプ</returns>
    public XmlQueryConditionType GetConditionType()
    {
        return this.pQueryType;
    }

    /// <summary>クエリタイプを格納する</summary>
    /// <param name="value">クエリタイプ</param>
    public void SetConditionType(XmlQueryConditionType value)
    {
        this.pQueryType = value;
    }

    /// <summary>比較値1を取得する</summary>
    /// <returns>比較値1</returns>
    public string GetValue()
    {
        return this.pValue;
    }

    /// <summary>比較値1を格納する</summary>
    /// <param name="value">比較値1</param>
    public void SetValue(string value)
    {
        this.pValue = value;
    }

    /// <summary>比較値リストを取得する</summary>
    /// <returns>比較値リスト</returns>
    public List<string> GetValues()
    {
        return this.pValues;
    }

    /// <summary>比較値リストを格納する</summary>
    /// <param name="value">比較値リスト</param>
    public void SetValues(List<string> value)
    {
        this.pValues = value;
    }

    /// <summary>比較値正規表現を取得する</summary>
    /// <returns>比較値正規表現</returns>
    public string GetPattern()
    {
        return this.pPattern;
    }

    /// <summary>比較値正規表現を格納する</summary>
    /// <param name="value">比較値正規表現</param>
    public void SetPattern(string value)
    {
        this.pPattern = value;
    }

    /// <summary>コンストラクタ</summary>
    /// <param name="aField">対象となる要素</param>
    /// <param name="aQueryType">クエリタイプ</param>
    /// <param name="aValue">条件値</param>
    public QueryCondition(SchemaNode aField, XmlQueryConditionType aQueryType, string aValue)
    {
        this.SetNode(aField);
        this.SetConditionType(aQueryType);
        this.SetValue(aValue);

        // Pattern and list are built only at construction, so a later SetValue does not update
        // them; the value must be non-null for these two types because it is used directly.
        if (this.GetConditionType() == XmlQueryConditionType.Like)
        {
            this.SetPattern(this.CreateRegex(this.GetValue()));
        }
        if (this.GetConditionType() == XmlQueryConditionType.InList)
        {
            string value = this.GetValue();
            // Split has no options, so empty parts are kept: "a;b;;c" gives "a", "b", "", "c".
            this.SetValues(value.Split(new char[] { ';' }).ToList<string>());
        }
    }

    /// <summary>コンストラクタ</summary>
    /// <param name="aField">対象となる要素</param>
    /// <param name="aQueryType">クエリタイプ</param>
    /// <param name="aValue">条件値</param>
    /// <param name="aNegated">Not条件</param>
    public QueryCondition(SchemaNode aField, XmlQueryConditionType aQueryType, string aValue, bool aNegated)
        : this(aField, aQueryType, aValue)
    {
        // Only stored; Matches ignores it and ConditionGroup.Evaluate applies it with XOR.
        this.SetNegated(aNegated);
    }

    /// <summary>条件を解析して判定する</summary>
    /// <param name="aData">対象値</param>
    /// <returns>条件に一致するか？</returns>
    public bool Matches(string aData)
    {
        switch (this.GetConditionType())
        {
            case XmlQueryConditionType.Equal:
                // Exact, case-sensitive string equality.
                return aData == this.GetValue();
            case XmlQueryConditionType.Contain:
                return aData.Contains(this.GetValue());
            case XmlQueryConditionType.Like:
                // Regex.IsMatch is unanchored, so a pattern matches anywhere in the data.
                return System.Text.RegularExpressions.Regex.IsMatch(aData, this.GetPattern());
            case XmlQueryConditionType.BeginWith:
                return aData.StartsWith(this.GetValue());
            case XmlQueryConditionType.EndWith:
                return aData.EndsWith(this.GetValue());
            case XmlQueryConditionType.MatchPattern:
                // Unlike Like, the stored value is used directly as a .NET regular expression,
                // with no escaping and no "%" handling.
                return System.Text.RegularExpressions.Regex.IsMatch(aData, this.GetValue());
            case XmlQueryConditionType.InList:
                // Matches only a whole entry, so data "ab" does not match a list built from "a;b".
                return this.GetValues().Contains(aData);
            default:
                return false;
        }
    }

    /// <summary>ターゲットを指し示す条項（オブジェクト・インハンスが）作成できるメソッド</summary>
    /// <param name="aTarget">対象要素</param>
    /// <returns>クエリ条件</returns>
    public QueryCondition CloneWithNode(SchemaNode aTarget)
    {
        // Cloning first leaves this condition's node untouched; only the copy's node is placed at
        // aTarget.
        QueryCondition xmlQueryCondition = this.Clone();
        xmlQueryCondition.AttachNode(aTarget);
        return xmlQueryCondition;
    }

    /// <summary>ターゲットを指し示す条項（オブジェクト・インハンスが）作成できるメソッド</summary>
    /// <returns>クエリ条件</returns>
    public QueryCondition Clone()
    {
        // Going through the constructor rebuilds the pattern and the list from the value and
        // carries the negation over.
        return new QueryCondition(this.GetNode().Clone(), this.GetConditionType(), this.GetValue(), this.IsNegated());
    }

    /// <summary>対象要素を指定した要素の位置に配置する</summary>
    /// <param name="aTarget">配置先の要素</param>
    public void AttachNode(SchemaNode aTarget)
    {
        this.GetNode().Place(aTarget);
    }

    /// <summary>この条項（オブジェクト・インハンスが）作成できるメソッドの表現</summary>
    /// <returns>この条項の表現</returns>
    public override string ToString()
    {
        // Handles a condition with no node, which would otherwise fail on GetNode().ToString().
        if (this.GetNode() == null)
        {
            return this.GetConditionType().ToString() + " ," + this.GetValue();
        }
        return this.GetNode().ToString() + " ," + this.GetConditionType().ToString() + " ," + this.GetValue();
    }

    /// <summary>条件値からを正規表現で条件を指定した場合の処理を作成する</summary>
    /// <param name="aValue">条件値</param>
    /// <returns>似ている条件文</returns>
    private string CreateRegex(string aValue)
    {
        string returnValue = aValue;

        // Escape
        List<string> escapedValues = new List<string>();
        // The backslash has to be escaped first: escaped after "$", it would double the backslash
        // just added and turn "$" into "\\$".
        escapedValues.Add(@"\");
        escapedValues.Add("$");
        escapedValues.Add("^");
        escapedValues.Add(".");
        escapedValues.Add("[");
        escapedValues.Add("|");
        escapedValues.Add("]");
        escapedValues.Add("(");
        escapedValues.Add(")");
        escapedValues.Add("*");
        escapedValues.Add("+");
        escapedValues.Add("?");
        escapedValues.Add("{");
        // Each listed regex metacharacter is made literal; "%" is not escaped and stays the only
        // wildcard.
        foreach (string val in escapedValues)
        {
            returnValue = returnValue.Replace(val, @"\" + val);
        }

        // A value without a leading or trailing "%" is wrapped in ".*", and each "%" then becomes
        // ".*": "ab%c" becomes ".*ab.*c.*". Since IsMatch is unanchored, these wrappers do not
        // narrow the match.
        if (!returnValue.StartsWith("%"))
        {
            returnValue = ".*" + returnValue;
        }
        if (!returnValue.EndsWith("%"))
        {
            returnValue = returnValue + ".*";
        }
        return returnValue.Replace("%", ".*");
    }

    /// <summary>正規表現でエラーになるかを確認する</summary>
    /// <param name="aValue">条件値</param>
    private void CheckRegex(string aValue)
    {
        if (aValue == string.Empty)
        {
            throw new System.ArgumentNullException("入力された文字列が不正です");
        }
        try
        {
            // Matching against the empty string makes the pattern be parsed, so an invalid one
            // throws ArgumentException, which is rethrown with its message appended.
            System.Text.RegularExpressions.Regex.Match(string.Empty, aValue);
        }
        catch (System.ArgumentException error)
        {
            throw new System.ArgumentException("入力された文字列が不正です\r\n" + error.Message, error);
        }
    }
}
