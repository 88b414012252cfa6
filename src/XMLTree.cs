/*
 * Builds a tree of schema nodes keyed by name, where each node carries a path Value, a depth, up
 * to three sample values and subtree counts. Adding a child whose name already exists merges it
 * into the existing one, and each new child raises TotalCount on every ancestor through
 * IncrementTotal. IndexedSchemaNode copies such a tree into a parallel one split into element and
 * attribute maps and numbers the elements in pre-order. It then turns data collected per node into
 * rows, grouping child rows by ordinal and combining the groups with XmlExtensions.CrossProduct.
 * Clone, CloneAt and Place make detached copies of a node and its ancestor chain, with paths made
 * relative to another node's parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuataLin.Service;


public partial class SchemaNode
{
    private SchemaNode _Parent;
    /// <summary>
    /// Keyed by child Name, so a node never holds two same-named children; AddChild merges such
    /// duplicates.
    /// </summary>
    private Dictionary<string, SchemaNode> _Children;
    private short? _OptionalCode;
    private XmlStructureType _Kind;
    private string _Label;
    private string _Tag;
    private bool _IsOptional;
    private string _Name;
    private string _Value;
    private int _Depth;
    private bool _IsRequired;
    private bool _IsNillable;
    private int _MinOccurs;
    private int _MaxOccurs;
    /// <summary>
    /// Sample values of the node, capped at three distinct entries by AddValue.
    /// </summary>
    private List<string> _Values;
    private bool _IsDirty;
    /// <summary>
    /// AttributeCount and ElementCount count direct children by kind; TotalCount counts all
    /// descendants and is kept up to date by IncrementTotal.
    /// </summary>
    private int _AttributeCount;
    private int _ElementCount;
    private int _TotalCount;

    public event ChildAddedHandler ChildAdded;
    public event CountChangedHandler CountChanged;

    public SchemaNode(string name)
        : this(name, XmlStructureType.Unknown)
    {
    }

    public SchemaNode(string name, XmlStructureType kind)
        : this(null, name, kind)
    {
    }

    /// <summary>
    /// Value is the path: the parent's Value, the separator, then the name, an attribute's name
    /// preceded by the attribute marker.
    /// </summary>
    public SchemaNode(SchemaNode parent, string name, XmlStructureType kind)
    {
        this.Children = new Dictionary<string, SchemaNode>();
        this.Values = new List<string>();
        this.Name = name;
        this.Kind = kind;
        this.Value = name;
        // Without a parent the node is a root: Value stays equal to its name and Depth stays 0.
        if (parent == null)
        {
            return;
        }
        // Only this side of the link is set; the parent's Children, counts and events are
        // untouched until AddChild is called with this node.
        this.Parent = parent;
        this.Depth = parent.Depth + 1;
        this.Value = parent.Value + StringTable.GetString(-930155105)
            + (kind == XmlStructureType.Attrib ? StringTable.GetString(-930155247) : string.Empty) + name;
    }

    /// <summary>
    /// Copies every field but not the ChildAdded and CountChanged handlers. Children and Values are
    /// new collections holding the same child nodes and strings, and Parent still points at the
    /// original parent, which does not list the copy.
    /// </summary>
    public SchemaNode(SchemaNode node)
    {
        this._Parent = node._Parent;
        this._Children = new Dictionary<string, SchemaNode>(node._Children);
        this._OptionalCode = node._OptionalCode;
        this._Kind = node._Kind;
        this._Label = node._Label;
        this._Tag = node._Tag;
        this._IsOptional = node._IsOptional;
        this._Name = node._Name;
        this._Value = node._Value;
        this._Depth = node._Depth;
        this._IsRequired = node._IsRequired;
        this._IsNillable = node._IsNillable;
        this._MinOccurs = node._MinOccurs;
        this._MaxOccurs = node._MaxOccurs;
        this._Values = new List<string>(node._Values);
        this._IsDirty = node._IsDirty;
        this._AttributeCount = node._AttributeCount;
        this._ElementCount = node._ElementCount;
        this._TotalCount = node._TotalCount;
    }

    public SchemaNode Parent
    {
        get { return _Parent; }
        set { _Parent = value; }
    }

    public Dictionary<string, SchemaNode> Children
    {
        get { return _Children; }
        set { _Children = value; }
    }

    public short? OptionalCode
    {
        get { return _OptionalCode; }
        set { _OptionalCode = value; }
    }

    public XmlStructureType Kind
    {
        get { return _Kind; }
        set { _Kind = value; }
    }

    public string Label
    {
        get { return _Label; }
        set { _Label = value; }
    }

    public string Tag
    {
        get { return _Tag; }
        set { _Tag = value; }
    }

    public bool IsOptional
    {
        get { return _IsOptional; }
        set { _IsOptional = value; }
    }

    public string Name
    {
        get { return _Name; }
        set { _Name = value; }
    }

    public string Value
    {
        get { return _Value; }
        set { _Value = value; }
    }

    public int Depth
    {
        get { return _Depth; }
        set { _Depth = value; }
    }

    public bool IsRequired
    {
        get { return _IsRequired; }
        set { _IsRequired = value; }
    }

    public bool IsNillable
    {
        get { return _IsNillable; }
        set { _IsNillable = value; }
    }

    public int MinOccurs
    {
        get { return _MinOccurs; }
        set { _MinOccurs = value; }
    }

    public int MaxOccurs
    {
        get { return _MaxOccurs; }
        set { _MaxOccurs = value; }
    }

    public List<string> Values
    {
        get { return _Values; }
        set { _Values = value; }
    }

    public bool IsDirty
    {
        get { return _IsDirty; }
        set { _IsDirty = value; }
    }

    public int AttributeCount
    {
        get { return _AttributeCount; }
        set { _AttributeCount = value; }
    }

    public int ElementCount
    {
        get { return _ElementCount; }
        set { _ElementCount = value; }
    }

    public int TotalCount
    {
        get { return _TotalCount; }
        set { _TotalCount = value; }
    }

    /// <summary>
    /// Unisce nel nodo corrente i valori e i figli del nodo passato per argomento
    /// </summary>
    /// <param name="node"></param>
    public void MergeFrom(SchemaNode node)
    {
        // Values and the optional flag are taken over only from a leaf or an optional node.
        // Children are always taken over, and AddChild merges same-named ones recursively: if both
        // nodes have a child named a, the incoming a's children are added under the existing a.
        if (node.Children.Count == 0 || node.IsOptional)
        {
            this.IsOptional = this.IsOptional || node.IsOptional;
            foreach (string value in node.Values)
            {
                this.AddValue(value);
            }
        }
        foreach (SchemaNode child in node.Children.Values)
        {
            this.AddChild(child);
        }
    }

    public SchemaNode AddChild(SchemaNode node)
    {
        // A duplicate name is merged into the existing child, which is returned. The passed node
        // is not reparented, and counts change only for whatever new descendants the merge adds.
        if (this.Children.ContainsKey(node.Name))
        {
            this.Children[node.Name].MergeFrom(node);
            return this.Children[node.Name];
        }
        // Only Parent is updated; the node's Value and Depth still reflect where it was built, and
        // ResetDepth can recompute Depth.
        node.Parent = this;
        this.Children.Add(node.Name, node);
        // Adds the node plus its whole subtree to this node and every ancestor: a node with 2
        // descendants raises each TotalCount by 3.
        this.IncrementTotal(node.TotalCount + 1);
        // ChildAdded fires before AttributeCount or ElementCount change, so a handler still sees
        // the old counts.
        if (this.ChildAdded != null)
        {
            this.ChildAdded(this, new EventArgs());
        }

        // A child of any other kind, such as Unknown, is counted in neither tally, only in
        // TotalCount.
        if (node.Kind == XmlStructureType.Attrib)
        {
            this.AttributeCount = this.AttributeCount + 1;
        }
        else if (node.Kind == XmlStructureType.Element)
        {
            this.ElementCount = this.ElementCount + 1;
        }
        return node;
    }

    public void AddValue(string value)
    {
        // At most three distinct values are kept; once three are stored, any further value is
        // dropped even if it is new.
        if (this.Values.Count >= 3)
        {
            return;
        }
        if (this.Values.Contains(value))
        {
            return;
        }
        this.Values.Add(value);
        // ChildAdded is raised for a new value too, with the same empty EventArgs as for a new
        // child.
        if (this.ChildAdded != null)
        {
            this.ChildAdded(this, new EventArgs());
        }
    }

    public void IncrementTotal(int value)
    {
        this.TotalCount = this.TotalCount + value;
        // The parent chain is updated before this node raises CountChanged, so the events fire
        // from the root down to this node, each carrying its new total.
        if (this.Parent != null)
        {
            this.Parent.IncrementTotal(value);
        }
        if (this.CountChanged != null)
        {
            this.CountChanged(this, new ElementEventArgs(this.TotalCount));
        }
    }

    public void ResetDepth()
    {
        // Recomputes Depth for this node and its ancestors by recursing to the root, which gets 0;
        // descendants are not touched.
        if (this.Parent == null)
        {
            this.Depth = 0;
            return;
        }
        this.Parent.ResetDepth();
        this.Depth = this.Parent.Depth + 1;
    }

    /// <summary>
    /// Restituisce la radice del nodo corrente
    /// </summary>
    /// <returns></returns>
    public SchemaNode Root()
    {
        if (this.Parent == null)
        {
            return this;
        }
        return this.Parent.Root();
    }

    /// <summary>
    /// Verifico se il nodo passato per argomento è il nodo corrente o uno dei suoi antenati
    /// </summary>
    /// <param name="node"></param>
    /// <returns></returns>
    public bool HasAncestor(SchemaNode node)
    {
        if (this == node)
        {
            return true;
        }
        if (this.Parent == null)
        {
            return false;
        }
        return this.Parent.HasAncestor(node);
    }

    public bool HasLabel(string label)
    {
        // Checks this node, then each ancestor up to the root; a null label matches the first node
        // in that chain whose Label is unset.
        if (this.Label == label)
        {
            return true;
        }
        if (this.Parent == null)
        {
            return false;
        }
        return this.Parent.HasLabel(label);
    }

    public bool HasTag(string tag)
    {
        // Same walk as HasLabel, comparing Tag instead.
        if (this.Tag == tag)
        {
            return true;
        }
        if (this.Parent == null)
        {
            return false;
        }
        return this.Parent.HasTag(tag);
    }

    public bool HasChildren()
    {
        return this.Children.Count > 0;
    }

    /// <summary>
    /// The nodes from this node up to the given one, both counted; 0 when it is not an ancestor.
    /// </summary>
    public int NodeBetweenCount(SchemaNode value)
    {
        // HasAncestor is evaluated again at every level, so the cost grows with the square of the
        // distance. Example: for c whose parent is b, whose parent is a, c.NodeBetweenCount(a) is
        // 1 + 1 + 1 = 3.
        if (!this.HasAncestor(value))
        {
            return 0;
        }
        return this == value ? 1 : this.Parent.NodeBetweenCount(value) + 1;
    }

    public int GetIDCount()
    {
        return this.AttributeCount;
    }

    public SchemaNode CloneAt(SchemaNode node)
    {
        // The copy gets cloned ancestors first; Place then trims its path and parent chain against
        // node's parent.
        SchemaNode c = this.Clone();
        c.Place(node);
        return c;
    }

    public SchemaNode Clone()
    {
        SchemaNode n = new SchemaNode(this);
        if (this.Parent != null)
        {
            // Only the ancestor chain is cloned: each cloned parent's Children still holds the
            // original child nodes, including the original of this node rather than the clone.
            n.Parent = this.Parent.Clone();
        }
        return n;
    }

    public void Place(SchemaNode node)
    {
        // A node without a parent gives no base path, so nothing changes.
        if (node.Parent == null)
        {
            return;
        }
        // Removes every occurrence of the parent path followed by the separator. Example: a chain
        // with Values P+sep+a+sep+b, P+sep+a, P and G, placed against a node whose parent's Value
        // is P, becomes a+sep+b, a, P; the copy of P then loses its parent, since G does not start
        // with P.
        this.Value = this.Value.Replace(node.Parent.Value + StringTable.GetString(-930155105), string.Empty);
        if (this.Parent == null)
        {
            return;
        }
        if (this.Parent.Value.StartsWith(node.Parent.Value))
        {
            this.Parent.Place(node);
            return;
        }
        // The first ancestor outside node.Parent's path is cut off, so the copied chain ends below
        // it.
        this.Parent = null;
    }

    public override string ToString()
    {
        // A node whose Value is empty falls back to its Name.
        if (this.Value == string.Empty)
        {
            return this.Name;
        }
        return this.Value;
    }

    public delegate void CountChangedHandler(object sender, ElementEventArgs e);

    public delegate void ChildAddedHandler(object sender, EventArgs e);
}


internal sealed partial class IndexedSchemaNode : SchemaNode
{
    /// <summary>
    /// Scratch fields: _rows holds the last result of BuildRows, while _childRows and _groupRows
    /// are reused by CollectRows for each child.
    /// </summary>
    private List<Dictionary<int, string>> _rows;
    private List<Dictionary<int, string>> _childRows;
    private List<Dictionary<int, string>> _groupRows;

    private IndexedSchemaNode _Owner;
    private Dictionary<string, IndexedSchemaNode> _NamedChildren;
    private Dictionary<string, IndexedSchemaNode> _ElementChildren;
    private Dictionary<string, IndexedSchemaNode> _AttributeChildren;

    private int _Ordinal;

    private Dictionary<short, string> _CodeValues;
    private Dictionary<int, List<Dictionary<int, string>>> _RowGroups;

    private string _Fingerprint;

    public IndexedSchemaNode(IndexedSchemaNode owner, SchemaNode node) :
        this(node)
    {
        // The chained constructor builds the whole subtree first, so a child's Owner is set only
        // after its own children exist; the root's Owner stays null.
        this.Owner = owner;
    }

    public IndexedSchemaNode(SchemaNode xmlnode) :
        base(xmlnode)
    {
        Initialize();
        this.NamedChildren = new Dictionary<string, IndexedSchemaNode>();
        this.ElementChildren = new Dictionary<string, IndexedSchemaNode>();
        this.AttributeChildren = new Dictionary<string, IndexedSchemaNode>();

        // Children are built recursively, so the whole subtree becomes IndexedSchemaNode
        // instances. The base Children dictionary still holds the original SchemaNode children;
        // only the three maps here hold indexed ones.
        foreach (SchemaNode child in xmlnode.Children.Values)
        {
            IndexedSchemaNode indexedChild = new IndexedSchemaNode(this, child);
            this.NamedChildren.Add(child.Name, indexedChild);
            // Any kind other than Attrib, including Unknown, goes into ElementChildren.
            if (child.Kind == XmlStructureType.Attrib)
            {
                this.AttributeChildren.Add(child.Name, indexedChild);
                continue;
            }
            this.ElementChildren.Add(child.Name, indexedChild);
        }
    }

    public IndexedSchemaNode Owner
    {
        get { return _Owner; }
        set { _Owner = value; }
    }

    public Dictionary<string, IndexedSchemaNode> NamedChildren
    {
        get { return _NamedChildren; }
        set { _NamedChildren = value; }
    }

    public Dictionary<string, IndexedSchemaNode> ElementChildren
    {
        get { return _ElementChildren; }
        set { _ElementChildren = value; }
    }

    public Dictionary<string, IndexedSchemaNode> AttributeChildren
    {
        get { return _AttributeChildren; }
        set { _AttributeChildren = value; }
    }

    public int Ordinal
    {
        get { return _Ordinal; }
        set { _Ordinal = value; }
    }

    #region COLUMNS

    public Dictionary<short, string> CodeValues
    {
        get { return _CodeValues; }
        set { _CodeValues = value; }
    }

    public Dictionary<int, List<Dictionary<int, string>>> RowGroups
    {
        get { return _RowGroups; }
        set { _RowGroups = value; }
    }

    #endregion

    public string Fingerprint
    {
        get { return _Fingerprint; }
        set { _Fingerprint = value; }
    }

    public int FindMinDepth(List<SchemaNode> elements)
    {
        // Stops at a node with no attribute children, at most one element child and a Value found
        // among the given elements' Values. Otherwise the smallest result over all children is
        // taken, and a non-matching leaf still returns its own Depth. Example: a depth-0 root with
        // two element children descends, and a matching child at depth 1 yields 1.
        if (this.AttributeCount <= 0 && this.ElementCount <= 1
            && elements.Select(x => x.Value).Contains(this.Value))
        {
            return this.Depth;
        }
        if (this.NamedChildren.Count > 0)
        {
            return this.NamedChildren.Values.Select(child => child.FindMinDepth(elements)).Min();
        }
        return this.Depth;
    }

    public IndexedSchemaNode FindByDepth(int depth)
    {
        // Pre-order search that returns the first node at the given depth in NamedChildren
        // enumeration order, or null when the subtree never reaches it.
        if (this.Depth == depth)
        {
            return this;
        }
        foreach (IndexedSchemaNode child in this.NamedChildren.Values)
        {
            IndexedSchemaNode found = child.FindByDepth(depth);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    public int NumberElements(int ordinal)
    {
        // Numbers element nodes in pre-order and returns the last ordinal used. Example:
        // NumberElements(0) on a root with element children A, which has element child A1, and B
        // gives root 0, A 1, A1 2, B 3 and returns 3. Attribute children are skipped and keep
        // their Ordinal.
        this.Ordinal = ordinal;
        foreach (IndexedSchemaNode child in this.NamedChildren.Values)
        {
            if (child.Kind != XmlStructureType.Element)
            {
                continue;
            }
            ordinal = child.NumberElements(ordinal + 1);
        }
        return ordinal;
    }

    public IndexedSchemaNode FindByValue(string value)
    {
        // Pre-order search by full path Value; returns null when no node in the subtree matches.
        if (this.Value == value)
        {
            return this;
        }
        foreach (IndexedSchemaNode child in this.NamedChildren.Values)
        {
            IndexedSchemaNode found = child.FindByValue(value);
            if (found == null)
            {
                continue;
            }
            return found;
        }
        return null;
    }

    public void CollectRows()
    {
        // GetRows builds only from what is already in the child's CodeValues and RowGroups, so
        // children must be filled before their parent collects. GetRows also clears the child, so
        // a second CollectRows finds empty results and skips them.
        foreach (IndexedSchemaNode child in this.ElementChildren.Values)
        {
            this._childRows = child.GetRows();
            if (this._childRows.Count == 0)
            {
                continue;
            }
            // Children sharing an Ordinal append their rows to the same list in RowGroups instead
            // of replacing it.
            if (this.RowGroups.TryGetValue(child.Ordinal, out this._groupRows))
            {
                this._groupRows.AddRange(this._childRows);
                continue;
            }
            this.RowGroups.Add(child.Ordinal, this._childRows);
        }
    }

    public List<Dictionary<int, string>> GetRows()
    {
        // BuildRows runs before Initialize clears CodeValues and RowGroups, so the collected data
        // is consumed: a second call returns an empty list unless new data was added in between.
        this.BuildRows();
        this.Initialize();
        return this._rows;
    }

    private void Initialize()
    {
        this.CodeValues = new Dictionary<short, string>();
        this.RowGroups = new Dictionary<int, List<Dictionary<int, string>>>();
    }

    private void BuildRows()
    {
        _rows = new List<Dictionary<int, string>>();

        // A starting row exists only when there is data; with none, the result is an empty list
        // and CrossProduct never runs.
        if (this.CodeValues.Count > 0 || this.RowGroups.Count > 0)
        {
            _rows.Add(new Dictionary<int, string>());
        }
        // The starting row maps each short code to its value under an int key, e.g. CodeValues {1:
        // "x"} gives the row {1: "x"}; with no CodeValues it stays empty.
        foreach (short titleKey in this.CodeValues.Keys)
        {
            _rows[0].Add(titleKey, this.CodeValues[titleKey]);
        }

        // Folds each group into the rows through XmlExtensions.CrossProduct, in RowGroups
        // enumeration order, replacing _rows each time.
        foreach (List<Dictionary<int, string>> levelContent in this.RowGroups.Values)
        {
            _rows = XmlExtensions.CrossProduct(_rows, levelContent);
        }
    }
}
