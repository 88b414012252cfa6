/*
 * Draws a gray drop-position marker over an element during drag-and-drop: a 2-unit line along one
 * edge with a filled triangle at each end. The static constructor builds the shared pen and
 * triangle once and freezes them. The instance constructor adds the adorner to the given layer at
 * once, and Detach removes it. OnRender takes its two end points from GetRenderingPoints, which
 * picks the edge from the orientation flag and IsInFirstHalf. The IsInFirstHalf setter does not
 * start a new render by itself.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace QuataLin.UI.Controls.DragDrop
{
  public class InsertionAdorner : Adorner
  {
    private bool isSeparatorHorizontal;
    private AdornerLayer adornerLayer;
    private static Pen myPen;
    /// <summary>
    /// The three points give a triangle with its base on x = 0 from y = -5 to 5 and its apex at (5,
    /// 0), so at angle 0 it points along +X.
    /// </summary>
    private static PathGeometry triangle;
    private bool isInFirstHalf;
    static InsertionAdorner()
    {
      myPen = new Pen();
      myPen.Brush = Brushes.Gray;
      myPen.Thickness = 2.0;
      InsertionAdorner.myPen.Freeze();
      LineSegment lineSegment1 = new LineSegment(new Point(0.0, -5.0), false);
      lineSegment1.Freeze();
      LineSegment lineSegment2 = new LineSegment(new Point(0.0, 5.0), false);
      lineSegment2.Freeze();
      PathFigure pathFigure = new PathFigure();
          pathFigure.StartPoint = new Point(5.0, 0.0);
      pathFigure.Segments.Add(lineSegment1);
      pathFigure.Segments.Add(lineSegment2);
      pathFigure.Freeze();
      InsertionAdorner.triangle = new PathGeometry();
      InsertionAdorner.triangle.Figures.Add(pathFigure);
      InsertionAdorner.triangle.Freeze();
    }

    public InsertionAdorner(
      bool isSeparatorHorizontal,
      bool isInFirstHalf,
      UIElement adornedElement,
      AdornerLayer adornerLayer)
      : base(adornedElement)
    {
      this.isSeparatorHorizontal = isSeparatorHorizontal;
      this.IsInFirstHalf = isInFirstHalf;
      this.adornerLayer = adornerLayer;
      // Turning off hit testing lets mouse and drop events reach the elements under the marker.
      this.IsHitTestVisible = false;
      this.adornerLayer.Add(this);
    }

    public bool IsInFirstHalf
    {
      get
      {
        return this.isInFirstHalf;
      }
      set
      {
        this.isInFirstHalf = value;
      }
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
      Point p1;
      Point p2;
      this.GetRenderingPoints(out p1, out p2);
      drawingContext.DrawLine(InsertionAdorner.myPen, p1, p2);
      // Each triangle's apex points inward along the line. For a horizontal line, 0° at the left
      // end points right and 180° at the right end points left. For a vertical line, 90° at the
      // top points down, since Y grows downward, and -90° at the bottom points up.
      if (this.isSeparatorHorizontal)
      {
        this.RenderTriangle(drawingContext, p1, 0.0);
        this.RenderTriangle(drawingContext, p2, 180.0);
      }
      else
      {
        this.RenderTriangle(drawingContext, p1, 90.0);
        this.RenderTriangle(drawingContext, p2, -90.0);
      }
    }

    private void RenderTriangle(DrawingContext dc, Point point, double angle)
    {
      // The rotation is pushed after the translation, so it turns the triangle about its own base
      // midpoint before placing it. The two Pops undo both pushes.
      dc.PushTransform(new TranslateTransform(point.X, point.Y));
      dc.PushTransform(new RotateTransform(angle));
      dc.DrawGeometry(InsertionAdorner.myPen.Brush, null, InsertionAdorner.triangle);
      dc.Pop();
      dc.Pop();
    }

    /// <summary>
    /// Example for a 100×20 element: a horizontal separator gives (0,0)-(100,0) in the first half
    /// and (0,20)-(100,20) otherwise. A vertical separator gives (0,0)-(0,20) in the first half and
    /// (100,0)-(100,20) otherwise.
    /// </summary>
    private void GetRenderingPoints(out Point startPoint, out Point endPoint)
    {
      startPoint = new Point();
      endPoint = new Point();
      double width = this.AdornedElement.RenderSize.Width;
      double height = this.AdornedElement.RenderSize.Height;
      if (this.isSeparatorHorizontal)
      {
        endPoint.X = width;
        if (!this.IsInFirstHalf)
        {
          startPoint.Y = height;
          endPoint.Y = height;
        }
      }
      else
      {
        endPoint.Y = height;
        if (this.IsInFirstHalf)
          return;
        startPoint.X = width;
        endPoint.X = width;
      }
    }

    public void Detach()
    {
      this.adornerLayer.Remove(this);
    }
  }
}
