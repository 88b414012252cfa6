/*
 * Holds one leaf condition of the query tree: the schema element it tests, an operator type, a
 * value and a negation flag, each raising change notifications. Its remove command detaches it
 * from its parent set and then cleans the whole tree from the root. ToModel turns it into the
 * QueryCondition that its set's ConditionGroup collects.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using Cinch;
using QuataLin.Service;
using System.Windows.Input;

namespace QuataLin.UI.ViewModel
{
	public class XmlQueryConditionViewModel : TreeConditionViewModel
	{
		#region Data
		private XmlStructureElementViewModel conditionData;
		private bool negativeCondition;
		private XmlQueryConditionType conditionType;
		private string conditionValue;
		/// <summary>
		/// Each args object is built once for the type and reused for every change of its property.
		/// </summary>
		static PropertyChangedEventArgs conditionDataPropertyChangedEventArgs = ObservableHelper.CreateArgs<XmlQueryConditionViewModel>(x => x.ConditionData);
		static PropertyChangedEventArgs negativeConditionPropertyChangedEventArgs = ObservableHelper.CreateArgs<XmlQueryConditionViewModel>(x => x.NegativeCondition);
		static PropertyChangedEventArgs conditionTypeOperatorPropertyChangedEventArgs = ObservableHelper.CreateArgs<XmlQueryConditionViewModel>(x => x.ConditionType);
		static PropertyChangedEventArgs conditionValuePropertyChangedEventArgs = ObservableHelper.CreateArgs<XmlQueryConditionViewModel>(x => x.ConditionValue);

		#endregion

		public XmlQueryConditionViewModel(XmlQueryConditionSetViewModel parent, XmlStructureElementViewModel data)
		{
			RemoveConditionCommand = new SimpleCommand<object, EventToCommandArgs>(OnRemoveConditionExecute);
			ChangeNegativeConditionCommand = new SimpleCommand<object, EventToCommandArgs>(OnChangeNegativeConditionExecute);
			Parent = parent;
			ConditionData = data;
			// Left empty: a condition has no children of its own.
			Children = new ObservableCollection<TreeConditionViewModel>();
		}

		#region Public Properties
		public XmlStructureElementViewModel ConditionData
		{
			get { return conditionData; }
			set
			{
				conditionData = value;
				NotifyPropertyChanged(conditionDataPropertyChangedEventArgs);
			}
		}
		public bool NegativeCondition
		{
			get { return negativeCondition; }
			set
			{
				negativeCondition = value;
				NotifyPropertyChanged(negativeConditionPropertyChangedEventArgs);
			}
		}
		public XmlQueryConditionType ConditionType
		{
			get { return conditionType; }
			set
			{
				conditionType = value;
				NotifyPropertyChanged(conditionTypeOperatorPropertyChangedEventArgs);
			}
		}
		public string ConditionValue
		{
			get { return conditionValue; }
			set
			{
				conditionValue = value;
				NotifyPropertyChanged(conditionValuePropertyChangedEventArgs);
			}
		}
		#endregion

		#region Commands
		private SimpleCommand<object, EventToCommandArgs> removeConditionCommand;
		public SimpleCommand<object, EventToCommandArgs> RemoveConditionCommand
		{
			get { return removeConditionCommand; }
			private set { removeConditionCommand = value; }
		}
		private void OnRemoveConditionExecute(EventToCommandArgs args)
		{
			// The parent is read into a local before removal. Cleanup starts at the root because
			// removal can empty this set, which then detaches itself, and can leave an ancestor
			// holding a single nested set that needs flattening.
			XmlQueryConditionSetViewModel set = Parent;
			set.RemoveCondition(this);
			set.GetRootConditionSet().CleanConditions();
		}

		private SimpleCommand<object, EventToCommandArgs> changeNegativeConditionCommand;
		public SimpleCommand<object, EventToCommandArgs> ChangeNegativeConditionCommand
		{
			get { return changeNegativeConditionCommand; }
			private set { changeNegativeConditionCommand = value; }
		}
		private void OnChangeNegativeConditionExecute(EventToCommandArgs args)
		{
			// Same double-click rule as the set's And/Or toggle; the cast expects mouse button
			// event args.
			var eventArgs = (MouseButtonEventArgs)args.EventArgs;
			if (eventArgs.ClickCount == 2)
			{

				if (NegativeCondition)
					NegativeCondition = false;
				else
					NegativeCondition = true;
			}
		}
		#endregion

		public QueryCondition ToModel()
		{
			// ConditionData must be set, since its XmlStructureElement is read here and a null
			// throws. The other values pass as they stand, so ConditionValue is null if it was
			// never entered.
			return new QueryCondition(ConditionData.XmlStructureElement, ConditionType, ConditionValue, NegativeCondition);
		}
	}
}
