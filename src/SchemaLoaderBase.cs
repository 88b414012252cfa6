using System.Collections.Generic;
using System.IO;

internal partial class SchemaLoaderBase
{
    protected List<FileInfo> files;
    protected List<string> xmlStrings;
    protected List<SchemaNode> rootNodes;
    protected List<short?> optionalIds;

    protected ConditionGroup typeInfo;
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
    }

    public delegate void ItemLoadedHandler(object sender, FileEventArgs args);
}
