using System;
using System.Reflection;

namespace LANRAVEXUtils
{
    public class MathUtils
    {
        /// <summary>
        /// Over one interval of tsInterval (in days), with each curve straight between its two
        /// values: fArea is the area between the pattern's line and zero, fAreaDiff the area
        /// between the pattern's line and the match's line. Where the lines cross, the area is
        /// that of the two triangles, so neither is ever negative.
        /// </summary>
        public static string GetAreaAndDifference(TimeSpan tsInterval,
            float fPattern0, float fPattern1, float fMatch0, float fMatch1,
            ref float fArea, ref float fAreaDiff)
        {
            string sError = "";
            try
            {
                double dDays = tsInterval.TotalDays;
                fArea = (float)GetAbsoluteArea(dDays, fPattern0, fPattern1);
                fAreaDiff = (float)GetAbsoluteArea(dDays, (double)fPattern0 - fMatch0, (double)fPattern1 - fMatch1);
            }
            catch (Exception ex)
            {
                sError = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (sError != "")
            {
                sError = sError + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sError;
        }

        // Area between zero and the straight line from d0 to d1 over dWidth.
        private static double GetAbsoluteArea(double dWidth, double d0, double d1)
        {
            double dAbs0 = Math.Abs(d0);
            double dAbs1 = Math.Abs(d1);
            if (d0 * d1 >= 0)
                return dWidth * (dAbs0 + dAbs1) / 2;
            // The line crosses zero at dAbs0 / (dAbs0 + dAbs1) of the width: two triangles.
            return dWidth * (d0 * d0 + d1 * d1) / (2 * (dAbs0 + dAbs1));
        }
    }
}
