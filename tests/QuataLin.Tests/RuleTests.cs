using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using QuataLin.Service;
using Xunit;

public class RuleTests
{
    private static readonly SchemaNode Item = new SchemaNode(new SchemaNode(new SchemaNode("catalog", XmlStructureType.Element), "items", XmlStructureType.Element), "item", XmlStructureType.Element);

    private static SchemaNode Leaf(string name)
    {
        SchemaNode leaf = new SchemaNode(Item, name, XmlStructureType.Element);
        // Code 0 is the key these rows use for the leaf's value.
        leaf.OptionalCode = 0;
        return leaf;
    }

    [Theory]
    [InlineData(XmlQueryConditionType.Equal, "abc", "abc", true)]
    [InlineData(XmlQueryConditionType.Equal, "abc", "ab", false)]
    [InlineData(XmlQueryConditionType.Contain, "b", "abc", true)]
    [InlineData(XmlQueryConditionType.Like, "a%c", "xabbcx", true)]
    [InlineData(XmlQueryConditionType.Like, "a%c", "cba", false)]
    [InlineData(XmlQueryConditionType.Like, "a.c", "abc", false)]
    [InlineData(XmlQueryConditionType.Like, "a+", "aa", false)]
    [InlineData(XmlQueryConditionType.Like, "(a", "x(ab", true)]
    [InlineData(XmlQueryConditionType.BeginWith, "ab", "abc", true)]
    [InlineData(XmlQueryConditionType.EndWith, "ab", "abc", false)]
    [InlineData(XmlQueryConditionType.MatchPattern, "^a.c$", "abc", true)]
    [InlineData(XmlQueryConditionType.InList, "x;abc", "abc", true)]
    [InlineData(XmlQueryConditionType.InList, "x; abc", "abc", false)]
    [InlineData(XmlQueryConditionType.Null, "", "abc", false)]
    public void EachConditionTypeMatches(XmlQueryConditionType type, string value, string data, bool expected)
    {
        Assert.Equal(expected, new QueryCondition(Leaf("n"), type, value).Matches(data));
    }

    [Fact]
    public void EvaluateNegatesAndTreatsAMissingCodeAsNoMatch()
    {
        SchemaNode leaf = Leaf("n");
        Dictionary<int, string> row = new Dictionary<int, string> { { 0, "abc" } };
        Dictionary<int, string> empty = new Dictionary<int, string>();
        ConditionGroup not = new ConditionGroup();
        not.GetConditions().Add(new QueryCondition(leaf, XmlQueryConditionType.Equal, "x", true));
        Assert.True(not.Evaluate(row));
        // A missing code fails even a negated condition.
        Assert.False(not.Evaluate(empty));

        ConditionGroup isNull = new ConditionGroup();
        isNull.GetConditions().Add(new QueryCondition(leaf, XmlQueryConditionType.Null, null, false));
        // Null is the one type that matches a missing code.
        Assert.True(isNull.Evaluate(empty));
        Assert.False(isNull.Evaluate(row));

        ConditionGroup or = new ConditionGroup();
        or.SetSetType(XmlQueryConditionSetType.Or);
        // An empty group passes under the default set type but fails under Or.
        Assert.True(new ConditionGroup().Evaluate(row));
        Assert.False(or.Evaluate(row));
        or.GetChildren().Add(not);
        Assert.True(or.Evaluate(row));
    }

    [Fact]
    public void CrossProductPairsEveryRowAndRefusesTooManyRows()
    {
        List<Dictionary<int, string>> left = new List<Dictionary<int, string>> { new Dictionary<int, string> { { 0, "a" } }, new Dictionary<int, string> { { 0, "b" } } };
        List<Dictionary<int, string>> right = new List<Dictionary<int, string>> { new Dictionary<int, string> { { 1, "x" } }, new Dictionary<int, string> { { 1, "y" } } };
        // Pairs come out left-row major: every right row for "a" before any for "b".
        Assert.Equal(new[] { "ax", "ay", "bx", "by" }, XmlExtensions.CrossProduct(left, right).Select(r => r[0] + r[1]));

        List<Dictionary<int, string>> many = Enumerable.Range(0, 400).Select(i => new Dictionary<int, string>()).ToList();
        // 400 by 300 would be 120,000 pairs, which must throw OverflowException.
        Assert.Throws<OverflowException>(() => XmlExtensions.CrossProduct(many, many.Take(300).ToList()));
    }

