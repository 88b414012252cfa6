/*
 * Keeps the ordered list of query nodes for a view, fed by mediator messages and edited by a
 * remove command. Incoming "QueryNodesAdded" elements are flattened to their leaves and appended
 * without duplicates, then QueryChanged is broadcast. Removing deletes the selected node and moves
 * the selection to a neighbour. SelectedIndex is shared state: any value other than -1 announces
 * QueryNodeSelected, and a "ConditionSelected" message resets it to -1.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Cinch;
using QuataLin.Service;
using QuataLin.UI.Global;
using System.Collections.ObjectModel;
using MEFedMVVM.ViewModelLocator;
using System.Windows;
using MEFedMVVM.Common;

namespace QuataLin.UI.ViewModel
{
    [ExportViewModel("QueryNodesViewModel", true)]
    public class QueryNodesViewModel : ViewModelBase, IDesignTimeAware
    {
        static PropertyChangedEventArgs QueryNodesChangedEventArgs = ObservableHelper.CreateArgs<QueryNodesViewModel>(x => x.QueryNodes);
        static PropertyChangedEventArgs HasNodeChangedEventArgs = ObservableHelper.CreateArgs<QueryNodesViewModel>(x => x.HasNode);
        static PropertyChangedEventArgs SelectedIndexChangedEventArgs = ObservableHelper.CreateArgs<QueryNodesViewModel>(x => x.SelectedIndex);

        public QueryNodesViewModel()
        {
            // Registration lets the MediatorMessageSink methods below receive messages.
            Mediator.Instance.Register(this);
            QueryNodes = new ObservableCollection<XmlStructureElementViewModel>();
            // Starting at -1 means no selection, and it does not broadcast QueryNodeSelected.
            SelectedIndex = -1;
            RemoveNodeFromQueryNodesCommand = new SimpleCommand<object, EventToCommandArgs>(RemoveNodeFromQueryNodes);
        }

        /// <summary>
        /// Supplies one element and one attribute as sample data for the designer.
        /// </summary>
        public void DesignTimeInitialization()
        {
            XmlStructureElementViewModel element = new XmlStructureElementViewModel();
            element.NodeName = "Element";
            element.NodeType = XmlStructureType.Element;

            XmlStructureElementViewModel attrib = new XmlStructureElementViewModel();
            attrib.NodeName = "Attrib";
            attrib.NodeType = XmlStructureType.Attrib;

            this.QueryNodes.Add(element);
            this.QueryNodes.Add(attrib);
        }

        ObservableCollection<XmlStructureElementViewModel> queryNodes;
        public ObservableCollection<XmlStructureElementViewModel> QueryNodes
        {
            get
            {
                return queryNodes;
            }
            set
            {
                queryNodes = value;

                NotifyPropertyChanged(QueryNodesChangedEventArgs);
            }
        }

        int selectedIndex;
        bool hasNode;
        public bool HasNode
        {
            get
            {
                return hasNode;
            }
            set
            {
                hasNode = value;

                NotifyPropertyChanged(HasNodeChangedEventArgs);
            }
        }

        public int SelectedIndex
        {
            get
            {
                return selectedIndex;
            }
            set
            {
                // Setting -1 clears the selection silently. Any other value, even the current one,
                // broadcasts asynchronously.
                if (value != -1)
                    Mediator.Instance.NotifyColleaguesAsync(MediatorMessage.QueryNodeSelected, true);

                selectedIndex = value;
                NotifyPropertyChanged(SelectedIndexChangedEventArgs);
            }
        }

        #region Commands

        SimpleCommand<object, EventToCommandArgs> removeNodeFromQueryNodes;
        public SimpleCommand<object, EventToCommandArgs> RemoveNodeFromQueryNodesCommand
        {
            get { return removeNodeFromQueryNodes; }
            private set { removeNodeFromQueryNodes = value; }
        }
        #endregion

        [MediatorMessageSink("QueryNodesAdded")]
        void AddXmlStructureElement(XmlStructureElementViewModel xmlStructureElement)
        {
            // Appends the new leaves at the end of the list.
            AddQueryNodes(xmlStructureElement, QueryNodes.Count);
        }

        [MediatorMessageSink("ConditionSelected")]
        void UnSelectQueryNodes(bool queryNodeSelected)
        {
            // Clears the node selection whenever a condition is selected; the bool argument is not
            // read.
            SelectedIndex = -1;
        }

        void RemoveNodeFromQueryNodes(EventToCommandArgs args)
        {
            int removeIndex = SelectedIndex;

            // Does nothing when nothing is selected or the index is past the end.
            if (removeIndex == -1 || removeIndex > QueryNodes.Count - 1)
                return;

            QueryNodes.RemoveAt(SelectedIndex);

            // Example: removing index 2 from three nodes leaves a count of 2, so the selection
            // moves back to 1, the new last node. Removing index 0 keeps 0, which selects the node
            // that moved up.
            if (QueryNodes.Count > 0 && QueryNodes.Count <= removeIndex)
                removeIndex--;

            // Any index other than -1 broadcasts QueryNodeSelected here, even when the list has
            // just become empty.
            SelectedIndex = removeIndex;

            if (QueryNodes.Count == 0)
            {
                SelectedIndex = -1;
            }

            // QueryNodesDeleted goes out only when the list has just become empty.
            if (QueryNodes.Count == 0)
                Mediator.Instance.NotifyColleaguesAsync(MediatorMessage.QueryNodesDeleted, this);

            HasNode = QueryNodes.Count > 0;
        }

        /// <summary>
        /// Leaves are inserted one after another starting at index. A leaf whose
        /// XmlStructureElement is already listed is skipped without advancing insertIndex. For
        /// example, with leaves A, B, C, where B is present and index is 4, A goes to 4 and C to 5.
        /// </summary>
        public void AddQueryNodes(XmlStructureElementViewModel nd, int index)
        {
            int insertIndex = index;
            var leaves = nd.GetLeaves();

            foreach (var newnode in leaves)
            {
                // The list is rebuilt for each leaf, so a leaf inserted earlier in this loop also
                // counts as present.
                if (QueryNodes.Select(node => node.XmlStructureElement).ToList().Contains(newnode.XmlStructureElement))
                    continue;

                QueryNodes.Insert(insertIndex++, newnode);
            }

            // HasNode is updated and QueryChanged is sent even when every leaf was skipped.
            HasNode = QueryNodes.Count > 0;
            Mediator.Instance.NotifyColleaguesAsync(MediatorMessage.QueryChanged, this);
        }
    }
}
