/*
 * Runs the service layer end to end on temporary XML files. SchemaLoader infers or reads a schema
 * tree, and children picked from it by name become output or condition columns. SchemaLoader2
 * (rows) or XmlSchemaLoader (record XML) then walks the files, and the helpers gather what their
 * item-loaded events hand on. Each helper asserts that the loader's errors list is empty, so any
 * load error fails the calling test. The last test checks NameHolder's trial days through the one
 * settings file it writes under a fresh folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuataLin.Service;
using Xunit;

public class EngineTests
{
    /// <summary>
    /// Two item records: item 1 has a name and two tag children, item 2 only a name, so queries
    /// meet both a repeated child and a missing one.
    /// </summary>
    private const string Catalog = "<catalog><items><item id=\"1\"><name>Apple</name><tag>red</tag><tag>fruit</tag></item><item id=\"2\"><name>Bread</name></item></items></catalog>";

    private static FileInfo Write(string xml)
    {
        // Each call gets a new GUID name, so files written by different tests or calls never
        // collide.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
        File.WriteAllText(path, xml);
        return new FileInfo(path);
    }

    /// <summary>
    /// Infers the schema from one XML string instead of from files.
    /// </summary>
    private static SchemaNode Infer(string xml)
    {
        SchemaLoader loader = new SchemaLoader(xml);
        loader.Parse();
        return loader.GetRootNode();
    }

    private static SchemaNode Node(SchemaNode root, params string[] names)
    {
        // Walks down by child names, so Node(root, "items", "item") is
        // root.Children["items"].Children["item"].
        return names.Aggregate(root, (node, name) => node.Children[name]);
    }

    private static ConditionGroup Group(XmlQueryConditionSetType type, params QueryCondition[] conditions)
    {
        ConditionGroup group = new ConditionGroup();
        group.SetSetType(type);
        group.GetConditions().AddRange(conditions);
        return group;
    }

    private static List<Dictionary<int, string>> Query(List<FileInfo> files, List<SchemaNode> columns, ConditionGroup conditions)
    {
        List<Dictionary<int, string>> rows = new List<Dictionary<int, string>>();
        SchemaLoader2 loader = new SchemaLoader2(files, columns, conditions);
        // Each row is a map from a column's position in columns to its text, collected in the
        // order the rows arrive.
        loader.AddItemLoaded((sender, args) => rows.AddRange(args.GetRows()));
        loader.LoadSources();
        Assert.Empty(loader.errors);
        return rows;
    }

    private static List<string> Extract(List<FileInfo> files, List<SchemaNode> columns, ConditionGroup conditions)
    {
        List<string> found = new List<string>();
        XmlSchemaLoader loader = new XmlSchemaLoader(files, columns, conditions);
        loader.AddItemLoaded((sender, args) => found.Add(args.GetXml()));
        loader.LoadAll();
        Assert.Empty(loader.errors);
        return found;
    }

    [Fact]
    public void SchemaIsInferredFromFilesAndAnotherRootIsSkipped()
    {
        FileInfo first = Write("<shop><item sku=\"a\"><price>1</price><price>2</price></item></shop>");
        FileInfo second = Write("<shop><item sku=\"b\"><price>3</price><price>4</price><note>x</note></item></shop>");
        FileInfo other = Write("<library><book/></library>");
        SchemaLoader loader = new SchemaLoader(new List<FileInfo> { first, second, other });
        loader.Parse();

        SchemaNode item = Node(loader.GetRootNode(), "item");
        // The two shop files merge: note appears only in the second, yet item has it; the library
        // file has another root and adds nothing.
        Assert.Equal(new[] { "note", "price", "sku" }, item.Children.Keys.OrderBy(k => k));
        Assert.Equal(XmlStructureType.Attrib, item.Children["sku"].Kind);
        Assert.Equal(new[] { "a", "b" }, item.Children["sku"].Values);
        // The test expects three price values, 1, 2 and 3, although the second file also holds 4.
        Assert.Equal(new[] { "1", "2", "3" }, item.Children["price"].Values);
        // The other root gives exactly one issue, a Warning that names that file.
        SchemaIssue issue = Assert.Single(loader.GetErrors());
        Assert.Equal(SchemaErrorType.Warning, issue.ErrorType);
        Assert.Equal(other.Name, issue.File.Name);
    }

    [Fact]
    public void SchemaIsLoadedFromXsdAndABrokenOneIsReported()
    {
        string xsd = "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"><xs:element name=\"order\"><xs:complexType><xs:sequence>"
            + "<xs:element name=\"state\"><xs:simpleType><xs:restriction base=\"xs:string\"><xs:enumeration value=\"open\"/><xs:enumeration value=\"shut\"/></xs:restriction></xs:simpleType></xs:element>"
            + "</xs:sequence><xs:attribute name=\"id\" type=\"xs:int\"/></xs:complexType></xs:element></xs:schema>";
        SchemaLoader loader = new SchemaLoader();
        loader.LoadSchemaText(xsd);

        // The XSD's top element becomes the root; its attribute id becomes an Attrib child, and
        // the enumeration of state becomes that child's Values.
        SchemaNode order = loader.GetRootNode();
        Assert.Equal("order", order.Name);
        Assert.Equal(XmlStructureType.Attrib, order.Children["id"].Kind);
        Assert.Equal(new[] { "open", "shut" }, order.Children["state"].Values);
        Assert.Empty(loader.GetErrors());

        SchemaLoader broken = new SchemaLoader();
        // A type that does not resolve gives one Error-level issue rather than an exception.
        broken.LoadSchemaText("<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"><xs:element name=\"a\" type=\"missing\"/></xs:schema>");
        Assert.Equal(SchemaErrorType.Error, Assert.Single(broken.GetErrors()).ErrorType);
    }

    [Fact]
    public void QueryGivesOneRowPerRepeatFilteredByConditions()
    {
        SchemaNode root = Infer(Catalog);
        SchemaNode item = Node(root, "items", "item");
        List<SchemaNode> columns = new List<SchemaNode> { item.Children["id"], item.Children["name"], item.Children["tag"] };
        // With the final argument true, rows whose name equals Bread are left out, as the expected
        // rows show.
        ConditionGroup notBread = Group(XmlQueryConditionSetType.And, new QueryCondition(item.Children["name"], XmlQueryConditionType.Equal, "Bread", true));

        List<Dictionary<int, string>> rows = Query(new List<FileInfo> { Write(Catalog) }, columns, notBread);

        // Item 1 has two tags, so it gives two rows that repeat id and name; item 2 is filtered
        // out.
        Assert.Equal(2, rows.Count);
        Assert.Equal(new Dictionary<int, string> { { 0, "1" }, { 1, "Apple" }, { 2, "red" } }, rows[0]);
        Assert.Equal(new Dictionary<int, string> { { 0, "1" }, { 1, "Apple" }, { 2, "fruit" } }, rows[1]);

        // Or over a condition column that is not an output column: its code is not in the rows.
        ConditionGroup either = Group(XmlQueryConditionSetType.Or,
            new QueryCondition(item.Children["id"], XmlQueryConditionType.Equal, "2", false),
            new QueryCondition(item.Children["tag"], XmlQueryConditionType.Equal, "red", false));
        // Or keeps item 2 by its id and item 1 by tag red; each row holds only the name column.
        rows = Query(new List<FileInfo> { Write(Catalog) }, new List<SchemaNode> { item.Children["name"] }, either);
        Assert.Equal(new[] { "Apple", "Bread" }, rows.Select(r => Assert.Single(r).Value));
    }

    [Fact]
    public void ExtractionHandsOnMatchingRecordsAndRefusesAConditionOutsideTheTable()
    {
        SchemaNode root = Infer(Catalog);
        SchemaNode item = Node(root, "items", "item");
        List<SchemaNode> columns = new List<SchemaNode> { item.Children["name"], item.Children["id"] };
        ConditionGroup fruit = Group(XmlQueryConditionSetType.And, new QueryCondition(item.Children["tag"], XmlQueryConditionType.Equal, "fruit", false));

        // Only item 1 has tag fruit; its whole element is handed on as text, starting at its
        // opening tag.
        Assert.StartsWith("<item id=\"1\">", Assert.Single(Extract(new List<FileInfo> { Write(Catalog) }, columns, fruit)));

        SchemaNode other = Infer("<catalog><items><item><name>x</name></item></items><shops><shop>y</shop></shops></catalog>");
        ConditionGroup outside = Group(XmlQueryConditionSetType.And, new QueryCondition(Node(other, "shops", "shop"), XmlQueryConditionType.Equal, "y", false));
        // The condition column shops/shop lies outside the items/item records of the output
        // column, so the constructor records one Error before anything loads; this overload takes
        // XML text instead of files.
        XmlSchemaLoader refused = new XmlSchemaLoader(new List<string> { Catalog }, new List<SchemaNode> { Node(other, "items", "item", "name") }, outside);
        Assert.Equal(SchemaErrorType.Error, Assert.Single(refused.errors).ErrorType);
    }

    [Fact]
    public void ExtractionGoesOnToTheNextContainerAfterASkippedElement()
    {
        // After item 1, the first items holds a note, which is no item; extraction must step past
        // it and still find item 2 in the second items.
        string xml = "<catalog><items><item id=\"1\"><name>A</name></item><note>x</note></items><items><item id=\"2\"><name>B</name></item></items></catalog>";
        SchemaNode item = Node(Infer(xml), "items", "item");
        List<string> found = Extract(new List<FileInfo> { Write(xml) }, new List<SchemaNode> { item.Children["id"], item.Children["name"] }, new ConditionGroup());

        Assert.Equal(2, found.Count);
        Assert.StartsWith("<item id=\"2\">", found[1]);
    }

    [Fact]
    public void ExtractionStepsUpAfterAnEmptyContainer()
    {
        // The first items is empty, so extraction must leave it and go on to both items that
        // follow.
        string xml = "<catalog><items/><items><item id=\"1\"><name>A</name></item></items><items><item id=\"2\"><name>B</name></item></items></catalog>";
        SchemaNode item = Node(Infer(xml), "items", "item");

        Assert.Equal(2, Extract(new List<FileInfo> { Write(xml) }, new List<SchemaNode> { item.Children["id"], item.Children["name"] }, new ConditionGroup()).Count);
    }

    [Fact]
    public void AQueryAndAnExtractionGoOnPastACommentAfterTheRoot()
    {
        // The first file ends with a comment after its root; both loaders must still go on to the
        // second file.
        List<FileInfo> files = new List<FileInfo> { Write("<catalog><items><item id=\"1\"><name>A</name></item></items></catalog>\n<!-- exported -->"), Write("<catalog><items><item id=\"2\"><name>B</name></item></items></catalog>") };
        SchemaNode item = Node(Infer(File.ReadAllText(files[1].FullName)), "items", "item");
        List<SchemaNode> columns = new List<SchemaNode> { item.Children["id"], item.Children["name"] };

        // r[1] is the name column, second in columns.
        Assert.Equal(new[] { "A", "B" }, Query(files, columns, new ConditionGroup()).Select(r => r[1]));
        Assert.Equal(2, Extract(files, columns, new ConditionGroup()).Count);
    }

    [Fact]
    public void StoppingALoadLeavesTheRemainingFilesUnread()
    {
        FileInfo second = Write("<a><c/></a>");
        SchemaLoader loader = new SchemaLoader(new List<FileInfo> { Write("<a><b/></a>"), second, Write("<a><d/></a>") });
        // The handler cancels when progress reports the second file, so only b from the first file
        // reaches the schema.
        loader.GetProgress().AddHandler((sender, args) => loader.SetCancelled(args.File.FullName == second.FullName));
        loader.Parse();

        Assert.Equal(new[] { "b" }, loader.GetRootNode().Children.Keys);
    }

    [Fact]
    public void RegistrationCountsTrialDaysFromTheFirstRunAndRefusesAKey()
    {
        string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // Both variables point to one fresh folder, so the first Read finds no stored state and
        // the test can find the single file it writes.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        Environment.SetEnvironmentVariable("APPDATA", home);
        NameHolder first = new NameHolder();
        first.Read();
        Assert.Equal(30, first.GetRemainingDays());

        string file = Directory.GetFiles(home, "*", SearchOption.AllDirectories).Single();
        string[] lines = File.ReadAllLines(file);
        // The third line holds the first-run date: 31 days back leaves 0 of the 30 days, and OK is
        // refused.
        lines[2] = DateTime.Today.AddDays(-31).ToString("yyyy-MM-dd");
        File.WriteAllLines(file, lines);
        NameHolder later = new NameHolder();
        later.Read();
        Assert.Equal(0, later.GetRemainingDays());
        Assert.False(later.GetOkCommand());

        // A first-run date in the future also gives 0 days, so moving the date ahead does not
        // extend the trial.
        lines[2] = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
        File.WriteAllLines(file, lines);
        NameHolder ahead = new NameHolder();
        ahead.Read();
        Assert.Equal(0, ahead.GetRemainingDays());
        Assert.False(ahead.GetOkCommand());

        Assert.False(new NameHolder("Someone", "AAAA-BBBB-CCCC-DDDD-EEEE").IsValid());
    }
}
