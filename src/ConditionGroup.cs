/*
 * Holds a boolean query as a tree: each group has leaf QueryCondition objects and nested child
 * groups, and combines all their results with the one And or Or set type it holds. Evaluate tests
 * one data row, a dictionary from a node's OptionalCode to its text, by running each condition and
 * then each child recursively. CollectNodes walks the same tree to list the schema nodes the query
 * uses, and Clone copies it deeply. ExtractByNode builds a reduced copy re-placed onto a target
 * node and lifts the entry out of any group left with only one.
 */
using System.Collections.Generic;
using System.Linq;
using QuataLin.Service;

/// <summary>クエリの文を処理する</summary>
public sealed class ConditionGroup
{
    /// <summary>クエリタイプ</summary>
    private XmlQueryConditionSetType pQueryType;

    /// <summary>クエリ条件セット</summary>
    private List<ConditionGroup> pQueryConditionSets;

    /// <summary>クエリ条件</summary>
    private List<QueryCondition> pQueryConditions;

    /// <summary>コンストラクタ</summary>
    public ConditionGroup()
    {
        // Both lists start empty rather than null, so Evaluate, CollectNodes and Clone can iterate
        // them without checks; an empty And group evaluates to true and an empty Or group to
        // false.
        this.pQueryConditionSets = new List<ConditionGroup>();
        this.pQueryConditions = new List<QueryCondition>();
    }

    /// <summary>クエリタイプを取得する</summary>
    /// <returns>クエリタイプ</returns>
    public XmlQueryConditionSetType GetSetType()
    {
        return this.pQueryType;
    }

    /// <summary>クエリタイプを格納する</summary>
    /// <param name="value">クエリタイプ</param>
    public void SetSetType(XmlQueryConditionSetType value)
    {
        this.pQueryType = value;
    }

    /// <summary>クエリ条件セットを取得する</summary>
    /// <returns>クエリ条件セット</returns>
    public List<ConditionGroup> GetChildren()
    {
        // Returns the live list, not a copy, so adding to it changes this group; ExtractByNode
        // relies on that when it moves entries up a level.
        return this.pQueryConditionSets;
    }

    /// <summary>クエリ条件セットを格納する</summary>
    /// <param name="value">クエリ条件セット</param>
    public void SetChildren(List<ConditionGroup> value)
    {
        this.pQueryConditionSets = value;
    }

    /// <summary>クエリ条件を取得する</summary>
    /// <returns>クエリ条件</returns>
    public List<QueryCondition> GetConditions()
    {
        return this.pQueryConditions;
    }

    /// <summary>クエリ条件を格納する</summary>
    /// <param name="value">クエリ条件</param>
    public void SetConditions(List<QueryCondition> value)
    {
        this.pQueryConditions = value;
    }

    /// <summary>リスト型で値を返す</summary>
    /// <returns>使用箇所のリスト</returns>
    public List<SchemaNode> CollectNodes()
    {
        // A new ConditionGroup starts both lists empty, so a group with no condition gives no
        // node.
        List<SchemaNode> xmlStructures = new List<SchemaNode>();
        List<QueryCondition> queryConditions = this.GetConditions();

        // 作る項目数と同じ数にする
        xmlStructures = Enumerable.ToList(Enumerable.Select(queryConditions, _ => ConditionGroup.SelectedField(_)));
        // Child nodes follow this group's own, depth first: a group with conditions on A and B and
        // one child with a condition on C gives A, B, C.
        foreach (ConditionGroup conditions in this.GetChildren())
        {
            xmlStructures.AddRange(conditions.CollectNodes());
        }
        return xmlStructures;
    }

    /// <summary>検索</summary>
    /// <param name="aData">対象値</param>
    /// <returns>aData検索条件に一致するかどうか</returns>
    public bool Evaluate(Dictionary<int, string> aData)
    {
        bool result;
        // The start value is the neutral value of the set type, true for And and false for Or, so
        // with one condition the result is just that condition's hit.
        if (this.GetSetType() == XmlQueryConditionSetType.And)
        {
            result = true;
        }
        else
        {
            result = false;
        }

        foreach (QueryCondition condition in this.GetConditions())
        {
            bool hitCheck;
            // A Null condition hits when the row has no value under the node's code; XOR with
            // IsNegated turns it into a test for a present value.
            if (condition.GetConditionType() == XmlQueryConditionType.Null)
            {
                hitCheck = (aData.ContainsKey(condition.GetNode().OptionalCode.Value) == false) ^ condition.IsNegated();
            }
            else if (aData.ContainsKey(condition.GetNode().OptionalCode.Value))
            {
                hitCheck = condition.Matches(aData[condition.GetNode().OptionalCode.Value]) ^ condition.IsNegated();
            }
            else
            {
                // A missing value never matches a non-Null condition, and negation is not applied
                // here, so a negated Equal on an absent field is still false.
                hitCheck = false;
            }

            if (this.GetSetType() == XmlQueryConditionSetType.And)
            {
                // Same result as result && hitCheck, but every condition is still evaluated; an
                // And group whose conditions hit true, false, true ends false.
                result = !result ? false : hitCheck;
            }
            else
            {
                result = result ? true : hitCheck;
            }
        }

        foreach (ConditionGroup query in this.GetChildren())
        {
            if (this.GetSetType() == XmlQueryConditionSetType.And)
            {
                // Here && and || short-circuit, so once an And group is false or an Or group is
                // true the remaining children are not evaluated.
                result = result && query.Evaluate(aData);
            }
            else
            {
                result = result || query.Evaluate(aData);
            }
        }
        return result;
    }

