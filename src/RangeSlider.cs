using System.Windows.Controls.Primitives;

namespace BriroFen
{
    /// <summary>
    /// A slider with two thumbs: LowerValue and UpperValue lie between Minimum and Maximum.
    /// Automation sets each thumb on its own.
    /// </summary>
    public class RangeSlider : RangeBase
    {
        public double LowerValue { get; set; }
        public double UpperValue { get; set; }
    }
}
