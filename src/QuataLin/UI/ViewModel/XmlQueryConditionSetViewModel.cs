/*
 * Keeps the UI tree of query conditions, where each set joins its children with And or Or and each
 * child is either one condition or a nested set. Adding to a set whose only child is a bare
 * condition first wraps that condition in a set of its own. Cleaning drops empty sets and lifts
 * the contents of a set that holds just one nested set. ToModel then turns the tree into
 * ConditionGroup objects by recursing into the nested sets.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using Cinch;
using System.Linq;
using System.Windows.Input;
using QuataLin.Service;

namespace QuataLin.UI.ViewModel
{
	public class XmlQueryConditionSetViewModel : TreeConditionViewModel
	{

		#region Data
		private XmlQueryConditionSetType conditionSetType;
		/// <summary>
		/// Built once for the type and reused for every ConditionSetType change notification.
		/// </summary>
		static PropertyChangedEventArgs conditionSetTypePropertyChangedEventArgs = ObservableHelper.CreateArgs<XmlQueryConditionSetViewModel>(x => x.ConditionSetType);
		#endregion

		/// <summary>
		/// A set holding one condition that was alone in its parent.
		/// </summary>
		public XmlQueryConditionSetViewModel(XmlQueryConditionSetViewModel parent, XmlQueryConditionViewModel condition)
		{
			ChangeConditionSetTypeCommand = new SimpleCommand<object, EventToCommandArgs>(OnChangeConditionSetTypeExecute);
			Parent = parent;
			// Re-parenting the condition makes its later RemoveCondition and GetRootConditionSet
			// calls reach this new set and not its former parent.
			condition.Parent = this;
			Children = new ObservableCollection<TreeConditionViewModel>() { condition };
			UpdateVisibility();
		}

		/// <summary>
		/// An And set with one condition per leaf of a schema element dropped on the conditions.
		/// With more than one leaf, each condition sits in its own one-condition set.
		/// </summary>
		public XmlQueryConditionSetViewModel(XmlQueryConditionSetViewModel parent, XmlStructureElementViewModel element)
		{
			ChangeConditionSetTypeCommand = new SimpleCommand<object, EventToCommandArgs>(OnChangeConditionSetTypeExecute);
			Parent = parent;
			List<XmlQueryConditionViewModel> conditions = element.GetLeaves().Select(leaf => new XmlQueryConditionViewModel(this, leaf)).ToList();
			// Example: an element with three leaves gives three one-condition sets, and each inner
			// set becomes its condition's Parent. With one leaf the condition is a direct child.
			// With none the set is empty and its content collapsed.
			if (conditions.Count > 1)
				Children = new ObservableCollection<TreeConditionViewModel>(conditions.Select(condition => new XmlQueryConditionSetViewModel(this, condition)));
			else
				Children = new ObservableCollection<TreeConditionViewModel>(conditions);
			UpdateVisibility();
		}

		#region Public Properties
		public XmlQueryConditionSetType ConditionSetType
		{
			get { return conditionSetType; }
			set
			{
				conditionSetType = value;
				NotifyPropertyChanged(conditionSetTypePropertyChangedEventArgs);
			}
		}
		#endregion

		#region Commands
		private SimpleCommand<object, EventToCommandArgs> changeConditionSetTypeCommand;
		public SimpleCommand<object, EventToCommandArgs> ChangeConditionSetTypeCommand
		{
			get { return changeConditionSetTypeCommand; }
			private set { changeConditionSetTypeCommand = value; }
		}
		private void OnChangeConditionSetTypeExecute(EventToCommandArgs args)
		{
			// The cast expects mouse button event args. Only a double click toggles, and any type
			// other than And becomes And.
			var eventArgs = (MouseButtonEventArgs)args.EventArgs;
			if (eventArgs.ClickCount == 2)
			{
				if (ConditionSetType == XmlQueryConditionSetType.And)
					ConditionSetType = XmlQueryConditionSetType.Or;
				else
					ConditionSetType = XmlQueryConditionSetType.And;
			}
		}
		#endregion

		public void RemoveCondition(TreeConditionViewModel cd)
		{
			Children.Remove(cd);
			UpdateVisibility();
		}

		public void AddCondition(TreeConditionViewModel cd)
		{
			// Appends at the end of Children.
			AddCondition(cd, Children.Count);
		}

		public void AddCondition(TreeConditionViewModel cd, int index)
		{
			cd.Parent = this;
			// Example: [A] plus B at index 1 becomes [Set(A), B]. The count stays 1 through the
			// swap, so an index of 0 or 1 is still valid for the insert.
			if (Children.Count == 1
				&& Children[0] is XmlQueryConditionViewModel)
			{
				XmlQueryConditionViewModel xcv = (XmlQueryConditionViewModel)(Children[0]);
				Children.Remove(xcv);
				Children.Add(new XmlQueryConditionSetViewModel(this, xcv));
			}
			Children.Insert(index, cd);
			UpdateVisibility();
		}

		public void UpdateVisibility()
		{
			// With zero or one child the content and group are both collapsed; from two children
			// on, both are shown.
			if (Children.Count <= 1)
			{
				ContentVisibility = Visibility.Collapsed;
			}
			else
			{
				ContentVisibility = Visibility.Visible;
			}
			GroupVisibility = ContentVisibility;
		}

		public void CleanConditions()
		{
			//remove empty condition sets
			if (Children.Count == 0)
			{
				// An empty set detaches itself from its parent; the root has no parent and stays,
				// even when empty.
				if (Parent != null)
					Parent.RemoveCondition(this);
			}
			//if only one xmlconditionset child is left then move all grand childrens to this
			//and remove the xmlconditionset child
			else if (Children.Count == 1
				&& Children[0] is XmlQueryConditionSetViewModel)
			{
				// Example: root [S1] with S1 [A, B] becomes [S1, A, B] through AddCondition, which
				// re-parents A and B. Removing S1 at index 0 then leaves [A, B].
				foreach (var v in Children[0].Children)
					AddCondition(v);
				Children.RemoveAt(0);
			}
			//clean my children
			foreach (TreeConditionViewModel cd in Children.ToList())
				if (cd is XmlQueryConditionSetViewModel)
					((XmlQueryConditionSetViewModel)(cd)).CleanConditions();
			// Refreshed last because the loop above walks a snapshot, and a child set that empties
			// removes itself from this list, changing the count.
			UpdateVisibility();
		}

		public XmlQueryConditionSetViewModel GetRootConditionSet()
		{
			if (Parent == null)
				return this;
			return Parent.GetRootConditionSet();
		}

		/// <summary>
		/// True when xqc is any ancestor, found by walking up Parent links; a set is not a child of
		/// itself.
		/// </summary>
		public bool IsAChildOf(XmlQueryConditionSetViewModel xqc)
		{
			if (Parent == null)
				return false;
			if (xqc == Parent)
				return true;
			return Parent.IsAChildOf(xqc);
		}
		
		public ConditionGroup ToModel()
		{
			ConditionGroup xqc = new ConditionGroup();
			xqc.SetSetType(this.ConditionSetType);
			// Nested sets and conditions go into separate lists, each keeping child order, so
			// their interleaving in Children is lost in the model.
			xqc.SetChildren(Children.Where(x => x is XmlQueryConditionSetViewModel)
											.Select(x => ((XmlQueryConditionSetViewModel)x).ToModel()).ToList());
			xqc.SetConditions(Children.Where(x => x is XmlQueryConditionViewModel)
											 .Select(x => ((XmlQueryConditionViewModel)x).ToModel()).ToList());

			return xqc;
		}
    }
}
