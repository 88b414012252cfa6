/*
 * Streams XML from files or strings, picks out each record element at the table level, and hands
 * it to listeners as XML text. The first constructor finds the table node, rejects conditions
 * outside it and sets up the shared element tree. It records any failure in errors instead of
 * throwing, and LoadAll does nothing while errors exist. ReadDocument walks the reader alongside
 * that tree, keeping current on the matching node. With conditions, each record runs through a
 * nested loader and is passed on only if that yields at least one row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using QuataLin.Service;

internal sealed class XmlSchemaLoader : SchemaLoaderBase
{
    private SchemaNode tableNode;
    private SchemaLoader2 nestedLoader;
    /// <summary>
    /// Set again for each record: cleared before the nested load, then set by OnXmlProduct on a
    /// match.
    /// </summary>
    private bool sendXmlProduct;

    public XmlSchemaLoader(List<SchemaNode> xmlNodeList, ConditionGroup conditions)
    {
        try
        {
            List<SchemaNode> nodes = xmlNodeList.Where(IsElement).ToList();

            // A chosen attribute counts as the element that holds it.
            nodes.AddRange(xmlNodeList.Where(IsAttribute).Select(SelectParent).ToList());

            this.tableNode = XmlExtensions.SearchStructure(nodes);

            // A table node without a parent means no table element was found.
            if (this.tableNode.Parent == null)
            {
                this.errors.Add(new SchemaIssue(SchemaErrorType.Error, "XML contains no table element."));
                return;
            }

            this.rootNodes = new List<SchemaNode>() { this.tableNode };

            this.conditions = conditions.ExtractByNode(this.tableNode);

            // A smaller count after extraction means some condition lies outside the table.
            if (conditions.CollectNodes().Count != this.conditions.CollectNodes().Count)
            {
                this.errors.Add(new SchemaIssue(SchemaErrorType.Error, "Table '" + this.tableNode.Name + "' contains an other schema as the catalog."));
                return;
            }

            // The table node is the only column. Conditions go to the nested loader instead, so
            // the record depth is one above the table.
            this.InitializeElements(this.rootNodes, new ConditionGroup());

            if (this.conditions.CollectNodes().Count > 0)
            {
                this.nestedLoader = new SchemaLoader2(new List<SchemaNode>(), this.conditions);
                this.nestedLoader.AddItemLoaded(new ItemLoadedHandler(this.OnXmlProduct));
            }
        }
        catch (Exception)
        {
            // This also catches the InvalidOperationException that InitializeElements throws when
            // there is no record-depth element.
            this.errors.Add(new SchemaIssue(SchemaErrorType.Error, StringTable.GetString(-930154969)));
        }
    }
    public XmlSchemaLoader(List<FileInfo> fileNames, List<SchemaNode> xmlNodeList, ConditionGroup conditions)
        : this(xmlNodeList, conditions)
    {
        this.files = fileNames;
        // The chained constructor runs first, so its errors are already recorded here.
        this.SetProgressTracker(new ProgressTracker(fileNames));
    }
    public XmlSchemaLoader(List<string> xmlContents, List<SchemaNode> xmlNodeList, ConditionGroup conditions)
        : this(xmlNodeList, conditions)
    {
        this.xmlStrings = xmlContents;
        this.SetProgressTracker(new ProgressTracker(xmlContents));
    }

    public void LoadAll()
    {
        if (this.errors.Count > 0)
        {
            return;
        }

        // Clearing the flag lets a loader that was cancelled before run again.
        this.SetCancelled(false);

        if (this.files != null)
        {
            foreach (FileInfo fileName in this.files)
            {
                if (this.IsCancelled())
                {
                    return;
                }

                this.GetProgressTracker().SetCurrentFile(fileName);

                try
                {
                    using (ProgressStream fileStream = new ProgressStream(File.OpenRead(fileName.FullName)))
                    {
                        fileStream.AddHandler(delegate(object s, EventArgs e)
                        {
                            // For example, position 3,500 of 10,000 bytes reports 35.
                            this.GetProgressTracker().ReportProgress(fileName, (int)Math.Floor((double)fileStream.Position / (double)fileStream.Length * 100));
                        });

                        XmlReaderSettings xmlReaderSettings = new XmlReaderSettings();

                        // DTDs are ignored, and whitespace-only text nodes are not returned.
                        xmlReaderSettings.DtdProcessing = DtdProcessing.Ignore;
                        xmlReaderSettings.IgnoreWhitespace = true;

                        using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(fileStream, xmlReaderSettings))
                        {
                            this.ReadDocument(reader);
                        }
                    }

                    // Step events can stop short of the end, so 100 is reported once the file has
                    // been fully read.
                    this.GetProgressTracker().ReportProgress(fileName, 100);
                }
                catch (Exception ex)
                {
                    // The first failing file ends the whole load, and later files and all strings
                    // are left unread.
                    this.errors.Add(new SchemaIssue(SchemaErrorType.Error, fileName, ex));
                    return;
                }
            }
        }

        if (this.xmlStrings != null)
        {
            foreach (string xmlContent in this.xmlStrings)
            {
                if (this.IsCancelled())
                {
                    return;
                }

                try
                {
                    using (StringReader sreader = new StringReader(xmlContent))
                    {
                        XmlReaderSettings xmlReaderSettings = new XmlReaderSettings();

                        xmlReaderSettings.DtdProcessing = DtdProcessing.Ignore;
                        xmlReaderSettings.IgnoreWhitespace = true;

                        using (System.Xml.XmlReader xreader = System.Xml.XmlReader.Create(sreader, xmlReaderSettings))
                        {
                            this.ReadDocument(xreader);
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.errors.Add(new SchemaIssue(SchemaErrorType.Error, ex));
                    return;
                }
            }
        }
    }

    public void ReadDocument(System.Xml.XmlReader reader)
    {
        // A nameless node whose only child is the tree root, so the document's top element is
        // looked up like any other child.
        this.current = new IndexedSchemaNode(new SchemaNode(string.Empty));
        this.current.ElementChildren.Add(this.rootElement.Name, this.rootElement);

        while (!reader.EOF)
        {
            XmlExtensions.MoveToNextElement(reader);

            // A comment or instruction after the root leaves no element, so the document ends here.
            if (reader.EOF)
            {
                break;
            }

            if (this.IsCancelled())
            {
                return;
            }

            // An element not in the tree is skipped together with its subtree. If the reader then
            // sits on another element, the loop starts again with it.
            if (!XmlExtensions.TryGetOrDefault(this.current.ElementChildren, reader.LocalName, out this.current, this.current))
            {
                reader.Skip();

                if (reader.NodeType == XmlNodeType.Element)
                {
                    continue;
                }
            }

            // A matched node with no tree children is the record level. ReadOuterXml moves past
            // its end tag, so the level is left here and the loop below does not see that end tag.
            if (reader.NodeType == XmlNodeType.Element && this.current.ElementChildren.Count == 0)
            {
                string xmlContent = reader.ReadOuterXml();

                this.current = this.current.Owner;

                this.sendXmlProduct = false;

                // OnXmlProduct may set the flag during LoadSources. Without conditions, every
                // record is passed on.
                if (this.nestedLoader != null)
                {
                    this.nestedLoader.AddXmlContent(xmlContent);
                    this.nestedLoader.LoadSources();
                }
                else
                {
                    this.sendXmlProduct = true;
                }

                if (this.sendXmlProduct)
                {
                    // Only the XML text is set; File and the rows stay null.
                    this.OnElementLoaded(this, new FileEventArgs(xmlContent));
                }
            }
            else if (reader.NodeType != XmlNodeType.EndElement)
            {
                // An empty element has no end tag, so its level is left here.
                if (reader.IsEmptyElement)
                {
                    this.current = this.current.Owner;
                }
                reader.Read();
            }

            // Each end tag closes one level. For <a><b><rec/></b></a>, after rec the end tags of b
            // and a each step current up once.
            while (reader.NodeType == XmlNodeType.EndElement)
            {
                this.current = this.current.Owner;
                reader.Read();
            }
        }
    }

    private static bool IsElement(SchemaNode node)
    {
        return node.Kind == XmlStructureType.Element;
    }

    private static bool IsAttribute(SchemaNode node)
    {
        return node.Kind == XmlStructureType.Attrib;
    }

    private static SchemaNode SelectParent(SchemaNode node)
    {
        return node.Parent;
    }

    /// <summary>
    /// The first event with rows marks the record for sending and cancels the nested loader, so it
    /// stops after one match.
    /// </summary>
    private void OnXmlProduct(object sender, FileEventArgs args)
    {
        if (args.GetRows().Count > 0)
        {
            this.sendXmlProduct = true;
            this.nestedLoader.SetCancelled(true);
        }
    }
}
