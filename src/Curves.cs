/*
 * Builds, once in the static constructor, a table of 1001 y values per curve shape for x from 0 to
 * 1, then fills lCurves with one labelled, drawn Curve per shape. Concave and easing rows store a
 * formula's y at each x. Convex and fast rows store the inverse, written at the column of y, so
 * their unwritten columns are filled afterwards from the next higher column and every row's ends
 * are pinned to 0 and 1. y() reads a row by truncating x times 1000.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace BriroFen
{
    public static class Curves
    {
        /// <summary>
        /// Each member's integer value is its row in dPoints and its position in lCurves, so
        /// reordering or adding members changes both, along with the 13-row size of the array.
        /// </summary>
        public enum CurveShape
        {
            Linear, ConcaveSmall, ConcaveMed, ConcaveBig, ConvexSmall, ConvexMed, ConvexBig, EasingSmall, EasingMed, EasingBig, FastSmall, FastMed, FastBig
        };
        /// <summary>
        /// One row per CurveShape and one column per x step of 0.001 from 0 to 1 inclusive; during
        /// construction a 0 marks a column not yet written.
        /// </summary>
        private static double[,] dPoints = new double[13, 1001];
        /// <summary>
        /// Filled by FillCurveList in CurveShape order, so lCurves[(int)shape] is that shape's
        /// entry.
        /// </summary>
        public static List<Curve> lCurves { get; } = new List<Curve>();
        static Curves()
        {
            //pre-calculate the y value of each curve for each
            //of 1001 x values
            //
            //each x will get a unique y value,
            //but not every y will have a unique x, since
            //more than one x can land on the same pixel
            //In this case, overwrite with the last x
            //
            for (double x = 0; x <= 1.0; x += 0.001)
            {
                //=====================================================
                //
                dPoints[(int)CurveShape.Linear, (int)(x * 1000)] = x; 
                //
                //======================================================
                double y = (x + x * x) / 2.0;
                //
                //concave (pointing up) with a 10% rise at midpoint
                dPoints[(int)CurveShape.ConcaveSmall, (int)(x * 1000)] = y;
                //convex (pointing down) with a 10% drop at midpoint
                //but it's opposite, so reverse the curve
                dPoints[(int)CurveShape.ConvexSmall, (int)(y * 1000)] = x;
                //
                //======================================================
                y = (y + y * y) / 2.0;
                //
                //more noticeable slope
                dPoints[(int)CurveShape.ConcaveMed, (int)(x * 1000)] = y;
                // Each step repeats the averaging on the previous y and bends further: at x = 0.5
                // the small curve gives 0.375 and this one about 0.258.
                dPoints[(int)CurveShape.ConvexMed, (int)(y * 1000)] = x;
                //
                //========================================================
                y = (y + y * y) / 2.0;
                //
                //more still
                dPoints[(int)CurveShape.ConcaveBig, (int)(x * 1000)] = y;
                // Because convex rows are indexed by y, several x land on one column where y rises
                // by less than 0.001 per step, and the last one wins. Where y rises faster, some
                // columns are skipped and stay 0 until the fill pass.
                dPoints[(int)CurveShape.ConvexBig, (int)(y * 1000)] = x;
                //
                //============================================================
                y = 3 * x * x - 2 * x * x * x;
                //
                //waveish, easing in and out
                dPoints[(int)CurveShape.EasingSmall, (int)(x * 1000)] = y;
                // 3x² − 2x³ keeps y = 0.5 at x = 0.5 but flattens both ends, giving 0.15625 at x =
                // 0.25. The fast row stores its inverse the same way as the convex rows.
                dPoints[(int)CurveShape.FastSmall, (int)(y * 1000)] = x;
                //
                //============================================================
                y = 3 * y * y - 2 * y * y * y;
                //
                dPoints[(int)CurveShape.EasingMed, (int)(x * 1000)] = y;
                // Applying the same polynomial to its own output steepens the middle: at x = 0.25
                // this gives about 0.066.
                dPoints[(int)CurveShape.FastMed, (int)(y * 1000)] = x;
                //
                //=============================================================
                y = 3 * y * y - 2 * y * y * y;
                //
                dPoints[(int)CurveShape.EasingBig, (int)(x * 1000)] = y;
                // After three applications the slope at the middle is about 3.4, so the fast row
                // is left with its widest unwritten gaps around its middle.
                dPoints[(int)CurveShape.FastBig, (int)(y * 1000)] = x;
            }
            //======================================================================
            // After initial assignments, fill each empty element with the value
            // of the next higher element, moving down
            for (int ptTableNum = 0; ptTableNum < 13; ptTableNum++)
            {
                // Starting at 1.0 means an unwritten last column becomes 1.0.
                double startVal = 1.0; //value above the last element
                for (int lsIndex = 1000; lsIndex >= 0; lsIndex--)
                {
                    // Zero is the only empty marker, so a genuinely stored 0 is overwritten as
                    // well; the endpoint loop below restores column 0.
                    if (dPoints[ptTableNum, lsIndex] == 0)
                    {
                        // For example, an unwritten column 500 whose column 501 holds 0.55 becomes
                        // 0.55, and that value then carries further down.
                        dPoints[ptTableNum, lsIndex] = startVal;
                    }
                    //down
                    startVal = dPoints[ptTableNum, lsIndex];
                }
            }
            // Pins every row to 0 at column 0 and 1 at column 1000, whatever the loops above left
            // there.
            for (int ptTableNum = 0; ptTableNum < 13; ptTableNum++)
            {
                dPoints[ptTableNum, 0] = 0.0;
                dPoints[ptTableNum, 1000] = 1.0;
            }
            // Runs last, once every row is complete and its ends are pinned.
            FillCurveList();
        }
        /// <summary>
        /// Each Curve pairs a shape with its label and a bitmap from GraphDraw.CreateBitmap, made
        /// with the same brush and the same four sizes.
        /// </summary>
        private static void FillCurveList()
        {
            int w = 170, h = 170, pw = 170, ph = 170;
            SolidColorBrush scb = (SolidColorBrush)new BrushConverter().ConvertFrom("#4751b0");
            lCurves.Add(new Curve()
            {
                shape = CurveShape.Linear,
                sDesc = "Linear",
                bmpCurve = GraphDraw.CreateBitmap(CurveShape.Linear, scb, w, h, pw, ph)
            });
            lCurves.Add(new Curve()
            {
                shape = CurveShape.ConcaveSmall,
                sDesc = "Rising 10%",
                bmpCurve = GraphDraw.CreateBitmap(CurveShape.ConcaveSmall, scb, w, h, pw, ph)
            });
            lCurves.Add(new Curve()
            {
                shape = CurveShape.ConcaveMed,
                sDesc = "Rising 20%",
                bmpCurve = GraphDraw.CreateBitmap(CurveShape.ConcaveMed, scb, w, h, pw, ph)
            });
            lCurves.Add(new Curve()
            {
                shape = CurveShape.ConcaveBig,
                sDesc = "Rising 30%",
                bmpCurve = GraphDraw.CreateBitmap(CurveShape.ConcaveBig, scb, w, h, pw, ph)
            });
            lCurves.Add(new Curve()
            {
                shape = CurveShape.ConvexSmall,
                sDesc = "Falling 10%",
                bmpCurve = GraphDraw.CreateBitmap(CurveShape.ConvexSmall, scb, w, h, pw, ph)
            });
            lCurves.Add(new Curve()
            {
                shape = CurveShape.ConvexMed,
                sDesc = "Falling 20%",
                bmpCurve = GraphDraw.CreateBitmap(CurveShape.ConvexMed, scb, w, h, pw, ph)
            });
            lCurves.Add(new Curve()
            {
                shape = CurveShape.ConvexBig,
                sDesc = "Falling 30%",
                bmpCurve = GraphDraw.CreateBitmap(CurveShape.ConvexBig, scb, w, h, pw, ph)
            });
            lCurves.Add(new Curve()
            {
                shape = CurveShape.EasingSmall,
                sDesc = "Easing 10%",
                bmpCurve = GraphDraw.CreateBitmap(CurveShape.EasingSmall, scb, w, h, pw, ph)
            });
            lCurves.Add(new Curve()
            {
                shape = CurveShape.EasingMed,
                sDesc = "Easing 20%",
                bmpCurve = GraphDraw.CreateBitmap(CurveShape.EasingMed, scb, w, h, pw, ph)
            });
            lCurves.Add(new Curve()
            {
                shape = CurveShape.EasingBig,
                sDesc = "Easing 30%",
                bmpCurve = GraphDraw.CreateBitmap(CurveShape.EasingBig, scb, w, h, pw, ph)
            });
            lCurves.Add(new Curve()
            {
                shape = CurveShape.FastSmall,
                sDesc = "Jumping 10%",
                bmpCurve = GraphDraw.CreateBitmap(CurveShape.FastSmall, scb, w, h, pw, ph)
            });
            lCurves.Add(new Curve()
            {
                shape = CurveShape.FastMed,
                sDesc = "Jumping 20%",
                bmpCurve = GraphDraw.CreateBitmap(CurveShape.FastMed, scb, w, h, pw, ph)
            });
            lCurves.Add(new Curve()
            {
                shape = CurveShape.FastBig,
                sDesc = "Jumping 30%",
                bmpCurve = GraphDraw.CreateBitmap(CurveShape.FastBig, scb, w, h, pw, ph)
            });
        }
        /// <summary>
        /// Truncates rather than rounds, so x = 0.5 and x = 0.5009 both read column 500 (about
        /// 0.375 for ConcaveSmall). x must lie in 0 to 1: 1.001 or more, or −0.001 or less, falls
        /// outside the array and throws IndexOutOfRangeException.
        /// </summary>
        public static double y(CurveShape cs, double x)
        {
            return dPoints[(int)cs, (int)(x * 1000)];
        }
    }
}
