/*
 * Helpers for drag-and-drop over ItemsControls and tree views. They locate item containers and
 * tree items by walking up the visual tree from a hit visual. They judge whether a point lies in
 * the first half of an item, and whether the mouse has moved far enough to start a drag. They also
 * insert and remove items. Insertion sends drops between the condition tree and the select-nodes
 * list to the matching view models. Other targets go to the control's Items, or to its ItemsSource
 * list, by position.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuataLin.UI.ViewModel;

namespace QuataLin.UI.Controls.DragDrop
{
  public static class Utilities
  {
    /// <summary>
    /// The type of the container generated for item 0 is taken as the container type, and the
    /// nearest ancestor of that type is found. That ancestor must also be the container this
    /// control generated for its DataContext, which rejects containers of nested ItemsControls of
    /// the same type. The result is null for an empty control or when item 0 has no generated
    /// container. When the ancestor's DataContext is null, the ancestor is returned without that
    /// check.
    /// </summary>
    public static FrameworkElement GetItemContainer(
      ItemsControl itemsControl,
      Visual bottomMostVisual)
    {
      FrameworkElement container = null;
      if (itemsControl != null && bottomMostVisual != null && itemsControl.Items.Count >= 1)
      {
        DependencyObject dependencyObject = itemsControl.ItemContainerGenerator.ContainerFromIndex(0);
        if (dependencyObject != null)
        {
          Type type = dependencyObject.GetType();
          FrameworkElement ancestor = Utilities.FindAncestor(type, bottomMostVisual);
          container = ancestor;
          if (ancestor != null && ancestor.DataContext != null)
          {
            FrameworkElement generatedContainer = itemsControl.ItemContainerGenerator.ContainerFromItem(ancestor.DataContext) as FrameworkElement;
            if (ancestor != generatedContainer)
              container = null;
          }
        }
      }
      return container;
    }

    /// <summary>
    /// The walk starts at the visual itself. It returns null if no match is found or if the match
    /// is not a FrameworkElement.
    /// </summary>
    public static FrameworkElement FindAncestor(Type ancestorType, Visual visual)
    {
      while (visual != null && !ancestorType.IsInstanceOfType(visual))
        visual = (Visual) VisualTreeHelper.GetParent(visual);
      return visual as FrameworkElement;
    }

    /// <summary>
    /// Level 0 returns the visual itself only if it is a TreeViewItem or TreeView. Otherwise the
    /// walk counts TreeViewItems upward, starting at the visual, and stops at the
    /// levelToRetrieve-th one. Level 1 gives the nearest TreeViewItem, and level 2 gives its parent
    /// item. A TreeView met on the way is returned at once.
    /// </summary>
    public static ItemsControl FindTreeViewItemAncestor(
      Visual visual,
      int levelToRetrieve)
    {
      if (levelToRetrieve == 0)
      {
        if (visual is TreeViewItem || visual is TreeView)
          return visual as ItemsControl;
        return null;
      }
      int level = levelToRetrieve - 1;
      while (visual != null && (!(visual is TreeViewItem) || level > 0))
      {
        if (visual is TreeViewItem)
          --level;
        visual = (Visual) VisualTreeHelper.GetParent(visual);
        if (visual is TreeView)
          return visual as ItemsControl;
      }
      return visual as ItemsControl;
    }

    /// <summary>
    /// The child itself is tested first, and the walk ends at the first parent that is not a
    /// UIElement.
    /// </summary>
    public static TObject FindVisualParent<TObject>(UIElement child) where TObject : UIElement
    {
      if (child == null)
        return default (TObject);
      for (UIElement uiElement = child; uiElement != null; uiElement = VisualTreeHelper.GetParent(uiElement) as UIElement)
      {
        TObject parent = uiElement as TObject;
        if (parent != null)
          return parent;
      }
      return default (TObject);
    }

    /// <summary>
    /// The result is true unless the container's parent is a StackPanel or WrapPanel with
    /// horizontal orientation. Any other parent, or a null container, counts as vertical.
    /// </summary>
    public static bool HasVerticalOrientation(
      FrameworkElement itemContainer)
    {
      bool isVertical = true;
      if (itemContainer != null)
      {
        Panel panel = VisualTreeHelper.GetParent(itemContainer) as Panel;

        StackPanel stackPanel = panel as StackPanel;
        if (stackPanel != null)
          isVertical = stackPanel.Orientation == Orientation.Vertical;
        else if (panel is WrapPanel)
            isVertical = ((WrapPanel) panel).Orientation == Orientation.Vertical;
      }
      return isVertical;
    }

    /// <summary>
    /// Routing depends on the source and target kinds. The generic branch uses Items when there is
    /// no ItemsSource, otherwise an IList, or else an IList&lt;T&gt; Insert found through
    /// reflection. If the source is none of these, nothing is inserted. The index must be valid for
    /// the list that receives the item.
    /// </summary>
    public static void InsertItemInItemsControl(
      ItemsControl itemsControl,
      object itemToInsert,
      int insertionIndex,
      DragDropItemType sourceType,
      DragDropItemType targetType)
    {
      if (itemToInsert == null)
            return;
      if (targetType == DragDropItemType.XmlSelectNodes && itemToInsert is XmlStructureElementViewModel)
      {
        ((QueryNodesViewModel) itemsControl.DataContext).AddQueryNodes((XmlStructureElementViewModel) itemToInsert, insertionIndex);
      }
      else
      {
        // Only the first child of the dragged condition set is used, so the set must have at least
        // one child.
        if (sourceType == DragDropItemType.XmlConditionsTree && targetType == DragDropItemType.XmlSelectNodes)
        {
          XmlQueryConditionSetViewModel conditionSet = (XmlQueryConditionSetViewModel) itemToInsert;
          ((QueryNodesViewModel) itemsControl.DataContext).AddQueryNodes(((XmlQueryConditionViewModel) conditionSet.Children[0]).ConditionData, insertionIndex);
        }
        else if (targetType == DragDropItemType.XmlConditionsTree)
        {
          // Dropping on the tree root ignores insertionIndex; the condition is passed to
          // AddCondition on the root view model with no index.
          if (itemsControl is TreeView)
          {
            ConditionsViewModel conditions = (ConditionsViewModel) itemsControl.DataContext;
            conditions.AddCondition(new XmlQueryConditionSetViewModel(null, (XmlStructureElementViewModel) itemToInsert));
          }
          else
          {
            // Below the root, the DataContext is the target condition set. An existing tree
            // condition is moved in, and then the root set is cleaned and its selection refreshed.
            XmlQueryConditionSetViewModel targetConditionSet = (XmlQueryConditionSetViewModel) itemsControl.DataContext;
            if (itemToInsert is XmlStructureElementViewModel)
              targetConditionSet.AddCondition(new XmlQueryConditionSetViewModel(null, (XmlStructureElementViewModel) itemToInsert), insertionIndex);
            else if (itemToInsert is TreeConditionViewModel)
            {
              targetConditionSet.AddCondition((TreeConditionViewModel) itemToInsert, insertionIndex);
              targetConditionSet.GetRootConditionSet().CleanConditions();
              targetConditionSet.GetRootConditionSet().ReSelectElement();
            }
          }
        }
        else
        {
          IEnumerable itemsSource = itemsControl.ItemsSource;
          if (itemsSource == null)
            itemsControl.Items.Insert(insertionIndex, itemToInsert);
          else if (itemsSource is IList)
          {
            ((IList) itemsSource).Insert(insertionIndex, itemToInsert);
          }
          else
          {
            Type type = itemsSource.GetType();
            // The lookup by generic type name matches any closed IList<T>, such as IList<string>.
            Type listInterface = type.GetInterface("System.Collections.Generic.IList`1");
            if (listInterface != null)
            {
              MethodInfo insertMethod = type.GetMethod("Insert");
              insertMethod.Invoke(itemsSource, new object[2]{ insertionIndex, itemToInsert });
            }
          }
        }
      }
    }

    /// <summary>
    /// The returns -1 for a null or absent item. Otherwise it returns the removed index. The index
    /// comes from the Items view and is applied to ItemsSource, so the two orders must match, for
    /// example with no sorting or filtering.
    /// </summary>
    public static int RemoveItemFromItemsControl(
      ItemsControl itemsControl,
      object itemToRemove)
    {
      int index = -1;
      if (itemToRemove == null)
        return index;
      index = itemsControl.Items.IndexOf(itemToRemove);
      if (index == -1)
        return index;
      IEnumerable itemsSource = itemsControl.ItemsSource;
      if (itemsSource == null)
      {
        itemsControl.Items.RemoveAt(index);
      }
      else
      {
        if (itemsSource is IList)
        {
          ((IList) itemsSource).RemoveAt(index);
        }
        else
        {
          Type type = itemsSource.GetType();
          Type listInterface = type.GetInterface("System.Collections.Generic.IList`1");
          if (listInterface != null)
          {
            MethodInfo method = type.GetMethod("RemoveAt");
            method.Invoke(itemsSource, new object[1]{ index });
          }
        }
      }
      return index;
    }

    /// <summary>
    /// Example: with vertical orientation and height 30, Y = 14 gives 14 &lt; 15, so the result is
    /// true.
    /// </summary>
    public static bool IsInFirstHalf(
      FrameworkElement container,
      Point clickedPoint,
      bool hasVerticalOrientation)
    {
      if (hasVerticalOrientation)
        return clickedPoint.Y < container.ActualHeight / 2.0;
      return clickedPoint.X < container.ActualWidth / 2.0;
    }

    /// <summary>
    /// Here a vertical orientation tests X and any other tests Y against a fraction of the size.
    /// Example: vertical, width 200, percent 0.25, X = 40 gives 40 &lt; 50, so true.
    /// </summary>
    public static bool IsInFirstHorizontalHalf(
      FrameworkElement container,
      Point clickedPoint,
      bool hasVerticalOrientation,
      double percent)
    {
      if (!hasVerticalOrientation)
        return clickedPoint.Y < container.ActualHeight * percent;
      return clickedPoint.X < container.ActualWidth * percent;
    }

    public static bool IsInItem(
      FrameworkElement container,
      Point clickedPoint,
      bool hasVerticalOrientation)
    {
      // The bounds are inclusive on every edge, and the point must be in the container's
      // coordinates.
      if (0.0 <= clickedPoint.X && clickedPoint.X <= container.ActualWidth && (0.0 <= clickedPoint.Y && clickedPoint.Y <= container.ActualHeight))
        return true;
      return false;
    }

    public static bool IsMovementBigEnough(
      Point initialMousePosition,
      Point currentPosition)
    {
      // Movement on either axis is enough once it reaches the system drag threshold for that axis.
      return Math.Abs(currentPosition.X - initialMousePosition.X) >= SystemParameters.MinimumHorizontalDragDistance || Math.Abs(currentPosition.Y - initialMousePosition.Y) >= SystemParameters.MinimumVerticalDragDistance;
    }

    public static bool IgnoreDrag(Visual visual)
    {
      // The flag on the visual or on any visual ancestor suppresses the drag.
      while (visual != null)
      {
        if (DragDropHelper.GetIgnoreDrag(visual))
          return true;
        visual = (Visual) VisualTreeHelper.GetParent(visual);
      }
      return false;
    }
  }
}
