/*
 * Attached properties turn any ItemsControl into a drag source, a drop target or both, and hook
 * its mouse and drag events to one shared, lazily created helper instance. So the drag state in
 * the instance fields (dragged item, source and target controls, insertion index, adorners) is
 * shared by every control, and only one drag is tracked at a time. A left press records the start
 * point and the item under the pointer. Moving far enough starts a blocking DoDragDrop under a
 * private data format; target handlers compute the insertion index and adorners, and the drop
 * removes the item from its source and inserts it at that index. When DoDragDrop returns, the move
 * handler detaches the dragged adorner and the handlers it hooked on the enclosing XmlQueryView.
 */
namespace QuataLin.UI.Controls.DragDrop
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Media;
    using ViewModel;
    using View;
    
    /// <summary>
    /// provides drag/drop capabilities to an ItemsControl
    /// </summary>
    public class DragDropHelper
    {
        #region DragSource

        // Using a DependencyProperty as the backing store for DragSource.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached(
            "IsDragSource", typeof(bool), typeof(DragDropHelper), new UIPropertyMetadata(false, OnIsDragSourceChanged));

        public static bool GetIsDragSource(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsDragSourceProperty);
        }

        public static void SetIsDragSource(DependencyObject obj, bool value)
        {
            obj.SetValue(IsDragSourceProperty, value);
        }

        // Using a DependencyProperty as the backing store for DragDropTemplate.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty DragDropTemplateProperty = DependencyProperty.RegisterAttached(
            "DragDropTemplate", typeof(DataTemplate), typeof(DragDropHelper), new UIPropertyMetadata(null));

        public static DataTemplate GetDragDropTemplate(DependencyObject obj)
        {
            return (DataTemplate)obj.GetValue(DragDropTemplateProperty);
        }

        public static void SetDragDropTemplate(DependencyObject obj, DataTemplate value)
        {
            obj.SetValue(DragDropTemplateProperty, value);
        }

        // Using a DependencyProperty as the backing store for RemoveSourceItem.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty RemoveSourceItemProperty = DependencyProperty.RegisterAttached(
            "RemoveSourceItem", typeof(bool), typeof(DragDropHelper), new UIPropertyMetadata(false));

        public static bool GetRemoveSourceItem(DependencyObject obj)
        {
            return (bool)obj.GetValue(RemoveSourceItemProperty);
        }

        public static void SetRemoveSourceItem(DependencyObject obj, bool value)
        {
            obj.SetValue(RemoveSourceItemProperty, value);
        }

        /// <summary>
        /// Default None; the value read from the sender picks which branch the press, drag-enter,
        /// feedback and drop handlers take for source and target.
        /// </summary>
        public static readonly DependencyProperty DragDropItemTypeProperty = DependencyProperty.RegisterAttached(
            "DragDropItemType", typeof(DragDropItemType), typeof(DragDropHelper), new UIPropertyMetadata(DragDropItemType.None));

        public static DragDropItemType GetDragDropItemType(DependencyObject obj)
        {
            return (DragDropItemType)obj.GetValue(DragDropItemTypeProperty);
        }

        public static void SetDragDropItemType(DependencyObject obj, DragDropItemType value)
        {
            obj.SetValue(DragDropItemTypeProperty, value);
        }
        #endregion

        #region DropTarget

        /// <summary>
        /// Setting this also sets AllowDrop, without which WPF raises no drag events on the
        /// control.
        /// </summary>
        public static readonly DependencyProperty IsDropTargetProperty =
            DependencyProperty.RegisterAttached("IsDropTarget", typeof(bool), typeof(DragDropHelper), new UIPropertyMetadata(false, OnIsDropTargetChanged));

        public static bool GetIsDropTarget(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsDropTargetProperty);
        }

        public static void SetIsDropTarget(DependencyObject obj, bool value)
        {
            obj.SetValue(IsDropTargetProperty, value);
        }

        #endregion

        /// <summary>
        /// Not read anywhere in this class; the press handler instead asks Utilities.IgnoreDrag
        /// about the pressed visual.
        /// </summary>
        public static readonly DependencyProperty IgnoreDragProperty =
            DependencyProperty.RegisterAttached("IgnoreDrag", typeof(bool), typeof(DragDropHelper), new UIPropertyMetadata(false));

        public static bool GetIgnoreDrag(DependencyObject obj)
        {
            return (bool)obj.GetValue(IgnoreDragProperty);
        }

        public static void SetIgnoreDrag(DependencyObject obj, bool value)
        {
            obj.SetValue(IgnoreDragProperty, value);
        }

        /// <summary>
        /// Drag data is stored under this format name, so GetData with it returns null for drags
        /// started elsewhere, and every target handler skips them.
        /// </summary>
        readonly DataFormat XmlQueryFormat = DataFormats.GetDataFormat("XmlQueryFormat");
        /// <summary>
        /// Taken relative to xmlQueryView, the same space used for later pointer positions, so
        /// their difference is the drag offset.
        /// </summary>
        Point startPoint;
        /// <summary>
        /// Non-null from a qualifying press until the drag ends or the button is released; it gates
        /// both starting a drag and accepting another press.
        /// </summary>
        object draggedItem;

        DraggedAdorner draggedAdorner;
        InsertionAdorner insertionAdorner;
        XmlQueryView xmlQueryView;
        ItemsControl sourceItemsControl;
        FrameworkElement sourceItemContainer;
        ItemsControl sourceParentTree;
        DragDropItemType sourceItemType;
        ItemsControl targetItemsControl;
        FrameworkElement targetItemContainer;
        DragDropItemType targetItemType;

        /// <summary>
        /// Set by UpdateTargetIndex: whether the pointer is in the leading half of the hovered
        /// container, which decides if the insertion goes before or after it.
        /// </summary>
        bool isInFirstHalf;
        /// <summary>
        /// Insertion index in targetItemsControl, 0 for an empty control and -1 when
        /// CheckDropTarget refuses the data.
        /// </summary>
        int targetIndex;
        bool isHorizontal;

        #region Drag Source

        /// <summary>
        /// Subscribes or unsubscribes the source handlers; both use the same singleton, so -= finds
        /// the delegates that += added.
        /// </summary>
        private static void OnIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ItemsControl itemsControl = d as ItemsControl;

            if (itemsControl == null)
            {
                return;
            }

            // Equals unboxes the new value, so only true subscribes and false or a cleared value
            // unsubscribes.
            if (object.Equals(e.NewValue, true))
            {
                itemsControl.PreviewMouseLeftButtonDown += GetDragDropInstance().ItemsControl_PreviewMouseLeftButtonDown;
                itemsControl.PreviewMouseLeftButtonUp += GetDragDropInstance().ItemsControl_PreviewMouseLeftButtonUp;
                itemsControl.PreviewMouseMove += GetDragDropInstance().ItemsControl_PreviewMouseMove;
                itemsControl.GiveFeedback += GetDragDropInstance().ItemsControl_GiveFeedback;
            }
            else
            {
                itemsControl.PreviewMouseLeftButtonDown -= GetDragDropInstance().ItemsControl_PreviewMouseLeftButtonDown;
                itemsControl.PreviewMouseLeftButtonUp -= GetDragDropInstance().ItemsControl_PreviewMouseLeftButtonUp;
                itemsControl.PreviewMouseMove -= GetDragDropInstance().ItemsControl_PreviewMouseMove;
                itemsControl.GiveFeedback -= GetDragDropInstance().ItemsControl_GiveFeedback;
            }
        }
        #endregion

        #region Drop Target

        private static void OnIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ItemsControl itemsControl = d as ItemsControl;

            if (itemsControl == null)
            {
                return;
            }

            if (object.Equals(e.NewValue, true))
            {
                itemsControl.AllowDrop = true;
                itemsControl.PreviewDrop += GetDragDropInstance().ItemsControl_PreviewDrop;
                itemsControl.PreviewDragEnter += GetDragDropInstance().ItemsControl_PreviewDragEnter;
                itemsControl.PreviewDragOver += GetDragDropInstance().ItemsControl_PreviewDragOver;
                itemsControl.PreviewDragLeave += GetDragDropInstance().ItemsControl_PreviewDragLeave;
            }
            else
            {
                itemsControl.AllowDrop = false;
                itemsControl.PreviewDrop -= GetDragDropInstance().ItemsControl_PreviewDrop;
                itemsControl.PreviewDragEnter -= GetDragDropInstance().ItemsControl_PreviewDragEnter;
                itemsControl.PreviewDragOver -= GetDragDropInstance().ItemsControl_PreviewDragOver;
                itemsControl.PreviewDragLeave -= GetDragDropInstance().ItemsControl_PreviewDragLeave;
            }
        }

        #endregion

        /// <summary>
        /// One instance serves all controls, which is why a drag from one control can be dropped on
        /// another and still see its source fields.
        /// </summary>
        static DragDropHelper instance;
        private static DragDropHelper GetDragDropInstance()
        {
            if (instance == null)
            {
                instance = new DragDropHelper();
            }

            return instance;
        }

        #region Drag & Drop Handlers

        #region Drag Source Handlers

        /// <summary>
        /// Ignores a press while a dragged item is still recorded, so a second press cannot
        /// overwrite the state of a drag in progress.
        /// </summary>
        private void ItemsControl_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (draggedItem != null)
            {
                return;
            }

            Visual originalSource = e.OriginalSource as Visual;
            ItemsControl itemsControl = (ItemsControl)sender;

            if (Utilities.IgnoreDrag(originalSource))
            {
                return;
            }

            // The view is found from the pressed control and is reused for coordinates, adorner
            // positions and the extra drag handlers hooked during the drag.
            this.xmlQueryView = (XmlQueryView)Utilities.FindAncestor(typeof(XmlQueryView), itemsControl);

            startPoint = e.GetPosition(xmlQueryView);

            sourceItemType = GetDragDropItemType(sender as DependencyObject);
            // The conditions tree has its own lookup and returns here, so the ElementVisual
            // assignment below is done inside that method instead.
            if (sourceItemType == DragDropItemType.XmlConditionsTree)
            {
                this.PrepareDraggingItemFromXmlQueryTreeItem(originalSource);
                return;
            }
            else if (sourceItemType == DragDropItemType.XmlSchemaElementsTree)
            {
                // Level 2 is used as the control that holds the pressed item, matching how the
                // conditions-tree lookup pairs level 1 items with their level 2 holder; the
                // enclosing TreeView later hosts the dragged adorner.
                sourceItemsControl = Utilities.FindTreeViewItemAncestor(originalSource, 2);
                sourceParentTree = Utilities.FindVisualParent<TreeView>(sourceItemsControl);
            }
            else if (sourceItemType == DragDropItemType.XmlSelectNodes)
            {
                sourceItemsControl = itemsControl;
                sourceParentTree = itemsControl;
            }

            sourceItemContainer = Utilities.GetItemContainer(this.sourceItemsControl, originalSource);           
            
            // A press outside any item container records nothing, so the move handler never starts
            // a drag.
            if (sourceItemContainer == null)
            {
                return;
            }

            draggedItem = this.sourceItemContainer.DataContext;

            // Both remaining branches expect an XmlStructureElementViewModel as the DataContext;
            // the container is handed to it as its ElementVisual.
            XmlStructureElementViewModel xmlStructureElementViewModel = (XmlStructureElementViewModel)this.draggedItem;
            xmlStructureElementViewModel.ElementVisual = this.sourceItemContainer;
        }

        /// <summary>
        /// Starts the drag only while an item is recorded and the move from startPoint passes
        /// Utilities.IsMovementBigEnough; DoDragDrop blocks until the drop ends, so everything
        /// after it is cleanup.
        /// </summary>
        private void ItemsControl_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Get the current mouse position
            if (draggedItem != null && Utilities.IsMovementBigEnough(startPoint, e.GetPosition(this.xmlQueryView)))
            {
                // Initialize the drag & drop operation
                DataObject dragData = new DataObject(XmlQueryFormat.Name, draggedItem);

                // The view is opened to drops and hooked for bubbling drag events only during the
                // drag, and its previous AllowDrop value is restored afterwards.
                bool previousAllowDrop = this.xmlQueryView.AllowDrop;
                this.xmlQueryView.AllowDrop = true;
                this.xmlQueryView.DragEnter += this.XmlQueryView_PreviewDragEnter;
                this.xmlQueryView.DragOver += this.XmlQueryView_PreviewDragOver;
                this.xmlQueryView.DragLeave += this.XmlQueryView_DragLeave;
                this.xmlQueryView.Drop += this.XmlQueryView_Drop;

                // Only Move is offered, which matches removing the item from its source on drop.
                System.Windows.DragDrop.DoDragDrop((DependencyObject)sender, dragData, DragDropEffects.Move);

                this.RemoveXmlQueryTreeItemAdorner();

                this.xmlQueryView.AllowDrop = previousAllowDrop;
                this.xmlQueryView.DragEnter -= this.XmlQueryView_PreviewDragEnter;
                this.xmlQueryView.DragOver -= this.XmlQueryView_PreviewDragOver;
                this.xmlQueryView.DragLeave -= this.XmlQueryView_DragLeave;
                this.xmlQueryView.Drop -= this.XmlQueryView_Drop;

                // Clearing here allows the next press to record a new item.
                draggedItem = null;
            }
        }

        /// <summary>
        /// A press released without a drag clears the item, so a later move with the button up
        /// cannot start one.
        /// </summary>
        private void ItemsControl_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Reset the field used for the mouse dragging
            draggedItem = null;
        }

        /// <summary>
        /// Hides the system cursor when no drop is allowed or when moving inside the same kind of
        /// control, leaving the dragged adorner as the visual; other cases load a cursor image from
        /// Resources2. Default cursors are turned off so these choices stick.
        /// </summary>
        private void ItemsControl_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            if (e.Effects == DragDropEffects.None)
            {
                System.Windows.Input.Mouse.SetCursor(System.Windows.Input.Cursors.None);
            }
            // There can be a drag drop operation within a source or from another item control so different cursor must be used
            else if (this.targetItemType != DragDropItemType.None)
            {
                if (sourceItemType == targetItemType)
                {
                    System.Windows.Input.Mouse.SetCursor(System.Windows.Input.Cursors.None);
                }
                else
                {
                    System.Windows.Input.Mouse.SetCursor(new System.Windows.Input.Cursor(new MemoryStream(Resources2.GetTimeCellLeftImage())));
                }
            }
            else
            {
                // targetItemType is None here after the view's own drag-enter reset it, meaning
                // the pointer is over the view but outside any target.
                if (sourceItemType == DragDropItemType.XmlSchemaElementsTree)
                {
                    System.Windows.Input.Mouse.SetCursor(System.Windows.Input.Cursors.None);
                }
                else
                {
                    System.Windows.Input.Mouse.SetCursor(new System.Windows.Input.Cursor(new MemoryStream(Resources2.GetTimeCellRightImage())));
                }
            }

            e.UseDefaultCursors = false;
            e.Handled = true;
        }

        #endregion

        #region Drop Target Handlers

        /// <summary>
        /// Works out the target control for the sender's item type, then the index and adorners;
        /// marking the event handled stops the view's bubbling DragEnter, which would reset
        /// targetItemType to None.
        /// </summary>
        private void ItemsControl_PreviewDragEnter(object sender, DragEventArgs e)
        {
            Visual originalSource = e.OriginalSource as Visual;
            ItemsControl itemsControl = (ItemsControl)sender;
            targetItemType = GetDragDropItemType(sender as DependencyObject);

            if (targetItemType == DragDropItemType.XmlConditionsTree)
            {
                // In the conditions tree the target control depends on the node under the pointer,
                // not on the sender.
                this.PrepareDroppingItemFromXmlQueryTreeItem(originalSource);
            }
            else if (targetItemType == DragDropItemType.XmlSchemaElementsTree)
            {
                ItemsControl controlAncestor = Utilities.FindTreeViewItemAncestor(originalSource, 1);
                targetItemsControl = controlAncestor;
            }
            else
            {
                this.targetItemsControl = itemsControl;
            }

            object data = e.Data.GetData(this.XmlQueryFormat.Name);

            // Must run before the adorners: it sets targetItemContainer and isInFirstHalf, which
            // ShowInsertionAdorner reads, and sets Effects to None when the data is refused.
            this.UpdateTargetIndex(e);

            if (data != null)
            {
                this.UpdateXmlTreeItemAdornerPosition(e.GetPosition(this.xmlQueryView));
                // A new insertion adorner is created on every enter; leaving the target detaches
                // it again.
                this.ShowInsertionAdorner();
            }

            e.Handled = true;
        }

        /// <summary>
        /// Recomputes the index on each move and redraws the insertion line; handling it keeps the
        /// view's DragOver from running for the same move.
        /// </summary>
        private void ItemsControl_PreviewDragOver(object sender, DragEventArgs e)
        {
            object data = e.Data.GetData(this.XmlQueryFormat.Name);

            this.UpdateTargetIndex(e);

            if (data != null)
            {
                this.UpdateXmlTreeItemAdornerPosition(e.GetPosition(this.xmlQueryView));
                this.UpdateInsertionAdorner();
            }

            e.Handled = true;
        }

        /// <summary>
        /// Only the insertion line is removed; the dragged adorner keeps following the pointer
        /// through the view's handlers.
        /// </summary>
        private void ItemsControl_PreviewDragLeave(object sender, DragEventArgs e)
        {
            object data = e.Data.GetData(this.XmlQueryFormat.Name);

            if (data != null)
            {
                this.RemoveInsertionAdorner();
            }

            e.Handled = true;
        }

        /// <summary>
        /// Handling PreviewDrop also keeps the view's bubbling Drop from running, since WPF shares
        /// the event args between the pair, so the view's handler never removes the item a second
        /// time.
        /// </summary>
        private void ItemsControl_PreviewDrop(object sender, DragEventArgs e)
        {
            object data = e.Data.GetData(this.XmlQueryFormat.Name);
            int oldIndex = -1;

            if (data != null)
            {
                // The source item is removed for moves within the same kind of control, or when
                // the source control sets RemoveSourceItem.
                bool removeSourceItem = (this.sourceItemType == this.targetItemType || GetRemoveSourceItem(this.sourceItemsControl));

                if (removeSourceItem)
                {
                    if (this.sourceItemType == DragDropItemType.XmlConditionsTree)
                    {
                        // The index is read before removal, and the removal itself goes through
                        // the conditions view model rather than the items control.
                        oldIndex = sourceItemsControl.Items.IndexOf(data);
                        // Remove Item
                        this.xmlQueryView.XmlQueryViewModel.ConditionsViewModel.RemoveSelectedCondition(false);
                    }
                    else
                    {
                        oldIndex = Utilities.RemoveItemFromItemsControl(this.sourceItemsControl, data);
                    }
                }

                // For a move within one control, removing an earlier item shifts the target down;
                // for example moving index 1 to targetIndex 4 inserts at 3, landing between the
                // same neighbours.
                if (oldIndex != -1)
                {
                    if (this.sourceItemsControl == this.targetItemsControl && oldIndex < this.targetIndex)
                    {
                        this.targetIndex--;
                    }
                }

                // Both item types are passed so the insertion utility can handle a cross-control
                // move differently from a reorder.
                Utilities.InsertItemInItemsControl(this.targetItemsControl, data, this.targetIndex, this.sourceItemType, this.targetItemType);

                this.RemoveXmlQueryTreeItemAdorner();

                this.RemoveInsertionAdorner();
            }

            e.Handled = true;
        }

        /// <summary>
        /// Runs for drops that land in the view outside any target; the dragged item is then
        /// removed from its source, except for schema tree items, which are left in place.
        /// </summary>
        private void XmlQueryView_Drop(object sender, DragEventArgs e)
        {
            object data = e.Data.GetData(this.XmlQueryFormat.Name);

            if (data == null)
            {
                return;
            }

            if (this.sourceItemType == DragDropItemType.XmlSchemaElementsTree)
            {
                return;
            }

            if (this.sourceItemType == DragDropItemType.XmlConditionsTree)
            {
                this.xmlQueryView.XmlQueryViewModel.ConditionsViewModel.RemoveConditionCommand.Execute(null);
            }
            else
            {
                Utilities.RemoveItemFromItemsControl(this.sourceItemsControl, data);
            }
        }

        #endregion

        #endregion

        #region Other Methods

        #region Current XmlQueryTreeItem Dragging & Dropping

        /// <summary>
        /// A pressed set is dragged out of its holder at level 2; a pressed condition drags the set
        /// at level 2 out of the control at level 3, so a condition always moves with its set.
        /// </summary>
        private void PrepareDraggingItemFromXmlQueryTreeItem(Visual fromCurrentTree)
        {
            ItemsControl treeViewItemAncestor0 = Utilities.FindTreeViewItemAncestor(fromCurrentTree, 1);

            if (treeViewItemAncestor0 == null)
            {
                return;
            }

            ItemsControl treeViewItemAncestor1 = Utilities.FindTreeViewItemAncestor(fromCurrentTree, 2);
            ItemsControl treeViewItemAncestor2 = Utilities.FindTreeViewItemAncestor(fromCurrentTree, 3);

            if (treeViewItemAncestor0.DataContext is XmlQueryConditionSetViewModel)
            {
                draggedItem = treeViewItemAncestor0.DataContext;
                this.sourceItemsControl = treeViewItemAncestor1;
                sourceItemContainer = Utilities.GetItemContainer(treeViewItemAncestor1, treeViewItemAncestor0);
            }
            else if (treeViewItemAncestor0.DataContext is XmlQueryConditionViewModel)
            {
                draggedItem = treeViewItemAncestor1.DataContext;
                this.sourceItemsControl = treeViewItemAncestor2;
                sourceItemContainer = Utilities.GetItemContainer(treeViewItemAncestor2, treeViewItemAncestor1);
            }

            // A press on the tree itself, outside any set, drags nothing.
            if (this.draggedItem == null)
            {
                return;
            }

            ((XmlQueryConditionSetViewModel)this.draggedItem).ElementVisual = sourceItemContainer;
            // The TreeView found here supplies both the adorner layer and the DragDropTemplate for
            // the dragged adorner.
            this.sourceParentTree = Utilities.FindVisualParent<TreeView>(this.sourceItemsControl);
        }

        /// <summary>
        /// Maps the node under the pointer to the control that receives the drop; the index inside
        /// it is computed afterwards by UpdateTargetIndex.
        /// </summary>
        private void PrepareDroppingItemFromXmlQueryTreeItem(Visual fromCurrentTree)
        {
            ItemsControl treeViewItemAncestor0 = Utilities.FindTreeViewItemAncestor(fromCurrentTree, 1);
            ItemsControl treeViewItemAncestor1 = Utilities.FindTreeViewItemAncestor(fromCurrentTree, 2);
            ItemsControl treeViewItemAncestor2 = Utilities.FindTreeViewItemAncestor(fromCurrentTree, 3);

            ItemsControl parentTree = Utilities.FindVisualParent<TreeView>(treeViewItemAncestor0);
            
            // Over the root conditions node, an empty tree takes the drop in the TreeView itself,
            // otherwise the first top-level container does.
            if (treeViewItemAncestor0.DataContext is ConditionsViewModel)
            {
                ConditionsViewModel modelAttached = (ConditionsViewModel)treeViewItemAncestor0.DataContext;

                if (modelAttached.Condition.Count == 0)
                {
                    targetItemsControl = parentTree;
                }
                else
                {
                    targetItemsControl = (ItemsControl)parentTree.ItemContainerGenerator.ContainerFromIndex(0);
                }
            }
            // Only if it's a ConditionSetVM a condition may be dropped, a condition cannot have children nodes
            else if (treeViewItemAncestor0.DataContext is XmlQueryConditionSetViewModel)
            {
                // A top-level set, whose level 2 ancestor is the TreeView, receives the drop into
                // itself; a nested set passes it to its holder at level 2.
                if (treeViewItemAncestor1 is TreeView)
                {
                    targetItemsControl = treeViewItemAncestor0;
                }
                else
                {
                    targetItemsControl = treeViewItemAncestor1;
                }
            }
            else if (treeViewItemAncestor0.DataContext is XmlQueryConditionViewModel)
            {
                targetItemsControl = treeViewItemAncestor1;
            }
        }

        /// <summary>
        /// Example: hovering the second half of the container at index 2 gives targetIndex 3;
        /// hovering no container appends at count with the line after the last one; an empty
        /// control gives 0; refused data gives -1 and Effects None.
        /// </summary>
        private void UpdateTargetIndex(DragEventArgs e)
        {
            int count = this.targetItemsControl.Items.Count;
            object data = e.Data.GetData(XmlQueryFormat.Name);

            if (this.CheckDropTarget(data))
            {
                if (count > 0)
                {
                    // The orientation is read from the first container only, so all items are
                    // assumed to lie along one axis.
                    this.isHorizontal = Utilities.HasVerticalOrientation(this.targetItemsControl.ItemContainerGenerator.ContainerFromIndex(0) as FrameworkElement);

                    this.targetItemContainer = Utilities.GetItemContainer(this.targetItemsControl, e.OriginalSource as Visual);

                    if (this.targetItemContainer != null)
                    {
                        Point p = e.GetPosition(this.targetItemContainer);

                        this.isInFirstHalf = Utilities.IsInFirstHalf(this.targetItemContainer, p, this.isHorizontal);
                        targetIndex = this.targetItemsControl.ItemContainerGenerator.IndexFromContainer(this.targetItemContainer);
                        if (this.isInFirstHalf == false)
                        {
                            targetIndex++;
                        }
                    }
                    else
                    {
                        this.targetItemContainer = this.targetItemsControl.ItemContainerGenerator.ContainerFromIndex(count - 1) as FrameworkElement;

                        this.isInFirstHalf = false;
                        targetIndex = count;
                    }
                }
                else
                {
                    targetItemContainer = null;

                    targetIndex = 0;
                }
            }
            else
            {
                targetItemContainer = null;

                targetIndex = -1;

                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Returns whether the dragged data may go into targetItemsControl; in the conditions tree
        /// it checks the item kind and placement, and elsewhere it compares the data type with the
        /// ItemsSource element type.
        /// </summary>
        private bool CheckDropTarget(object dropTargetAsObject)
        {
            if (targetItemType == DragDropItemType.XmlConditionsTree)
            {
                // Avoids dropping a XmlStructureElementViewModel into a TreeView (XmlConditionsTree)
                if (dropTargetAsObject is XmlStructureElementViewModel)
                {
                    // A schema element with no children is refused anywhere in the conditions
                    // tree.
                    if ((dropTargetAsObject as XmlStructureElementViewModel).XmlStructureElement.HasChildren() == false)
                    {
                        return false;
                    }
                }

                // The tree root takes a drop only while it has no items; after that drops go into
                // its containers.
                if (this.targetItemsControl is TreeView == true)
                {
                    return (this.targetItemsControl.Items.Count == 0);
                }
                if (dropTargetAsObject is XmlStructureElementViewModel)
                {
                    return true;
                }
                else if (this.sourceItemType == DragDropItemType.XmlConditionsTree)
                {
                    // Avoids dropping a sourceItem into a TreeView (XmlQuery)
                    if (this.sourceItemsControl is TreeView == true)
                    {
                        return false;
                    }
                    XmlQueryConditionSetViewModel sourceAsObjectParent = (XmlQueryConditionSetViewModel)this.sourceItemsControl.DataContext;
                    XmlQueryConditionSetViewModel targetItemAsObjectParent = (XmlQueryConditionSetViewModel)this.targetItemsControl.DataContext;

                    return (((targetItemAsObjectParent != dropTargetAsObject) && !targetItemAsObjectParent.IsAChildOf((XmlQueryConditionSetViewModel)dropTargetAsObject))
                        && ((targetItemAsObjectParent != dropTargetAsObject)));
                }
                return false;
            }
            else if (this.sourceItemType == DragDropItemType.XmlConditionsTree && targetItemType == DragDropItemType.XmlSelectNodes)
            {
                // Data from a drag that carries no set fails the cast to null, and the null check
                // below then refuses it.
                XmlQueryConditionSetViewModel dropQuery = (XmlQueryConditionSetViewModel)dropTargetAsObject;

                // Only a set holding exactly one child that is a condition can go from the
                // conditions tree into the select nodes list. A drag from elsewhere carries no set.
                return (dropQuery != null && dropQuery.Children.Count == 1 && dropQuery.Children[0] is XmlQueryConditionViewModel);
            }

            // This local shadows the field and holds the target's ItemsSource, not the control.
            IEnumerable targetItemsControl = this.targetItemsControl.ItemsSource;

            // can drop if
            // there is data and either
            // there is no itemssource (treeview has no children)
            // or its type is the same as the others
            if (dropTargetAsObject == null)
            {
                return false;
            }

            // A control with no ItemsSource, such as a tree whose items are added directly,
            // accepts any non-null data.
            if (targetItemsControl == null)
            {
                return true;
            }

            // For an ObservableCollection of T this finds IEnumerable of T, and the data is
            // accepted when its runtime type is T or derives from it.
            Type enumerableInterface = targetItemsControl.GetType().GetInterface("IEnumerable`1", false);

            if (enumerableInterface != null)
            {
                return enumerableInterface.GetGenericArguments()[0].IsAssignableFrom(dropTargetAsObject.GetType());
            }

            return typeof(IList).IsAssignableFrom(targetItemsControl.GetType()); // handles the case of a nested collection i.e., a collection as a property
        }

        /// <summary>
        /// Reached for drags over the view outside any target, since targets handle their preview
        /// enter; clearing targetItemType makes GiveFeedback choose the outside cursor.
        /// </summary>
        private void XmlQueryView_PreviewDragEnter(object sender, DragEventArgs e)
        {
            this.targetItemType = DragDropItemType.None;
            this.UpdateXmlTreeItemAdornerPosition(e.GetPosition(this.xmlQueryView));
            e.Handled = true;
        }

        private void XmlQueryView_PreviewDragOver(object sender, DragEventArgs e)
        {
            this.UpdateXmlTreeItemAdornerPosition(e.GetPosition(this.xmlQueryView));
            e.Handled = true;
        }

        /// <summary>
        /// The dragged adorner is removed when the pointer leaves the view and created again on
        /// re-entry by the position update.
        /// </summary>
        private void XmlQueryView_DragLeave(object sender, DragEventArgs e)
        {
            this.RemoveXmlQueryTreeItemAdorner();
            e.Handled = true;
        }

        #endregion

        #region XmlQueryTreeItem Adorner

        /// <summary>
        /// Creates the adorner on first use and then moves it by the offset from the press; a press
        /// at (10,20) and a pointer at (50,25) gives (40,5).
        /// </summary>
        private void UpdateXmlTreeItemAdornerPosition(Point point)
        {
            if (this.draggedAdorner == null)
            {
                AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(this.sourceParentTree);

                this.draggedAdorner = new DraggedAdorner(draggedItem, GetDragDropTemplate(this.sourceParentTree),
                    sourceItemContainer, adornerLayer);
            }

            this.draggedAdorner.SetPosition(point.X - startPoint.X, point.Y - startPoint.Y);
        }

        private void RemoveXmlQueryTreeItemAdorner()
        {
            if (this.draggedAdorner != null)
            {
                this.draggedAdorner.Detach();
                this.draggedAdorner = null;
            }
        }
        #endregion

        #region Insertion Adorner

        /// <summary>
        /// Nothing is shown when no container is known, as with an empty target, whose index is 0.
        /// </summary>
        private void ShowInsertionAdorner()
        {
            if (this.targetItemContainer != null)
            {
                AdornerLayer adornerLayer = AdornerLayer.GetAdornerLayer(this.targetItemContainer);

                this.insertionAdorner = new InsertionAdorner(this.isHorizontal, this.isInFirstHalf, this.targetItemContainer, adornerLayer);
            }
        }

        /// <summary>
        /// Only the half flag changes and the line is redrawn on the container the adorner was
        /// created for.
        /// </summary>
        private void UpdateInsertionAdorner()
        {
            if (this.insertionAdorner != null)
            {
                this.insertionAdorner.IsInFirstHalf = this.isInFirstHalf;

                this.insertionAdorner.InvalidateVisual();
            }
        }

        /// <summary>
        /// Detaches and forgets the adorner, so repeated calls and a later ShowInsertionAdorner
        /// both work.
        /// </summary>
        private void RemoveInsertionAdorner()
        {
            if (this.insertionAdorner != null)
            {
                this.insertionAdorner.Detach();
                this.insertionAdorner = null;
            }
        }
        #endregion

        #endregion
    }
}
