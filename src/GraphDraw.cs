using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BriroFen
{
    /// <summary>
    /// Shows one curve graph as its single visual child; CreateBitmap also renders the same graph
    /// off-screen.
    /// </summary>
    public class GraphDraw : FrameworkElement
    {
        private VisualCollection _children;

        public Curves.CurveShape Shape
        {
            set { SetValue(ShapeProperty, value); }
            get { return (Curves.CurveShape)GetValue(ShapeProperty); }
        }
        /// <summary>
        /// The metadata has no change callback, so setting Shape does not redraw; MakeNew has to be
        /// called.
        /// </summary>
        public static readonly DependencyProperty ShapeProperty = DependencyProperty.Register("Shape",
            typeof(Curves.CurveShape), typeof(GraphDraw), new PropertyMetadata(Curves.CurveShape.Linear));

        public GraphDraw()
        {
            _children = new VisualCollection(this);
        }
        /// <summary>
        /// Width and Height are drawing units; at 96 dpi they match PixelWidth and PixelHeight one
        /// to one.
        /// </summary>
        public static RenderTargetBitmap CreateBitmap(Curves.CurveShape shape, SolidColorBrush scb, double Width, double Height, int PixelWidth, int PixelHeight)
        {
            DrawingVisual dvCurve = CreateDrawingVisualGraph(shape, scb, Width, Height);
            RenderTargetBitmap rtb = new RenderTargetBitmap(PixelWidth, PixelHeight, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dvCurve);
            return rtb;
        }
        // Create a DrawingVisual that contains a graph
        private static DrawingVisual CreateDrawingVisualGraph(Curves.CurveShape shape, SolidColorBrush scb, double Width, double Height)
        {
            DrawingVisual drawingVisual = new DrawingVisual();
            DrawingContext drawingContext = drawingVisual.RenderOpen();
            //the curve is drawn with a 6 pixel margin at the left and bottom,
            //leaving room for the gray axes
            for (double x = 0; x < Width - 6; x++)
            {
                // Y is flipped because WPF y grows downward; with Height 170, value 0 lands at y =
                // 164 and value 1 at y = 0. The last segment reaches x / (Width - 6) = 1, column
                // 1000.
                drawingContext.DrawLine(new Pen(scb, 4)
                    , new Point(x + 6, Height - 6 - ((Height - 6) * Curves.y(shape, x / (Width - 6))))
                    , new Point(x + 1 + 6, Height - 6 - ((Height - 6) * Curves.y(shape, (x + 1) / (Width - 6)))));
                // The axes sit at x = 1 and y = Height - 3, inside the 6-pixel margin.
                drawingContext.DrawLine(new Pen(Brushes.Gray, 2), new Point(1, Height - 3), new Point(1, 1));
                drawingContext.DrawLine(new Pen(Brushes.Gray, 2), new Point(1, Height - 3), new Point(Width - 3, Height - 3));
            }
            // Nothing in the visual is committed until the context is closed.
            drawingContext.Close();
            return drawingVisual;
        }
        // Override FrameworkElement's OnInitialized method.
        // At this time the inherited Width and Height values are set.
        protected override void OnInitialized(EventArgs e)
        {
            Console.WriteLine("Initializing");
            // Call the base method.
            base.OnInitialized(e);
            MakeNew();
        }
        // Replace the child visual with a newly drawn graph
        // for the current Shape, Width and Height.
        public void MakeNew()
        {
            // Clearing first keeps exactly one child, so VisualChildrenCount stays 1.
            _children.Clear();
            _children.Add(CreateDrawingVisualGraph((Curves.CurveShape)GetValue(ShapeProperty), (SolidColorBrush)new BrushConverter().ConvertFrom("#3741A0"), Width, Height));
        }
        // Provide a required override for the VisualChildrenCount property.
        protected override int VisualChildrenCount
        {
            get { return _children.Count; }
        }
        // Provide a required override for the GetVisualChild method.
        protected override Visual GetVisualChild(int index)
        {
            // WPF expects out-of-range indexes to throw.
            if (index < 0 || index >= _children.Count)
            {
                throw new ArgumentOutOfRangeException();
            }
            return _children[index];
        }
    }
}
