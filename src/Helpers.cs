/*
 * Provides a generic clamp extension and a depth-first visual-tree search for a ScrollViewer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BriroFen
{
    public static class Helpers
    {
        public static T Clamp<T>(this T val, T min, T max) where T : IComparable<T>
        {
            // 5.Clamp(0, 3) gives 3. Min is checked first, so if min exceeds max, low values
            // return min.
            if (val.CompareTo(min) < 0) return min;
            else if (val.CompareTo(max) > 0) return max;
            else return val;
        }
        //find the ScrollViewer regardless of nesting
        public static DependencyObject GetScrollViewer(DependencyObject o)
        {
            if (o is ScrollViewer) { return o; }
            // Searches depth-first in child order and returns the first match, or null if none is
            // found.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(o); i++)
            {
                var child = VisualTreeHelper.GetChild(o, i);
                var result = GetScrollViewer(child);
                if (result != null)
                    return result;
            }
            return null;
        }

    }
}
