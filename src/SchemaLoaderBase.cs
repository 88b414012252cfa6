using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

internal partial class SchemaLoaderBase
{
    protected List<FileInfo> files;
    protected List<string> xmlStrings;
    protected List<SchemaNode> rootNodes;
    protected List<short?> conditionOnlyCodes;

    protected ConditionGroup conditions;
    protected IndexedSchemaNode rootElement;
    protected IndexedSchemaNode currentElement;
    protected int depth;
    protected IndexedSchemaNode current;

    private ItemLoadedHandler itemLoaded;
    private ProgressTracker progressTracker;
    private bool cancelled;

    /// <summary>
    /// Filled by the constructors and LoadAll; LoadAll does nothing while any entry is present.
    /// </summary>
    public List<SchemaIssue> errors = new List<SchemaIssue>();

    public SchemaLoaderBase()
    {
        this.progressTracker = new ProgressTracker();
    }

    public ProgressTracker GetProgressTracker()
    {
        return this.progressTracker;
    }

    public void SetProgressTracker(ProgressTracker tracker)
    {
        this.progressTracker = tracker;
    }

    public bool IsCancelled()
    {
        return this.cancelled;
    }

    public void SetCancelled(bool value)
    {
        this.cancelled = value;
    }

    /// <summary>
    /// Same retry loop as SchemaLoader.AddChanged.
    /// </summary>
    public void AddItemLoaded(ItemLoadedHandler value)
    {
        ItemLoadedHandler current;
        ItemLoadedHandler obj = this.itemLoaded;
        do
        {
            current = obj;
            ItemLoadedHandler combined = (ItemLoadedHandler)Delegate.Combine(current, value);
            obj = Interlocked.CompareExchange<ItemLoadedHandler>(ref this.itemLoaded, combined, current);
        }
        while (obj != current);
    }

    protected virtual void OnElementLoaded(object sender, FileEventArgs args)
    {
        if (this.itemLoaded != null)
        {
            this.itemLoaded(sender, args);
        }
    }

    /// <summary>
    /// Codes the output columns 0..n-1 in the order given, then each condition node that is not a
    /// column (those codes are dropped from the rows after filtering), and builds the tree of the
    /// paths the query touches. Rows are handed on each time an element at the record depth, one
    /// above the shallowest chosen node, closes. Throws when there is no such element.
    /// </summary>
    protected void InitializeElements(List<SchemaNode> nodes, ConditionGroup conditions)
    {
        Dictionary<string, short?> codes = new Dictionary<string, short?>();
        List<SchemaNode> coded = new List<SchemaNode>();
        this.conditionOnlyCodes = new List<short?>();
        for (int i = 0; i < nodes.Count; i++)
        {
            nodes[i].OptionalCode = (short)i;
            codes[nodes[i].Value] = nodes[i].OptionalCode;
            coded.Add(nodes[i]);
        }
        foreach (SchemaNode node in conditions.CollectNodes())
        {
            short? code;
            if (!codes.TryGetValue(node.Value, out code))
            {
                code = (short)codes.Count;
                codes.Add(node.Value, code);
                this.conditionOnlyCodes.Add(code);
            }
            node.OptionalCode = code;
            coded.Add(node);
        }

        this.rootElement = new IndexedSchemaNode(XmlExtensions.BuildTree(coded.Select(x => x.Value).ToList()));
        this.rootElement.NumberElements(0);
        foreach (SchemaNode node in coded)
        {
            this.rootElement.FindByValue(node.Value).OptionalCode = node.OptionalCode;
        }

        this.depth = this.rootElement.FindMinDepth(nodes) - 1;
        this.currentElement = this.rootElement.FindByDepth(this.depth);
        if (this.currentElement == null)
        {
            throw new InvalidOperationException();
        }
    }

    public delegate void ItemLoadedHandler(object sender, FileEventArgs args);
}
