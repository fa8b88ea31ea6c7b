using System.Collections.Generic;
using System.Windows.Media;

namespace BriroFen
{
   /// <summary>
   /// Lookup tables for the response curves, built once in the static constructor.
   /// </summary>
   public static class Curves
   {
      /// <summary>
      /// The numeric value of each shape is its row in dPoints, so this order must match the rows
      /// filled below.
      /// </summary>
      public enum CurveShape { Linear, ConcaveSmall, ConcaveMed, ConcaveBig, ConvexSmall, ConvexMed, ConvexBig, EasingSmall, EasingMed, EasingBig, FastSmall, FastMed, FastBig };
      /// <summary>
      /// One row per shape, with 1001 outputs for the inputs 0, 0.001, up to 1.
      /// </summary>
      private static double[,] dPoints = new double[13, 1001];

      public static List<Curve> lCurves { get; }

      static Curves()
      {
         lCurves = new List<Curve>();
         for (double i = 0; i <= 1; i += 0.001) // 1000 points + plus end
         {
            // Indexes truncate down to the 0.001 step below.
            dPoints[0, (int)(i * 1000)] = i;
            // For example, i = 0.5 gives 0.375. Rows 2 and 3 reapply the formula, so row 2 gets
            // 0.2578 at index 500.
            double d = (i + i * i) / 2.0;
            dPoints[1, (int)(i * 1000)] = d;
            // Rows 4-6 and 10-12 hold the inverse, writing the input at the output's index, so row
            // 4 index 375 holds 0.5. Those indexes are hit unevenly, which leaves gaps.
            dPoints[4, (int)(d * 1000)] = i;
            d = (d + d * d) / 2.0;
            dPoints[2, (int)(i * 1000)] = d;
            dPoints[5, (int)(d * 1000)] = i;
            d = (d + d * d) / 2.0;
            dPoints[3, (int)(i * 1000)] = d;
            dPoints[6, (int)(d * 1000)] = i;

            // For example, i = 0.25 gives 0.15625, and row 10 index 156 holds 0.25.
            d = 3 * i * i - 2 * i * i * i;
            dPoints[7, (int)(i * 1000)] = d;
            dPoints[10, (int)(d * 1000)] = i;
            d = 3 * d * d - 2 * d * d * d;
            dPoints[8, (int)(i * 1000)] = d;
            dPoints[11, (int)(d * 1000)] = i;
            d = 3 * d * d - 2 * d * d * d;
            dPoints[9, (int)(i * 1000)] = d;
            dPoints[12, (int)(d * 1000)] = i;
         }
         for (int curve = 0; curve < 13; curve++)  // fill in missing points
         {
            double last = 1;
            for (int i = 1000; i >= 0; i--)
            {
               // A zero marks an unwritten slot. It takes the next higher filled value, or 1 at
               // the top.
               if (dPoints[curve, i] == 0)
                  dPoints[curve, i] = last;
               last = dPoints[curve, i];
            }
         }
         // This undoes the gap fill at index 0 and pins both ends wherever the floating-point
         // steps landed.
         for (int curve = 0; curve < 13; curve++)  // set first and last of all curves
         {
            dPoints[curve, 0] = 0;
            dPoints[curve, 1000] = 1;
         }

         FillCurveList();
      }

