using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Cinch;
using QuataLin.UI.Global;

namespace QuataLin.UI.ViewModel
{
    /// <summary>
    /// A node of the condition tree. Children must be set before RemoveSelectedItem, UnSelect or
    /// ReSelectElement is called, since all three enumerate it without a null check.
    /// </summary>
    public class TreeConditionViewModel : ViewModelBase

    {
        #region Public Properties

        #region IsSelected

        //Expression used to generate a PropertyChangeEventArgs which helps us avoid a fragile
        //property name string
        //This args object is static because the PropertyName doesn't change at runtime
        //so there is no need to create a new instance for each instance of our VM
        static PropertyChangedEventArgs IsSelectedChangedEventArgs =
            ObservableHelper.CreateArgs<TreeConditionViewModel>(x => x.IsSelected);

        #endregion
        
        #region Parent

        //Expression used to generate a PropertyChangeEventArgs which helps us avoid a fragile
        //property name string
        //This args object is static because the PropertyName doesn't change at runtime
        //so there is no need to create a new instance for each instance of our VM
        static PropertyChangedEventArgs ParentChangedEventArgs =
            ObservableHelper.CreateArgs<TreeConditionViewModel>(x => x.Parent);

        XmlQueryConditionSetViewModel parent;

        #endregion //Parent

        #region Children

        //Expression used to generate a PropertyChangeEventArgs which helps us avoid a fragile
        //property name string
        //This args object is static because the PropertyName doesn't change at runtime
        //so there is no need to create a new instance for each instance of our VM
        static PropertyChangedEventArgs ChildrenChangedEventArgs =
            ObservableHelper.CreateArgs<TreeConditionViewModel>(x => x.Children);

        ObservableCollection<TreeConditionViewModel> children;

        #endregion //Children

        #region ContentVisibility

        //Expression used to generate a PropertyChangeEventArgs which helps us avoid a fragile
        //property name string
        //This args object is static because the PropertyName doesn't change at runtime
        //so there is no need to create a new instance for each instance of our VM
        static PropertyChangedEventArgs ContentVisibilityChangedEventArgs =
            ObservableHelper.CreateArgs<TreeConditionViewModel>(x => x.ContentVisibility);

        Visibility m_contentVisibility;

        #endregion //ContentVisibility

        #region GroupVisibility

        //Expression used to generate a PropertyChangeEventArgs which helps us avoid a fragile
        //property name string
        //This args object is static because the PropertyName doesn't change at runtime
        //so there is no need to create a new instance for each instance of our VM
        static PropertyChangedEventArgs GroupVisibilityChangedEventArgs =
            ObservableHelper.CreateArgs<TreeConditionViewModel>(x => x.GroupVisibility);

        Visibility m_groupVisibility;

        #endregion //GroupVisibility

        #region ChildrenVisibility

        //Expression used to generate a PropertyChangeEventArgs which helps us avoid a fragile
        //property name string
        //This args object is static because the PropertyName doesn't change at runtime
        //so there is no need to create a new instance for each instance of our VM
        static PropertyChangedEventArgs ChildrenVisibilityChangedEventArgs =
            ObservableHelper.CreateArgs<TreeConditionViewModel>(x => x.ChildrenVisibility);

        Visibility m_childrenVisibility;

        #endregion //ChildrenVisibility

        #region Margins

        //Expression used to generate a PropertyChangeEventArgs which helps us avoid a fragile
        //property name string
        //This args object is static because the PropertyName doesn't change at runtime
        //so there is no need to create a new instance for each instance of our VM
        static PropertyChangedEventArgs MarginsChangedEventArgs =
            ObservableHelper.CreateArgs<TreeConditionViewModel>(x => x.Margins);

        Thickness m_margins;

        #endregion //Margins

        #region ElementVisual

