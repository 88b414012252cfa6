using System;
using System.Collections.Generic;
using System.Xml;
using QuataLin.Service;

/// <summary>XML読み込み用の拡張メソッド</summary>
internal static class XmlExtensions
{
    /// <summary>値を取得し、無ければ既定値を返す</summary>
    /// <param name="aDictionary">対象</param>
    /// <param name="aKey">キー</param>
    /// <param name="aValue">取得した値</param>
    /// <param name="aDefault">既定値</param>
    /// <returns>値が存在したか</returns>
    public static bool TryGetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> aDictionary, TKey aKey, out TValue aValue, TValue aDefault)
    {
        // On a miss aValue becomes aDefault, so passing the same variable as out and default
        // leaves it unchanged.
        if (aDictionary.TryGetValue(aKey, out aValue))
        {
            return true;
        }
        aValue = aDefault;
        return false;
    }

    /// <summary>NodeTypeがElementになるまで処理を回し続ける</summary>
    /// <param name="aReader">作業用XmlReader</param>
    public static void MoveToNextElement(this System.Xml.XmlReader aReader)
    {
        // Does not move when the reader is already on an element, and otherwise stops at EOF.
        while (aReader.NodeType != XmlNodeType.Element && aReader.Read())
        {
            ;
        }
    }

    /// <summary>スキップ系以外でデータの部分を削る</summary>
    /// <param name="aReader">作業用XmlReader</param>
    public static void SkipToEndElement(this System.Xml.XmlReader aReader)
    {
        // Unlike Skip, this stops on the EndElement at the starting depth instead of moving past
        // it. An empty element has no EndElement, so the reader stays on it.
        if (aReader.IsEmptyElement)
        {
            return;
        }
        int depth = aReader.Depth;
        while (!aReader.EOF && (aReader.Depth != depth || aReader.NodeType != XmlNodeType.EndElement))
        {
            aReader.Read();
        }
    }

    /// <summary>カーテシアン積をとる</summary>
    /// <param name="addingItem">追加するアイテム</param>
    /// <param name="mergingList">結合するリスト</param>
    /// <returns>結合済みリスト</returns>
    public static List<Dictionary<int, string>> CrossProduct(List<Dictionary<int, string>> addingItem, List<Dictionary<int, string>> mergingList)
    {
        // 返却用
        List<Dictionary<int, string>> result = new List<Dictionary<int, string>>();

        // The size check runs before any merging: 400 × 300 = 120000 rows throws, while 300 × 300
        // = 90000 is allowed.
        if (addingItem.Count * mergingList.Count > 100000)
        {
            // 含まれるList.Count が大きくなりすぎたので API スタックオーバーフロー
            throw new System.OverflowException("クエリ結果がXMLの限界を超えています");
        }

        // Output pairs each addingItem row with every mergingList row in turn, and an empty input
        // gives an empty result.
        foreach (Dictionary<int, string> row in addingItem)
        {
            foreach (Dictionary<int, string> otherRow in mergingList)
            {
                result.Add(MergeRows(row, otherRow));
            }
        }

        return result;
    }

    /// <summary>カーテシアン積における結合処理</summary>
    /// <param name="dictionaryA">1つ目</param>
    /// <param name="dictionaryB">2つ目</param>
    /// <returns>マージ済みの1つ</returns>
    public static Dictionary<int, string> MergeRows(Dictionary<int, string> dictionaryA, Dictionary<int, string> dictionaryB)
    {
        // The two rows must have disjoint keys, because a shared key makes Dictionary.Add throw
        // ArgumentException.
        Dictionary<int, string> result = new Dictionary<int, string>();
        foreach (int i in dictionaryA.Keys)
        {
            result.Add(i, dictionaryA[i]);
        }
        foreach (int i in dictionaryB.Keys)
        {
            result.Add(i, dictionaryB[i]);
        }
        return result;
    }

    /// <summary>パスのリストから構造を組み立てる</summary>
    /// <param name="aPaths">パスのリスト</param>
    /// <returns>組み立てた構造</returns>
    public static SchemaNode BuildTree(List<string> aPaths)
    {
        // An empty list returns null. The first path becomes the root and later paths are merged
        // into it.
        SchemaNode result = null;
        foreach (string path in aPaths)
        {
            SchemaNode node = ParsePath(path);
            if (result == null)
            {
                result = node;
                continue;
            }
            result.MergeFrom(node);
        }
        return result;
    }

    /// <summary>パスを構造に変換する</summary>
    /// <param name="aPath">パス</param>
    /// <returns>構造の先頭</returns>
    private static SchemaNode ParsePath(string aPath)
    {
        // "a/b/c", with the string-table separator for "/", gives a at depth 0, b at 1 and c at 2,
        // each a child of the one before. Parts starting with the string-table prefix become
        // attributes with the prefix removed, and they still act as parent for the parts that
        // follow.
        string[] parts = aPath.Split(new string[] { StringTable.GetString(-930155105) }, StringSplitOptions.None);
        SchemaNode root = null;
        SchemaNode parent = null;
        SchemaNode node = null;
        int depth = 0;
        foreach (string part in parts)
        {
            if (root == null)
            {
                root = new SchemaNode(part, XmlStructureType.Element);
                root.Depth = depth;
                parent = root;
            }
            else
            {
                if (part.StartsWith(StringTable.GetString(-930155247)))
                {
                    node = new SchemaNode(parent, part.Replace(StringTable.GetString(-930155247), string.Empty), XmlStructureType.Attrib);
                    node.Depth = depth;
                }
                else
                {
                    node = new SchemaNode(parent, part, XmlStructureType.Element);
                    node.Depth = depth;
                }
                parent.AddChild(node);
                parent = node;
            }
            depth++;
        }
        return root;
    }

    /// <summary>構造体の共通部分を抜き出す</summary>
    /// <param name="aXmlStructures">解析対象</param>
    /// <returns>共通の構造</returns>
    public static SchemaNode SearchStructure(List<SchemaNode> aXmlStructures)
    {
        // Walks up from the first entry, starting with the entry itself, and returns the first
        // node that every entry reports through HasAncestor. Returns null when none qualifies.
        if (aXmlStructures.Count == 0)
        {
            return null;
        }

        SchemaNode candidate = aXmlStructures[0];

        // 全要素に共通の祖先かのフラグ
        for (bool isCommon = false; isCommon == false && candidate != null; candidate = candidate.Parent)
        {
            // 共通チェック用
            isCommon = true;
            // ループ内でこれをやるのあまり良くなさそうだけど・・・・
            foreach (SchemaNode structure in aXmlStructures)
            {
                isCommon = isCommon && structure.HasAncestor(candidate);
            }

            // 共通だったら抜け出す
            if (isCommon)
            {
                return candidate;
            }
        }
        return null;
    }
}
