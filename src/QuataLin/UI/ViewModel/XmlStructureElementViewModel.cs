using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml;
using System.Xml.Schema;
using Cinch;
using QuataLin.Service;
using QuataLin.UI.Global;

namespace QuataLin.UI.ViewModel
{
    /// <summary>
    /// Provides a display view model of xml structure elements.
    /// It can will be visualized like a tree node.
    /// </summary>
    /// <remarks>
    /// This works on the entire structure from the root up to the leaves.
    /// </remarks>
    public class XmlStructureElementViewModel : ViewModelBase
    {
        private SchemaNode _xSchemaElem;
        private string _nodeName;
        private XmlStructureType _StructType;
        private bool _hasValue;
        private ObservableCollection<string> _List;
        private bool _hasChildren;
        private DispatcherNotifiedObservableCollection<XmlStructureElementViewModel> _Children;
        private bool _expanded;
        private XmlStructureElementViewModel _ParentNode;
        private int _ChildrenCount;
        private bool _AllValues;
        private string _path;
        private FrameworkElement _ElementVisual;
        /// <summary>
        /// This per-node lock is shared by the ChildAdded handler and Expanded, so an expand or
        /// collapse cannot swap Children while new children are being appended.
        /// </summary>
        private object _lock = new object();

        /// <summary>
        /// Each argument object is built once per type from a property lambda. Renaming a property
        /// keeps its notification name in step, and every change reuses the cached instance.
        /// </summary>
        private static PropertyChangedEventArgs parentNodeChangeArgs = ObservableHelper.CreateArgs<XmlStructureElementViewModel>(p => p.ParentNode);
        private static PropertyChangedEventArgs nodeNameChangeArgs = ObservableHelper.CreateArgs<XmlStructureElementViewModel>(p => p.NodeName);
        private static PropertyChangedEventArgs hasValueChangeArgs = ObservableHelper.CreateArgs<XmlStructureElementViewModel>(p => p.HasValue);
        private static PropertyChangedEventArgs nodeTypeChangeArgs = ObservableHelper.CreateArgs<XmlStructureElementViewModel>(p => p.NodeType);
        private static PropertyChangedEventArgs listOfValuesChangeArgs = ObservableHelper.CreateArgs<XmlStructureElementViewModel>(p => p.ListOfValues);
        private static PropertyChangedEventArgs childrenChangeArgs = ObservableHelper.CreateArgs<XmlStructureElementViewModel>(p => p.Children);
        private static PropertyChangedEventArgs isExpandedChangeArgs = ObservableHelper.CreateArgs<XmlStructureElementViewModel>(p => p.IsExpanded);
        private static PropertyChangedEventArgs hasChildrenChangeArgs = ObservableHelper.CreateArgs<XmlStructureElementViewModel>(p => p.HasChildren);
        private static PropertyChangedEventArgs allValuesChangeArgs = ObservableHelper.CreateArgs<XmlStructureElementViewModel>(p => p.AllValues);
        private static PropertyChangedEventArgs childrenCountChangeArgs = ObservableHelper.CreateArgs<XmlStructureElementViewModel>(p => p.ChildrenCount);
        private static PropertyChangedEventArgs elementVisualChangeArgs = ObservableHelper.CreateArgs<XmlStructureElementViewModel>(p => p.ElementVisual);
        private static PropertyChangedEventArgs pathChangeArgs = ObservableHelper.CreateArgs<XmlStructureElementViewModel>(q => q.Path);


        /// <summary>
        /// A sample node over an empty model, for design time.
        /// </summary>
        public XmlStructureElementViewModel()
            : this(new SchemaNode(string.Empty), null)
        {
        }