        //Expression used to generate a PropertyChangeEventArgs which helps us avoid a fragile
        //property name string
        //This args object is static because the PropertyName doesn't change at runtime
        //so there is no need to create a new instance for each instance of our VM
        static PropertyChangedEventArgs ElementVisualChangedEventArgs =
            ObservableHelper.CreateArgs<TreeConditionViewModel>(x => x.ElementVisual);

        FrameworkElement m_elementVisual;

        #endregion //ElementVisual

        #region ElementVisualState

        //Expression used to generate a PropertyChangeEventArgs which helps us avoid a fragile
        //property name string
        //This args object is static because the PropertyName doesn't change at runtime
        //so there is no need to create a new instance for each instance of our VM
        static PropertyChangedEventArgs ElementVisualStateChangedEventArgs =
            ObservableHelper.CreateArgs<TreeConditionViewModel>(x => x.ElementVisualState);

        string m_elementVisualState;

        #endregion //ElementVisualState

        #endregion //Public Properties

        #region Public Properties With Notification

        /// <summary>
        /// Declare is we select the branch or not
        /// If IsSelected is true, it calls ApplyToElements method
        /// </summary>
        public bool IsSelected
        {
            get { return m_IsSelected; }

            // ApplyToElements runs before the field is stored, on every set to true, even when the
            // node is already selected. Setting false never sends a message.
            set
            {
                // declare function only if value is true
                if (value)
                    ApplyToElements();

                m_IsSelected = value;
                
                NotifyPropertyChanged(IsSelectedChangedEventArgs);

                // ElementVisualState always follows the stored value and changes after IsSelected
                // has been announced.
                if (m_IsSelected)
                    this.ElementVisualState = "Selected";
                else
                    this.ElementVisualState = "Unselected";
            }
        }

        bool m_IsSelected;

        /// <summary>
        /// Declare the parent of this
        /// </summary>
        public XmlQueryConditionSetViewModel Parent
        {
            get { return parent; }

            set
            {
                parent = value;

                NotifyPropertyChanged(ParentChangedEventArgs);
            }
        }

        /// <summary>
        /// Declare the children of this
        /// </summary>
        public ObservableCollection<TreeConditionViewModel> Children
        {
            get { return children; }

            set
            {
                children = value;

                NotifyPropertyChanged(ChildrenChangedEventArgs);
            }
        }

        /// <summary>
        /// Declare if the content will be visible or not
        /// </summary>
        public Visibility ContentVisibility
        {
            get { return m_contentVisibility; }

            set
            {
                m_contentVisibility = value;

                NotifyPropertyChanged(ContentVisibilityChangedEventArgs);
            }
        }

        /// <summary>
        /// Declare if the group will be visible or not
        /// </summary>
        public Visibility GroupVisibility
        {
            get { return m_groupVisibility; }

            set
            {
                m_groupVisibility = value;

                NotifyPropertyChanged(GroupVisibilityChangedEventArgs);
            }
        }

        /// <summary>
        /// Declare if the children will be visible or not
        /// </summary>
        public Visibility ChildrenVisibility
        {
            get { return m_childrenVisibility; }

            set
            {
                m_childrenVisibility = value;

                NotifyPropertyChanged(ChildrenVisibilityChangedEventArgs);
            }
        }

        /// <summary>
        /// Declare the margins of the ui container
        /// </summary>
        public Thickness Margins
        {
            get { return m_margins; }

            set
            {
                m_margins = value;

                NotifyPropertyChanged(MarginsChangedEventArgs);
            }
        }

        /// <summary>
        /// Delcare the ui container
        /// </summary>
        public FrameworkElement ElementVisual
        {
            get { return m_elementVisual; }

            set
            {
                m_elementVisual = value;

                NotifyPropertyChanged(ElementVisualChangedEventArgs);
            }
        }

        /// <summary>
        /// Declare the state of the ui container
        /// </summary>
        public string ElementVisualState
        {
            get { return m_elementVisualState; }

            set
            {
                m_elementVisualState = value;

                NotifyPropertyChanged(ElementVisualStateChangedEventArgs);
            }
        }