    [Fact]
    public void SkipToEndElementStopsOnTheEndOfTheElementItStartsOn()
    {
        XmlReader reader = XmlReader.Create(new StringReader("<a><b/><c>1</c></a>"));
        reader.MoveToContent();
        reader.Read();
        // <b/> has no end element, so the reader stays on b.
        reader.SkipToEndElement();
        Assert.Equal("b", reader.LocalName);

        reader.Read();
        reader.SkipToEndElement();
        Assert.Equal(XmlNodeType.EndElement, reader.NodeType);
        Assert.Equal("c", reader.LocalName);
    }

    [Fact]
    public void ExtractByNodeKeepsConditionsUnderTheTableAndPlacesThemThere()
    {
        SchemaNode name = Leaf("name");
        // shop hangs off catalog, outside the item table, so extraction drops it.
        SchemaNode outside = new SchemaNode(Item.Parent.Parent, "shop", XmlStructureType.Element);
        ConditionGroup conditions = new ConditionGroup();
        conditions.GetConditions().Add(new QueryCondition(name, XmlQueryConditionType.Equal, "x"));
        conditions.GetConditions().Add(new QueryCondition(outside, XmlQueryConditionType.Equal, "y"));

        ConditionGroup extracted = conditions.ExtractByNode(Item);

        QueryCondition kept = Assert.Single(extracted.GetConditions());
        // The separator is read from the string table, so these paths follow whatever it holds.
        string separator = StringTable.GetString(-930155105);
        // The extracted condition's path starts at the table, while the original node keeps its
        // full path.
        Assert.Equal("item" + separator + "name", kept.GetNode().Value);
        Assert.Equal(string.Join(separator, "catalog", "items", "item", "name"), name.Value);
        Assert.Equal(3, name.NodeBetweenCount(Item.Parent));
    }

    [Fact]
    public void ProgressCountsFilesBeforeTheCurrentOne()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        List<FileInfo> files = new[] { 300, 100, 100 }.Select((size, i) =>
        {
            string path = Path.Combine(dir, i + ".xml");
            File.WriteAllText(path, new string('x', size));
            return new FileInfo(path);
        }).ToList();
        ProgressTracker tracker = new ProgressTracker(files);
        List<ProgressEventArgs> seen = new List<ProgressEventArgs>();
        tracker.AddHandler((sender, args) => seen.Add(args));
        tracker.SetCurrentFile(files[0]);
        tracker.SetCurrentFile(files[1]);
        tracker.ReportProgress(files[1], 50);

        Assert.Equal(50, seen.Single().CurrentFileProgress);
        // Sizes 300, 100 and 100 give 500 bytes; 300 done plus half of 100 is 350 of 500, which is
        // 70.
        Assert.Equal(70, seen.Single().TotalProgress);
    }

    [Fact]
    public void QueryErrorsAreRecordedNotThrown()
    {
        SchemaLoader loader = new SchemaLoader("<a><b>1</b></a>");
        loader.Parse();
        SchemaNode root = loader.GetRootNode();

        SchemaLoader2 rootOnly = new SchemaLoader2(new List<string> { "<a/>" }, new List<SchemaNode> { root }, new ConditionGroup());
        // Selecting only the root records one error instead of throwing.
        Assert.Equal(SchemaErrorType.Error, Assert.Single(rootOnly.errors).ErrorType);

        SchemaLoader2 broken = new SchemaLoader2(new List<string> { "<a><b>1</b></a>", "<a><b>2</b>", "<a><b>3</b></a>" }, new List<SchemaNode> { root.Children["b"] }, new ConditionGroup());
        List<Dictionary<int, string>> rows = new List<Dictionary<int, string>>();
        broken.AddItemLoaded((sender, args) => rows.AddRange(args.GetRows()));
        broken.LoadSources();
        Assert.Equal(SchemaErrorType.Error, Assert.Single(broken.errors).ErrorType);
        // Only the first source's row arrives; the third source, after the unclosed one, yields
        // none.
        Assert.Equal("1", Assert.Single(rows)[0]);
    }
}
