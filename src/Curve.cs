/*
 * Holds a curve shape with its description and rendered bitmap.
 */
using System.Windows.Media.Imaging;

namespace BriroFen
{
    public class Curve
    {
        public Curves.CurveShape shape { get; set; }
        public string sDesc { get; set; }
        public RenderTargetBitmap bmpCurve { get; set; }
    }
}