        /// <summary>
        /// A root node: no parent, its children loaded when it is expanded.
        /// </summary>
        /// <param name="xSchemaElem">The structure element.</param>
        public XmlStructureElementViewModel(SchemaNode xSchemaElem)
            : this(xSchemaElem, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XmlStructureElementViewModel"/> class.
        /// </summary>
        /// <param name="xSchemaElem">The structure element.</param>
        /// <param name="createChildren">if set to <c>true</c> it go does generate all of the children nodes.</param>
        public XmlStructureElementViewModel(SchemaNode xSchemaElem, bool createChildren)
            : this(xSchemaElem, null)
        {
            // Create view model for every child, unless a restored expansion has made them already
            if (createChildren && !IsExpanded)
            {
                // This runs after the chained constructor, so Children already exists here. A root
                // built this way has a null ParentNode.
                foreach (SchemaNode  child in xSchemaElem.Children.Values)
                {
                    Children.Add(new XmlStructureElementViewModel(child, this));
                }
            }

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XmlStructureElementViewModel"/> class.
        /// This is overload is made to create the parent node.
        /// </summary>
        /// <param name="xSchemaElem">The structure element.</param>
        /// <param name="parent">The parent.</param>
        public XmlStructureElementViewModel(SchemaNode xSchemaElem, XmlStructureElementViewModel parent)
        {
            // Every node registers with the Mediator, including the temporary ones built by
            // GetLeaves.
            Mediator.Instance.Register(this);
           
            ParentNode = parent;
            XmlStructureElement = xSchemaElem;

            AddNodeLeavesToQueryNodesCommand = new SimpleCommand<object, EventToCommandArgs>(OnAddNodeLeavesToQueryNode);
        }
        /// <summary>
        /// Gets the add node leaves to query nodes command.
        /// </summary>
        /// <value>The add node leaves to query nodes command.</value>
        public SimpleCommand<Object, EventToCommandArgs> AddNodeLeavesToQueryNodesCommand { get; private set; }
        
        #region XmlStructureElement(Model)
        /// <summary>
        /// Gets or sets the structure element model.
        /// </summary>
        /// <value>The structure element model.</value>
        public SchemaNode XmlStructureElement
        {
            get { return _xSchemaElem; }
            set
            {
                // Only the first model assigned gets the ChildAdded handler. The value must not be
                // null.
                if (_xSchemaElem == null)
                {
                    value.ChildAdded += OnXsdStructureStateChange;
                }

                // The model must be stored before IsExpanded is set, because Expanded reads
                // _xSchemaElem.
                _xSchemaElem = value;
                NodeName = value.Name;
                NodeType = value.Kind;
                HasValue = value.IsOptional;
                // This empty collection must come before IsExpanded, which can replace it with
                // loaded children. Swapping the two lines would discard a restored expansion.
                Children = new DispatcherNotifiedObservableCollection<XmlStructureElementViewModel>();
                ListOfValues = ListToCollection(value.Values);
                // Expansion state lives in the model's IsDirty flag, which Expanded writes. A view
                // model rebuilt after its parent collapsed reopens as it was left.
                IsExpanded = value.IsDirty;
                HasChildren = value.Children.Count > 0;
                // Path is taken from the model's Value, not built with GetXmlPath.
                Path = value.Value;
                // AllValues is only ever set to true, here and in the change handler, and never
                // cleared.
                if (ListOfValues.Count == 3)
                {
                    AllValues = true;
                }
            }
        }

        /// <summary>
        /// Handles the change in the xsd Model
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs" /> instance containing the event data.</param>
        private void OnXsdStructureStateChange(object sender, EventArgs e)
        {
            //Lets see if we can find something to add
            lock (_lock)
            {
                // HasChildren only moves from false to true here. A model that reports no children
                // does not clear it.
                if (HasChildren != _xSchemaElem.Children.Count > 0)
                {
                    // If we had no children we do now
                    HasChildren = true;
                }

                // Values are rebuilt only when the model holds more of them than the view does. A
                // change in content at the same count is not picked up.
                if (ListOfValues.Count < _xSchemaElem.Values.Count)
                {
                    ListOfValues = ListToCollection(_xSchemaElem.Values);
                    if (ListOfValues.Count == 3)
                    {
                        AllValues = true;
                    }
                }

                // A collapsed node has null Children, so this guard also keeps the loop off a null
                // collection. New children of a collapsed node appear on its next expand.
                if (IsExpanded)
                {
                    // We can just blindly do this because we don't update our children with our Model's state
                    List<SchemaNode> viewModelNode = Children.Select(ch => ch.XmlStructureElement).ToList();
                    foreach (SchemaNode child in _xSchemaElem.Children.Values)
                    {
                        // Only models without a view model get one, so existing children keep
                        // their state. Contains uses SchemaNode's Equals over the whole list for
                        // every model child.
                        if (!viewModelNode.Contains(child))
                        {
                            Children.Add(new XmlStructureElementViewModel ( child,this));
                        }
                    }
                }
            }
        }
        #endregion
        #region ParentNode

        /// <summary>
        /// Gets or sets the parent node.
        /// </summary>
        /// <value>The parent node.</value>
        public XmlStructureElementViewModel ParentNode
        {
            get { return _ParentNode; }
            set
            {
                _ParentNode = value;
                NotifyPropertyChanged(parentNodeChangeArgs);
            }
        }
        #endregion

        #region NodeName

        /// <summary>
        /// Gets or sets the tag.
        /// </summary>
        /// <value>The node name.</value>
        public string NodeName
        {
            get { return _nodeName; }
            set
            {
                _nodeName = value;
                NotifyPropertyChanged(nodeNameChangeArgs);
            }
        }

        #endregion

        #region HasValue

        /// <summary>
        /// Gets or sets a value indicating whether this instance has value.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance has value; otherwise, <c>false</c>.
        /// </value>
        public bool HasValue
        {
            get { return _hasValue; }
            set
            {
                _hasValue = value;
                NotifyPropertyChanged(hasValueChangeArgs);
            }
        }

        #endregion

        #region NodeType

        /// <summary>
        /// Gets or sets the type of the node.
        /// </summary>
        /// <value>The type of the node.</value>
        public XmlStructureType NodeType
        {
            get { return _StructType; }
            set
            {
                _StructType = value;
                NotifyPropertyChanged(nodeTypeChangeArgs);
            }
        }

        #endregion

        #region ListOfValues

        /// <summary>
        /// Gets or sets a list of string.
        /// </summary>
        /// <value>A list of string.</value>
        public ObservableCollection<string> ListOfValues
        {
            get { return _List; }
            set
            {
                _List = value;
                NotifyPropertyChanged(listOfValuesChangeArgs);
            }
        }

        #endregion

        #region Children
        /// <summary>
        /// Gets or sets a list of children.
        /// </summary>
        /// <value>A list of children.</value>
        public DispatcherNotifiedObservableCollection<XmlStructureElementViewModel> Children
        {
            get { return _Children; }
            set
            {
                _Children = value;
                NotifyPropertyChanged(childrenChangeArgs);
            }
        }

        #endregion
        #region IsExpanded 

        /// <summary>
        /// Gets if this instance has expanded.
        /// </summary>
        /// <value><c>true</c> if this instance has expanded; otherwise, <c>false</c>.</value>
        public bool IsExpanded
        {
            get { return _expanded; }
            set
            {
                // Expanded must run before _expanded changes, since it compares the old and new
                // state. The notification is raised even when the value is unchanged.
                Expanded(_expanded, value);
                _expanded = value;
                NotifyPropertyChanged(isExpandedChangeArgs);
             }
        }

        #endregion

        #region HasChildren

        /// <summary>
        /// Gets a value indicating whether this instance has children.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance has children; otherwise, <c>false</c>.
        /// </value>
        public bool HasChildren
        {
            get { return _hasChildren; }
            set
            {
                _hasChildren = value;
                NotifyPropertyChanged(hasChildrenChangeArgs);
            }
        }

        #endregion
        #region AllValues

        /// <summary>
        /// Gets or sets a value indicating whether the list of values holds three entries.
        /// </summary>
        /// <value>
        /// <c>true</c> if the list of values holds three entries; otherwise, <c>false</c>.
        /// </value>
        public bool AllValues
        {
            get { return _AllValues; }
            set
            {
                _AllValues = value;
                NotifyPropertyChanged(allValuesChangeArgs);
            }
        }

        #endregion

        #region ChildrenCount

        /// <summary>
        /// Gets or sets the children count.
        /// </summary>
        /// <value>The children count.</value>
        public int ChildrenCount
        {
            get { return _ChildrenCount; }
            set
            {
                _ChildrenCount = value;
                NotifyPropertyChanged(childrenCountChangeArgs);
            }
        }
        #endregion

        #region ElementVisual
        /// <summary>
        /// Gets or sets the element visual.
        /// </summary>
        /// <value>The element visual.</value>
        public FrameworkElement ElementVisual
        {
            get { return _ElementVisual;}
            set 
            {
                _ElementVisual = value;
                NotifyPropertyChanged(elementVisualChangeArgs);     
            }
        }
        #endregion
        #region Path


        /// <summary>
        /// Gets the path.
        /// </summary>
        /// <value>The path.</value>
        public string Path 
        {get { return _path; } 
         set
            {
            _path = value;
            NotifyPropertyChanged(pathChangeArgs);   
            }
        }
        #endregion

        #region Expanding Children Helper
        /// <summary>
        /// Loads or unloads the children when the expanded state changes.
        /// </summary>
        /// <param name="before">if set to <c>true</c> [before].</param>
        /// <param name="after">if set to <c>true</c> [after].</param>
        private void Expanded(bool before, bool after)
        {
            // Lock critical sections
            lock (_lock)
            {
                // Setting the same state again neither touches IsDirty nor rebuilds Children.
                if (before == after)
                {
                    return;
                }
                //We load from the model
                _xSchemaElem.IsDirty = after;
                // The old view models are dropped below, so they let go of their models first.
                if (Children != null)
                {
                    foreach (XmlStructureElementViewModel child in Children)
                    {
                        child.ReleaseModel();
                    }
                }
                if (after)
                {
                    // Every expand builds fresh view models from a snapshot of the model's
                    // children.
                    Children = ChildrenModelToViewModel(_xSchemaElem.Children.Values.ToList());
                }
                else // We unload
                {
                    // After a collapse Children is null, so bindings and callers must accept a
                    // null collection.
                    Children = null; // we don't need the old view models
                }
            }
        }

        /// <summary>
        /// Removes the ChildAdded handlers of this dropped view model and of its loaded children,
        /// so their models no longer hold them.
        /// </summary>
        private void ReleaseModel()
        {
            _xSchemaElem.ChildAdded -= OnXsdStructureStateChange;
            if (Children != null)
            {
                foreach (XmlStructureElementViewModel child in Children)
                {
                    child.ReleaseModel();
                }
            }
        }
        #endregion

        #region Xml Helpers

        /// <summary>
        /// Retrieves the full tag from the root node.
        /// </summary>
        /// <returns>The full tag from the root node.</returns>
        public string GetXmlPath()
        {
            // This recurses up to the root. For a root "a" with a child "b", the child yields
            // "/a/b".
            if (ParentNode == null)
            {
                return "/" + NodeName;
            }
            return ParentNode.GetXmlPath() + "/" + NodeName;
        }
        #endregion

        /// <summary>
        ///  Get the leaves below the specified node.
        /// </summary>
        /// <returns>The all leaves from the specified node</returns>
        public ObservableCollection<XmlStructureElementViewModel> GetLeaves()
        {
            // Leaves come depth first. For A with childless children B and C the result is [B, C],
            // or [A, B, C] when A has HasValue set.
            ObservableCollection<XmlStructureElementViewModel> totalLeaves = new ObservableCollection<XmlStructureElementViewModel>();
            // A node counts as a leaf when it has no children or when HasValue is set. A node with
            // children and HasValue therefore comes before its own descendants.
            if (!HasChildren || HasValue)
            {
                totalLeaves.Add(this);
            }
            // This walks the model rather than Children, so collapsed branches are included. The
            // ToList snapshot keeps the loop off the live collection.
            foreach (SchemaNode child in XmlStructureElement.Children.Values.ToList())
            {
                // Each temporary node runs the full constructor. It registers with the Mediator,
                // subscribes to its model's ChildAdded, and loads its own children if its model is
                // marked IsDirty. One that is not among the leaves is dropped, so it lets go.
                var tChild = new XmlStructureElementViewModel(child, this);
                ObservableCollection<XmlStructureElementViewModel> leaves = tChild.GetLeaves();
                if (!leaves.Contains(tChild))
                {
                    tChild.ReleaseModel();
                }
                foreach (var leaf in leaves)
                {
                    totalLeaves.Add(leaf);
                }
            }
            return totalLeaves;

        }

        /// <summary>
        /// Create a list of view models from models
        /// </summary>
        /// <param name="children">The children.</param>
        /// <returns>A dispatch notified list of view models</returns>
        public DispatcherNotifiedObservableCollection<XmlStructureElementViewModel> ChildrenModelToViewModel(List<SchemaNode> children)
        {
            DispatcherNotifiedObservableCollection<XmlStructureElementViewModel> viewModels = new DispatcherNotifiedObservableCollection<XmlStructureElementViewModel>();
            // Order follows the input list, and every view model gets this node as its parent.
            foreach (SchemaNode node in children)
            {
                var child = new XmlStructureElementViewModel(node, this);
                viewModels.Add(child);
            }
            return viewModels;
        }

        /// <summary>
        /// Creates a Observable collection from a list.
        /// </summary>
        /// <param name="ListIn">The list in.</param>
        /// <returns>An observable collection</returns>
        public ObservableCollection<string> ListToCollection(List<string> ListIn)
        {
            ObservableCollection<string> toRet = new ObservableCollection<string>();
            // A null list throws, and an empty list gives an empty collection.
            foreach (string val in ListIn)
            {
                toRet.Add(val);
            }
            return toRet;
        }
        /// <summary>
        /// Called when [add node leaves to query node].
        /// </summary>
        /// <param name="e">The <see cref="EventToCommandArgs"/> instance containing the event data.</param>
        private void OnAddNodeLeavesToQueryNode(EventToCommandArgs e)
        {
            // The command must be bound to a mouse button event, since any other event args make
            // this cast throw.
            MouseButtonEventArgs args = (MouseButtonEventArgs)e.EventArgs;
            // Only a ClickCount of 2 sends the node, so single clicks do nothing.
            if (args.ClickCount == 2)
            {
                // The message carries this node itself, not a list of its leaves.
                Mediator.Instance.NotifyColleagues(MediatorMessage.QueryNodesAdded, this);
            }
        }
        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // For a node named "book" this gives the NodeType name, a space, then "book".
            return NodeType.ToString() + " " + NodeName;
        }
    }
}