      private static void FillCurveList()
      {
         int nWid = 170, nHgt = 170;       // pixel sizes of the curve bitmaps
         int nBorderWid = 170, nBorderHgt = 170;

         var converter = new BrushConverter(); // colors for bitmaps
         SolidColorBrush scbMatPrimary = (SolidColorBrush)converter.ConvertFrom("#4751b0");

         lCurves.Add(new Curve() { shape = CurveShape.Linear, sDesc = "Linear", 
                                   bmpCurve = GraphDraw.CreateBitmap(CurveShape.Linear, scbMatPrimary, nWid, nHgt, nBorderWid, nBorderHgt) });
         lCurves.Add(new Curve() { shape = CurveShape.ConcaveSmall, sDesc = "Rising 10%", 
                                   bmpCurve = GraphDraw.CreateBitmap(CurveShape.ConcaveSmall, scbMatPrimary, nWid, nHgt, nBorderWid, nBorderHgt) });
         lCurves.Add(new Curve() { shape = CurveShape.ConcaveMed, sDesc = "Rising 20%", 
                                   bmpCurve = GraphDraw.CreateBitmap(CurveShape.ConcaveMed, scbMatPrimary, nWid, nHgt, nBorderWid, nBorderHgt) });
         lCurves.Add(new Curve() { shape = CurveShape.ConcaveBig, sDesc = "Rising 30%", 
                                   bmpCurve = GraphDraw.CreateBitmap(CurveShape.ConcaveBig, scbMatPrimary, nWid, nHgt, nBorderWid, nBorderHgt)});
         lCurves.Add(new Curve() { shape = CurveShape.ConvexSmall, sDesc = "Falling 10%", 
                                   bmpCurve = GraphDraw.CreateBitmap(CurveShape.ConvexSmall, scbMatPrimary, nWid, nHgt, nBorderWid, nBorderHgt ) });
         lCurves.Add(new Curve() { shape = CurveShape.ConvexMed, sDesc = "Falling 20%", 
                                   bmpCurve = GraphDraw.CreateBitmap(CurveShape.ConvexMed, scbMatPrimary, nWid, nHgt, nBorderWid, nBorderHgt) });
         lCurves.Add(new Curve() { shape = CurveShape.ConvexBig, sDesc = "Falling 30%", 
                                   bmpCurve = GraphDraw.CreateBitmap(CurveShape.ConvexBig, scbMatPrimary, nWid, nHgt, nBorderWid, nBorderHgt) });
         lCurves.Add(new Curve() { shape = CurveShape.EasingSmall, sDesc = "Easing 10%",
                                   bmpCurve = GraphDraw.CreateBitmap(CurveShape.EasingSmall, scbMatPrimary, nWid, nHgt, nBorderWid, nBorderHgt) });
         lCurves.Add(new Curve() { shape = CurveShape.EasingMed, sDesc = "Easing 20%", 
                                   bmpCurve = GraphDraw.CreateBitmap(CurveShape.EasingMed, scbMatPrimary, nWid, nHgt, nBorderWid, nBorderHgt) });
         lCurves.Add(new Curve() { shape = CurveShape.EasingBig, sDesc = "Easing 30%", 
                                   bmpCurve = GraphDraw.CreateBitmap(CurveShape.EasingBig, scbMatPrimary, nWid, nHgt, nBorderWid, nBorderHgt) });
         lCurves.Add(new Curve() { shape = CurveShape.FastSmall, sDesc = "Jumping 10%",
                                   bmpCurve = GraphDraw.CreateBitmap(CurveShape.FastSmall, scbMatPrimary, nWid, nHgt, nBorderWid, nBorderHgt) });
         lCurves.Add(new Curve() { shape = CurveShape.FastMed, sDesc = "Jumping 20%", 
                                   bmpCurve = GraphDraw.CreateBitmap(CurveShape.FastMed, scbMatPrimary, nWid, nHgt, nBorderWid, nBorderHgt) });
         lCurves.Add(new Curve() { shape = CurveShape.FastBig, sDesc = "Jumping 30%", 
                                   bmpCurve = GraphDraw.CreateBitmap(CurveShape.FastBig, scbMatPrimary, nWid, nHgt, nBorderWid, nBorderHgt) });
      }

      /// <summary>
      /// x must lie within 0 to 1 or the index throws. Inputs between steps round down with no
      /// interpolation.
      /// </summary>
      public static double y(CurveShape cs, double x)
      {
         return dPoints[(int)cs, (int)(x * 1000)];
      }
   }
}