    /// <summary>この条項（オブジェクト・インハンスが）作成できるメソッドのクローン</summary>
    /// <returns>クローン元が保持している同じ値を持つクエリ条件</returns>
    public ConditionGroup Clone()
    {
        ConditionGroup prototype = new ConditionGroup();
        prototype.SetSetType(this.GetSetType());
        // Children and conditions are copied through their own Clone methods, so the copy shares
        // no list or QueryCondition with the original.
        prototype.SetChildren(Enumerable.ToList(Enumerable.Select(this.GetChildren(), _ => ConditionGroup.CloneCurrent(_))));
        prototype.SetConditions(Enumerable.ToList(Enumerable.Select(this.GetConditions(), _ => _.Clone())));
        return prototype;
    }

    /// <summary>この条項（オブジェクト・インハンスが）作成できるメソッドのクローン</summary>
    /// <param name="value">送信する要素</param>
    /// <returns>クローン元が保持している同じ値を持つクエリ条件</returns>
    public ConditionGroup ExtractByNode(SchemaNode value)
    {
        ConditionGroup returnValue = new ConditionGroup();
        returnValue.SetSetType(this.GetSetType());
        // Keeps only conditions whose node gives a positive sum of NodeBetweenCount(value) and
        // GetIDCount(); each kept one is cloned with its node placed at value through
        // CloneWithNode.
        returnValue.SetConditions(Enumerable.ToList(Enumerable.Select(Enumerable.Where(this.GetConditions(), _ => _.GetNode().NodeBetweenCount(value) + _.GetNode().GetIDCount() > 0), _ => _.CloneWithNode(value))));
        returnValue.SetChildren(Enumerable.ToList(Enumerable.Select(this.GetChildren(), _ => _.ExtractByNode(value))));
        // Iterates a snapshot because the loop adds to returnValue's children; children added here
        // are not flattened again. Lifting a lone entry keeps the result, since a one-entry group
        // of either type evaluates to just that entry; an Or child holding only condition C
        // becomes C in this group's conditions.
        foreach (ConditionGroup item in returnValue.GetChildren().ToList())
        {
            // 条件が1つだけなら余計な階層は持たない
            if (item.GetConditions().Count + item.GetChildren().Count == 1)
            {
                // item内のクエリ条件セットが1ならぶち込む
                if (item.GetChildren().Count == 1)
                {
                    returnValue.GetChildren().Add(item.GetChildren()[0]);
                    item.SetChildren(new List<ConditionGroup>());
                }

                // item内のクエリ条件が1ならぶち込む
                if (item.GetConditions().Count == 1)
                {
                    returnValue.GetConditions().Add(item.GetConditions()[0]);
                    item.SetConditions(new List<QueryCondition>());
                }
            }
        }

        // Drops children emptied above or by extraction, so an empty And child cannot make an Or
        // parent true and an empty Or child cannot make an And parent false.
        returnValue.SetChildren(Enumerable.ToList(Enumerable.Where(returnValue.GetChildren(), _ => _.GetChildren().Count + _.GetConditions().Count > 0)));
        return returnValue;
    }

    /// <summary>この条項（オブジェクト・インハンスが）作成できるメソッドの表現</summary>
    /// <returns>この条項の表現</returns>
    public override string ToString()
    {
        // Gives only the set type and the counts of conditions and child groups, not their
        // contents.
        return this.GetSetType().ToString() + " ,QueryConditions:" + this.GetConditions().Count + " ,QuerySets:" + this.GetChildren().Count + ", EndSin";
    }

    private static SchemaNode SelectedField(QueryCondition aValue)
    {
        return aValue.GetNode();
    }

    private static ConditionGroup CloneCurrent(ConditionGroup aValue)
    {
        return aValue.Clone();
    }
}
