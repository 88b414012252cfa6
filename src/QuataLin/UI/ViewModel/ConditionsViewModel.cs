/*
 * Holds the condition tree shown in the view as an observable collection, with a HasCondition flag
 * kept in step with its count. AddCondition appends a set, and GetXmlConditionModel converts the
 * first root to a ConditionGroup. The remove command calls RemoveSelectedCondition, which prunes
 * the selected part or clears the tree. Only the first root is ever read or pruned.
 */
namespace QuataLin.UI.ViewModel
{
using System.Collections.ObjectModel;
using System.ComponentModel;
using Cinch;
using MEFedMVVM.ViewModelLocator;

/// <summary>
/// A managed extensibilty framework driven ViewModel
/// </summary>
[ExportViewModel("ConditionsViewModel", true)]
public class ConditionsViewModel : ViewModelBase, IDesignTimeAware
    {   
        
        private ObservableCollection<TreeConditionViewModel> condition ;
        private bool hasCondition ;
        private static PropertyChangedEventArgs ConditionChangeArgs;
        private static PropertyChangedEventArgs HasConditionChangeArgs;
        private SimpleCommand<object, EventToCommandArgs> removeConditionCommand;

        public ConditionsViewModel ()
        {
            // Without this registration, the QueryNodeSelected sink below would never be called.
            Mediator.Instance.Register(this);
            Condition = new ObservableCollection<TreeConditionViewModel>();
            SetRemoveConditionCommand(new SimpleCommand<object, EventToCommandArgs>(OnRemoveConditionExecute));
        }

        public void DesignTimeInitialization ()
        {
        }

        static ConditionsViewModel ()
        {   
            ConditionChangeArgs = ObservableHelper.CreateArgs<ConditionsViewModel >(x => x.Condition);
            HasConditionChangeArgs = ObservableHelper.CreateArgs<ConditionsViewModel>(x => x.HasCondition);
        }

        /// <summary>
        /// Condition
        /// </summary>
        public ObservableCollection<TreeConditionViewModel> Condition
        {
            get { return this.condition; }
            set
            {   
                // Removals empty the tree by assigning a new collection, and this notification
                // makes the view rebind to it.
                this.condition = value;
                NotifyPropertyChanged (ConditionChangeArgs); 
            }
        }
        
        /// <summary>
        /// register the listener for the QueryNodeSelected message
        /// </summary>
        [MediatorMessageSink( "QueryNodeSelected" )]
        private void ListenQueryNodeSelected (bool selected)
        {
            // The bool payload is ignored. Selecting a query node clears the selection in the
            // condition tree, and an empty tree is skipped.
            if(this.Condition.Count > 0) this.Condition[0].UnSelect();
        }

        /// <summary>
        /// HasCondition
        /// </summary>
        public bool HasCondition
        {
            get { return this.hasCondition; }
            set
            {   
                this.hasCondition = value;
                NotifyPropertyChanged (HasConditionChangeArgs); 
            }
        }

    #region Commands

        public SimpleCommand<object, EventToCommandArgs> RemoveConditionCommand 
        {
            get { return this.removeConditionCommand; } 
        }
        private void SetRemoveConditionCommand (SimpleCommand<object, EventToCommandArgs> value)
        { 
            this.removeConditionCommand = value; 
        }
        private void OnRemoveConditionExecute (EventToCommandArgs arg)
        {
            RemoveSelectedCondition(true);
        }

    #endregion

    /// <summary>
    ///  Function to manage addition of a Condition to the conditionsList
    /// </summary>
    /// <param name="xqcs"></param>
    public void AddCondition(XmlQueryConditionSetViewModel xqcs)
    {
            Condition.Add(xqcs);
            // Adding through this method rather than Condition.Add keeps HasCondition true once a
            // set is present.
            HasCondition = Condition.Count > 0;
    }

    /// <summary>
    /// Get the written Condition
    /// </summary>
    /// <returns></returns>
    public ConditionGroup GetXmlConditionModel()
    {
        ConditionGroup model = new ConditionGroup ();
        // With no condition, an empty ConditionGroup is returned. The cast expects the root to be
        // an XmlQueryConditionSetViewModel, which is the only type AddCondition takes.
        if (condition.Count > 0)
            model = ((XmlQueryConditionSetViewModel)Condition[0]).ToModel ();
        return model;
    }

    /// <summary>
    ///  Function to remove the selected Condition
    /// </summary>
    public void RemoveSelectedCondition (bool cleanConditions)
    {
        // With zero or several roots, nothing is removed and only HasCondition is refreshed. With
        // one root, a selected root or a selected sole child empties the tree; otherwise only the
        // selected item inside the root is removed.
        if(Condition.Count == 1)
        {
            if(Condition[0].IsSelected)
            {Condition = new ObservableCollection<TreeConditionViewModel>();
            }else
            {
               if((Condition[0].Children.Count == 1 && Condition[0].Children[0].IsSelected))
                {Condition = new ObservableCollection<TreeConditionViewModel>();
                }
                else
                {
                    Condition[0].RemoveSelectedItem();
                    // The remove command always passes true, so each removal resets the root's
                    // conditions and reselects its element.
                    if(cleanConditions)
                    {    //Needed to reset the conditions elements
                        ((XmlQueryConditionSetViewModel)Condition[0]).CleanConditions();
                        //select the element
                        Condition[0].ReSelectElement();
                    }
                }
            }
        }
        HasCondition = Condition.Count > 0;
    }

    }
}
