/*
 * Draws a half-transparent copy of the dragged data over the adorned element and moves it with the
 * pointer. The constructor wraps the data and template in a ContentPresenter and adds the adorner
 * to the given layer. SetPosition stores an offset and has the layer lay it out again, which
 * applies that offset through GetDesiredTransform. Detach takes the adorner out of the same layer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace QuataLin.UI.Controls.DragDrop
{
  /// <summary>
  /// Shows the dragged data through the drag template, half transparent, in the adorner layer,
  /// offset by SetPosition.
  /// </summary>
  public class DraggedAdorner : Adorner
  {
    private ContentPresenter contentPresenter;
    private double left;
    private double top;
    private AdornerLayer adornerLayer;

    public DraggedAdorner(object dragDropData, DataTemplate dragDropTemplate, UIElement adornedElement, AdornerLayer adornerLayer)
      : base(adornedElement)
    {
      this.adornerLayer = adornerLayer;
      this.contentPresenter = new ContentPresenter();
      this.contentPresenter.Content = dragDropData;
      this.contentPresenter.ContentTemplate = dragDropTemplate;
      this.contentPresenter.Opacity = 0.5;
      // With hit testing off, the pointer reaches the elements under the preview instead of the
      // preview itself.
      this.IsHitTestVisible = false;
      this.adornerLayer.Add(this);
    }

    public void SetPosition(double left, double top)
    {
      this.left = left;
      this.top = top;
      // Update makes the layer ask GetDesiredTransform again; without it the preview would stay at
      // its old offset.
      this.adornerLayer.Update(this.AdornedElement);
    }

    protected override Size MeasureOverride(Size constraint)
    {
      this.contentPresenter.Measure(constraint);
      return this.contentPresenter.DesiredSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
      this.contentPresenter.Arrange(new Rect(finalSize));
      return finalSize;
    }

    protected override Visual GetVisualChild(int index)
    {
      return this.contentPresenter;
    }

    protected override int VisualChildrenCount
    {
      get { return 1; }
    }

    public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
    {
      GeneralTransformGroup result = new GeneralTransformGroup();
      result.Children.Add(base.GetDesiredTransform(transform));
      result.Children.Add(new TranslateTransform(this.left, this.top));
      return result;
    }

    /// <summary>
    /// Removes the preview from the layer it was added to, as InsertionAdorner.Detach does.
    /// </summary>
    public void Detach()
    {
      this.adornerLayer.Remove(this);
    }
  }
}