        #endregion //Public Properties With Notification

        #region IsSelected Has Changed Method

        void ApplyToElements()
        {
            // The message is sent asynchronously, so handlers run after the setter returns.
            // QueryNodesViewModel.UnSelectQueryNodes receives it.
            Mediator.Instance.NotifyColleaguesAsync<bool>(MediatorMessage.ConditionSelected, true);
        }

        #endregion //IsSelected Has Changed Method

        #region RemoveSelectedItem Method

        /// <summary>
        /// Removes at most one direct child per node: either the selected child, or a child whose
        /// only child is selected, which removes that wrapper along with it. If several children
        /// match, the last one found is removed. Children that do not match are searched
        /// recursively.
        /// </summary>
        public void RemoveSelectedItem()
        {
            int childToRemove = -1;

            // The index is only recorded inside the loop. Removing here would change the
            // collection being enumerated, and ObservableCollection would throw
            // InvalidOperationException.
            foreach (TreeConditionViewModel item in this.Children)
            {
                if (item.IsSelected)
                {
                    int toRemove = this.Children.IndexOf(item);
                    // Deselecting before removal leaves no removed node marked as selected, and
                    // setting false sends no message.
                    item.IsSelected = false;
                    childToRemove = toRemove;
                }
                else if (item.Children.Count == 1 && item.Children[0].IsSelected)
                {
                    childToRemove = this.Children.IndexOf(item);
                    item.Children[0].IsSelected = false;
                }
                else
                    item.RemoveSelectedItem();
            }

            if (childToRemove != -1)
            {
                this.Children.RemoveAt(childToRemove);

                // Moves the selection to a neighbour: the item that slid into the removed index,
                // or the previous item when the last one was removed. With [A, B, C], removing B
                // selects C and removing C selects B. Nothing is selected when the list is now
                // empty.
                if (this.Children.Count > 0)
                {
                    if (childToRemove < this.Children.Count)
                    {
                        // The neighbour must have at least one child, or Children[0] throws. If
                        // that first child is an XmlQueryConditionSetViewModel, the neighbour
                        // itself is selected, otherwise its first child is. Either way the
                        // IsSelected setter sends IsInstructionColapse.
                        if (this.Children[childToRemove].Children[0] is XmlQueryConditionSetViewModel)
                            this.Children[childToRemove].IsSelected = true;
                        else
                            this.Children[childToRemove].Children[0].IsSelected = true;
                    }
                    else
                    {
                        if (this.Children[childToRemove - 1].Children[0] is XmlQueryConditionSetViewModel)
                            this.Children[childToRemove - 1].IsSelected = true;
                        else
                            this.Children[childToRemove - 1].Children[0].IsSelected = true;
                    }
                }
            }
        }

        #endregion

        #region UnSelect Method

        /// <summary>
        /// Clears the selection on this node and all its descendants. Each cleared node gets the
        /// Unselected visual state, and no message is sent.
        /// </summary>
        public void UnSelect()
        {
            this.IsSelected = false;

            foreach (TreeConditionViewModel item in this.Children)
            {
                item.IsSelected = false;
                item.UnSelect();
            }
        }

        #endregion //UnSelect Method

        #region ReSelectElement Method

        /// <summary>
        /// Reapplies the Selected visual state to selected nodes without touching IsSelected, so no
        /// message is sent. The descent stops at a selected node, so its descendants are not
        /// visited, and unselected nodes keep their current visual state.
        /// </summary>
        public void ReSelectElement()
        {
            if (this.IsSelected)
            {
                this.ElementVisualState = "Selected";
                return;
            }

            foreach (TreeConditionViewModel item in this.Children)
            {   
                if(item.IsSelected)
                {
                    item.ElementVisualState = "Selected";
                    continue;
                }

                item.ReSelectElement();
            }
        }

        #endregion
    }
}
