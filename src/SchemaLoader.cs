/*
 * Builds a tree of SchemaNode objects that describes XML structure, either from an XSD schema or
 * by walking sample XML documents from files or strings. Schema input flows through AnalyzeSchema,
 * MakeSchemaTree and XsdTypeParser. Sample XML flows through Parse, XmlElementRead, XmlChildRead
 * and XmlAttributeRead. Failures are collected as SchemaIssue entries in the error list instead of
 * being thrown. Once a root exists, a later document is merged into it only if its root name
 * matches, and is skipped with a warning otherwise. The cancel flag is checked before each input
 * and between child nodes, so setting it stops the current read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using QuataLin.Service;

internal sealed partial class SchemaLoader {
	public delegate void ChangeHandler(object sender, EventArgs e);
	private List<FileInfo> fileList;
	private List<string> strList;
	/// <summary>
	/// Multicast handler list, raised each time XmlElementRead replaces the root node; AddChanged
	/// and RemoveChanged change it without a lock.
	/// </summary>
	private SchemaLoader.ChangeHandler rootChanged;
	private ProgressTracker progress;
	private List<SchemaIssue> errors;
	private SchemaNode rootNode;
	private List<SchemaNode> rootNodes;
	/// <summary>
	/// Parse resets this to false, so a cancel set before Parse has no effect.
	/// </summary>
	private bool isCanceled;
	/// <summary>
	/// Creates an empty error list and tracker; the other constructors chain here and then replace
	/// the tracker with one built over their inputs.
	/// </summary>
	public SchemaLoader() {
		this.SetErrors(new List<SchemaIssue>());
		this.SetProgress(new ProgressTracker());
	}

	public SchemaLoader(List<FileInfo> inFile) : this() {
		this.fileList = inFile;
		this.SetProgress(new ProgressTracker(this.fileList));
	}

	public SchemaLoader(List<string> inStr) : this() {
		this.strList = inStr;
		this.SetProgress(new ProgressTracker(this.strList));
	}

	/// <summary>
	/// Wraps the single string in a one-element list so Parse handles it like the list
	/// constructor's input.
	/// </summary>
	public SchemaLoader(string inStr) : this() {
		this.strList = new List<string>();
		this.strList.Add(inStr);
		this.SetProgress(new ProgressTracker(this.strList));
	}

	public ProgressTracker GetProgress() {
		return this.progress;
	}

	public void SetProgress(ProgressTracker inProg) {
		this.progress = inProg;
	}

	public List<SchemaIssue> GetErrors() {
		return this.errors;
	}

	public void SetErrors(List<SchemaIssue> inErrors) {
		this.errors = inErrors;
	}

	public SchemaNode GetRootNode() {
		return this.rootNode;
	}

	public void SetRootNode(SchemaNode inRoot) {
		this.rootNode = inRoot;
	}

	public List<SchemaNode> GetRootNodes() {
		return this.rootNodes;
	}

	public void SetRootNodes(List<SchemaNode> inRoots) {
		this.rootNodes = inRoots;
	}

	public bool IsCancelled() {
		return this.isCanceled;
	}

	public void SetCancelled(bool inCancelled) {
		this.isCanceled = inCancelled;
	}

	/// <summary>
	/// Compare-exchange loop: if another thread changed the field between the read and the swap,
	/// the exchange returns the newer value and the combine is retried, so concurrent adds are not
	/// lost.
	/// </summary>
	public void AddChanged(SchemaLoader.ChangeHandler value) {
		SchemaLoader.ChangeHandler current;
		SchemaLoader.ChangeHandler obj = this.rootChanged;
		do {
			current = obj;
			SchemaLoader.ChangeHandler combined = (SchemaLoader.ChangeHandler)Delegate.Combine(current, value);
			obj = Interlocked.CompareExchange<SchemaLoader.ChangeHandler>(ref this.rootChanged, combined, current);
		} while (obj != current);
	}

	/// <summary>
	/// Same retry loop as AddChanged; removing a handler that is not in the list leaves the list
	/// unchanged.
	/// </summary>
	public void RemoveChanged(SchemaLoader.ChangeHandler value) {
		SchemaLoader.ChangeHandler current;
		SchemaLoader.ChangeHandler obj = this.rootChanged;
		do {
			current = obj;
			SchemaLoader.ChangeHandler removed = (SchemaLoader.ChangeHandler)Delegate.Remove(current, value);
			obj = Interlocked.CompareExchange<SchemaLoader.ChangeHandler>(ref this.rootChanged, removed, current);
		} while (obj != current);
	}

	/// <summary>
	/// The validation handler is attached only after Add, so it receives Compile messages as
	/// warnings; failures from loading or compiling are caught and stored as a single Error issue.
	/// </summary>
	public void LoadSchemaPath(string inPath) {
		try {
			XmlSchemaSet schemaSet = new XmlSchemaSet();
			schemaSet.Add(null, inPath);
			schemaSet.ValidationEventHandler += new ValidationEventHandler(this.XsdSchemaValidationHandler);
			schemaSet.Compile();
			this.AnalyzeSchema(schemaSet);
		} catch (Exception currentException) {
			this.GetErrors().Add(new SchemaIssue(SchemaErrorType.Error, currentException));
		}
		// Xsdスキーマファイル読み込み。のちSchema解析。
		// Xsdスキーマの指すXMLを開けないので、取れる情報が少ないことに注意してください。
		// 要素名のみ。属性名、リスト構造は取れます。
	}

	/// <summary>
	/// No validation handler is attached here, so compile errors surface as exceptions and are
	/// recorded as one Error issue. The readers are disposed before Compile because Add has already
	/// read the schema.
	/// </summary>
	public void LoadSchemaText(string inXsd) {
		try {
			XmlSchemaSet xmlSchemaSet = new XmlSchemaSet();
			using (StringReader stringReader = new StringReader(inXsd)) {
				using (XmlReader xmlReader = XmlReader.Create(stringReader)) {
					xmlSchemaSet.Add(null, xmlReader);
				}
			}
			xmlSchemaSet.Compile();
			this.AnalyzeSchema(xmlSchemaSet);
		} catch (Exception currentException) {
			this.GetErrors().Add(new SchemaIssue(SchemaErrorType.Error, currentException));
		}
	}

	/// <summary>
	/// Only the first schema in the set is walked. Each of its global elements becomes a top-level
	/// node, and the root is the first node with the largest TotalCount.
	/// </summary>
	private void AnalyzeSchema(XmlSchemaSet inXmlSet) {
		this.SetRootNodes(new List<SchemaNode>());
		// First throws when the set holds no schema; the calling Load method catches this as an
		// Error issue.
		foreach (XmlSchemaElement particle in Enumerable.First<XmlSchema>(Enumerable.OfType<XmlSchema>(inXmlSet.Schemas())).Elements.Values) {
			this.MakeSchemaTree(particle, null);
		}
		if (this.GetRootNodes().Count > 0) {
			IEnumerable<SchemaNode> source = Enumerable.Where<SchemaNode>(this.GetRootNodes(), new Func<SchemaNode, bool>(this.SearchRootNode));
			this.SetRootNode(Enumerable.First<SchemaNode>(source));
			return;
		}
		this.GetErrors().Add(new SchemaIssue(SchemaErrorType.Warning, StringTable.GetString("application_err_bdt_not_fo")));
		// Xsdスキーマを解析して、ルートノードをセット
	}

	/// <summary>
	/// Elements go to the element overload. Members of sequence, choice or all groups are walked
	/// with the same parent, so they become siblings. Any other particle, such as a wildcard, adds
	/// nothing.
	/// </summary>
	private void MakeSchemaTree(XmlSchemaParticle particleEntry, SchemaNode parent) {
		if (particleEntry is XmlSchemaElement) {
			this.MakeSchemaTree(particleEntry as XmlSchemaElement, parent);
			return;
		}
		if (!(particleEntry is XmlSchemaGroupBase)) {
			return;
		}
		XmlSchemaGroupBase typeParticle = particleEntry as XmlSchemaGroupBase;
		foreach (XmlSchemaParticle elem in typeParticle.Items) {
			this.MakeSchemaTree(elem, parent);
		}
		// Xsdスキーマを解析してノードツリーを作る
	}

	/// <summary>
	/// The node is attached to its parent, or to the root list, before Tag is checked. If recursion
	/// stops at the ref check, the node stays as a leaf.
	/// </summary>
	private void MakeSchemaTree(XmlSchemaElement elem, SchemaNode parent) {
		XmlSchemaType schemaType = elem.ElementSchemaType;
		SchemaNode node = new SchemaNode(parent, elem.QualifiedName.Name, XmlStructureType.Element);
		if (parent != null) {
			parent.AddChild(node);
		} else {
			this.GetRootNodes().Add(node);
		}
		if (!elem.RefName.IsEmpty) {
			if (node.HasTag(elem.RefName.Name)) {
				return;
			}
			node.Tag = elem.RefName.Name;
		} else {
			node.Tag = elem.QualifiedName.Name;
		}
		// ElementSchemaType is filled in by Compile, which is why both Load methods compile before
		// analysing.
		XmlSchemaComplexType complexType = schemaType as XmlSchemaComplexType;
		if (complexType != null) {
			this.XsdTypeParser(complexType, node);
			return;
		}
		XmlSchemaSimpleType simpleType = schemaType as XmlSchemaSimpleType;
		if (simpleType != null) {
			this.XsdTypeParser(simpleType, node);
		}
	}

	/// <summary>
	/// Simple or mixed content marks the node optional because it can carry text. For a named type
	/// already reported by HasLabel, the method returns before any attribute or child nodes are
	/// added.
	/// </summary>
	private void XsdTypeParser(XmlSchemaComplexType elemType, SchemaNode outNode) {
		if (elemType.ContentModel is XmlSchemaSimpleContent || elemType.IsMixed) {
			outNode.IsOptional = true;
		}
		if (!elemType.QualifiedName.IsEmpty) {
			if (outNode.HasLabel(elemType.QualifiedName.Name)) {
				return;
			}
			outNode.Label = elemType.QualifiedName.Name;
		}
		// AttributeUses holds the compiled attribute set of the type, so each of those attributes
		// becomes an Attrib child.
		foreach (XmlSchemaAttribute info in elemType.AttributeUses.Values) {
			SchemaNode node = new SchemaNode(outNode, info.QualifiedName.Name, XmlStructureType.Attrib);
			outNode.AddChild(node);
		}
		this.MakeSchemaTree(elemType.ContentTypeParticle, outNode);
		// XmlSchemaComplexTypeツリー作成
	}

	/// <summary>
	/// Always marks the node optional. Only a restriction's enumeration facets become Values; list
	/// or union content leaves Values untouched.
	/// </summary>
	private void XsdTypeParser(XmlSchemaSimpleType elemType, SchemaNode outNode) {
		outNode.IsOptional = true;
		XmlSchemaSimpleTypeRestriction xss = elemType.Content as XmlSchemaSimpleTypeRestriction;
		if (xss != null) {
			outNode.Values = Enumerable.ToList<string>(Enumerable.Select<XmlSchemaEnumerationFacet, string>(Enumerable.OfType<XmlSchemaEnumerationFacet>(xss.Facets), (XmlSchemaEnumerationFacet Elem) => Elem.Value));
		}
		// XmlSchemaSimpleTypeツリー作成
	}

	/// <summary>
	/// Reads the files first and then the strings. The first exception records an issue and ends
	/// the whole Parse, so any remaining inputs are not read. A file is set to 100 percent only
	/// after it loads without error.
	/// </summary>
	public void Parse() {
		this.SetCancelled(false);
		if (this.fileList != null) {
			foreach (FileInfo elem in this.fileList) {
				FileEntry entry = new FileEntry();
				entry.File = elem;
				if (this.IsCancelled()) {
					return;
				}
				this.GetProgress().SetCurrentFile(entry.File);
				try {
					FileLoadState state = new FileLoadState();
					state.entry = entry;
					state.owner = this;
					// The stream wrapper raises progress events that FileLoadState turns into
					// percentages for this file.
					state.stream = new ProgressStream(File.OpenRead(entry.File.FullName));
					using (state.stream) {
						state.stream.AddHandler(new EventHandler(state.ReportStreamProgress));
						XmlReaderSettings xmlReaderSettings = new XmlReaderSettings();
						// Ignoring whitespace keeps whitespace-only text from being recorded as
						// values.
						xmlReaderSettings.DtdProcessing = DtdProcessing.Ignore;
						xmlReaderSettings.IgnoreWhitespace = true;
						using (XmlReader xmlReader = XmlReader.Create(state.stream, xmlReaderSettings)) {
							this.XmlElementRead(xmlReader);
						}
					}
					this.GetProgress().ReportProgress(entry.File, 100);
				} catch (Exception currentException) {
					this.GetErrors().Add(new SchemaIssue(SchemaErrorType.Error, entry.File, currentException));
					return;
				}
			}
		}
		if (this.strList != null) {
			foreach (string inStr in this.strList) {
				if (this.IsCancelled()) {
					return;
				}
				try {
					using (StringReader stringReader = new StringReader(inStr)) {
						XmlReaderSettings xmlReaderSettings2 = new XmlReaderSettings();
						xmlReaderSettings2.DtdProcessing = DtdProcessing.Ignore;
						xmlReaderSettings2.IgnoreWhitespace = true;
						using (XmlReader xmlReader = XmlReader.Create(stringReader, xmlReaderSettings2)) {
							this.XmlElementRead(xmlReader);
						}
					}
				} catch (Exception currentException2) {
					this.GetErrors().Add(new SchemaIssue(SchemaErrorType.Error, currentException2));
					return;
				}
			}
		}
		// Xmlデータ ファイル読み込み。
	}

	/// <summary>
	/// The first document sets the root. For later documents, a throwaway loader with no listeners
	/// reads only the root name, which advances the shared reader; the second call then continues
	/// from that point with keepRoot, without reopening the input.
	/// </summary>
	private void XmlElementRead(XmlReader inXml) {
		if (this.GetRootNode() == null) {
			this.XmlElementRead(inXml, false, false);
			return;
		}
		SchemaLoader probe = new SchemaLoader();
		probe.XmlElementRead(inXml, false, true);
		if (this.GetRootNode().Name == probe.GetRootNode().Name) {
			this.XmlElementRead(inXml, true, false);
			return;
		}
		this.GetErrors().Add(new SchemaIssue(SchemaErrorType.Warning, this.GetProgress().GetCurrentFile(), string.Format(StringTable.GetString("application_err_src_skip"), probe.GetRootNode().Name)));
	}

	/// <summary>
	/// keepRoot true keeps the current root and appends to it. rootNameOnly stops after the root
	/// name is read. rootChanged fires every time the root node is replaced.
	/// </summary>
	private void XmlElementRead(XmlReader inXml, bool keepRoot, bool rootNameOnly) {
		// The root is built from LocalName, so a namespace prefix is dropped.
		XmlExtensions.MoveToNextElement(inXml);
		if (!keepRoot) {
			this.SetRootNode(new SchemaNode(inXml.LocalName, XmlStructureType.Element));
			if (this.rootChanged != null) {
				this.rootChanged(this, new EventArgs());
			}
		}
		if (rootNameOnly) {
			return;
		}
		// Attributes are read first; XmlAttributeRead returns the reader to the element, so
		// IsEmptyElement is valid afterwards.
		this.XmlAttributeRead(inXml, this.GetRootNode());
		if (inXml.IsEmptyElement) {
			return;
		}
		this.XmlChildRead(inXml, this.GetRootNode());
	}

	private void XmlElementRead(XmlReader inXml, SchemaNode outNode) {
		SchemaNode node = outNode.AddChild(new SchemaNode(outNode, inXml.LocalName, XmlStructureType.Element));
		this.XmlAttributeRead(inXml, node);
		if (inXml.IsEmptyElement) {
			return;
		}
		if (inXml.NodeType == XmlNodeType.Text) {
			node.AddValue(inXml.Value);
			node.IsOptional = true;
		}
		this.XmlChildRead(inXml, node);
	}

	/// <summary>
	/// Reads past the start tag and loops until this element's end tag. Child elements consume
	/// their own end tags through recursion. For example, with &lt;a&gt;&lt;b/&gt;x&lt;/a&gt;: Read
	/// reaches b, which is empty and returns; Read reaches "x", which is added to a; Read reaches
	/// &lt;/a&gt;, and the loop stops.
	/// </summary>
	private void XmlChildRead(XmlReader inXml, SchemaNode outNode) {
		inXml.Read();
		while (inXml.NodeType != XmlNodeType.EndElement) {
			// A cancel leaves the tree partly built.
			if (this.IsCancelled()) {
				break;
			}
			if (inXml.NodeType == XmlNodeType.Text) {
				outNode.AddValue(inXml.Value);
				outNode.IsOptional = true;
			}
			if (inXml.NodeType == XmlNodeType.Element) {
				this.XmlElementRead(inXml, outNode);
			}
			inXml.Read();
		}
	}

	/// <summary>
	/// Each attribute becomes an Attrib child carrying its value. MoveToElement puts the reader
	/// back on the element for the caller.
	/// </summary>
	private void XmlAttributeRead(XmlReader inXml, SchemaNode outNode) {
		while (inXml.MoveToNextAttribute()) {
			SchemaNode node = new SchemaNode(outNode, inXml.LocalName, XmlStructureType.Attrib);
			node.AddValue(inXml.Value);
			outNode.AddChild(node);
		}
		inXml.MoveToElement();
	}

	/// <summary>
	/// Schema messages are stored as warnings, and loading continues.
	/// </summary>
	private void XsdSchemaValidationHandler(object sender, ValidationEventArgs e) {
		this.GetErrors().Add(new SchemaIssue(SchemaErrorType.Warning, e.Message));
	}

	/// <summary>
	/// Example: top-level TotalCount values 3, 7, 7 match twice, and AnalyzeSchema's First picks
	/// the earlier of the two.
	/// </summary>
	private bool SearchRootNode(SchemaNode node) {
		// 解析済みのSchemaツリーから、総数が最大のノードをルートノードと仮決めする。
		return node.TotalCount == Enumerable.Max<SchemaNode>(this.GetRootNodes(), (SchemaNode elm) => elm.TotalCount);
	}

	/// <summary>
	/// Holds the current file, shared by the Parse loop and FileLoadState.
	/// </summary>
	private sealed class FileEntry {
		public FileInfo File;
	}

	private sealed partial class FileLoadState {
		public FileEntry entry;
		public ProgressStream stream;
		public SchemaLoader owner;

		/// <summary>
		/// The percentage is floor(Position / Length × 100); for example, 512 of 2048 bytes gives
		/// 25.
		/// </summary>
		public void ReportStreamProgress(object sender, EventArgs e) {
			this.owner.GetProgress().ReportProgress(this.entry.File, (int)Math.Floor((double)this.stream.Position / (double)this.stream.Length * 100));
		}
	}
}
