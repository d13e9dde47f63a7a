/*
 * Thins a LANRAVEXDataSet by removing one point per pass until a stopping rule holds. It returns
 * an empty string on success or an error message otherwise. InitializeForSSampling and
 * IdentifyFPointsInDisc first seed the shared state: the hash of still-included F points and the
 * largest count of F points in a disc. Each pass then picks a point with
 * GetPointWithShortestDistance, removes it with RemoveAPoint, and refreshes that state with
 * IdentifyLargestRemainingFPointsInDisc. The calls must keep this order, since each works on what
 * the previous one left in the data set and in the ref variables.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using LANRAVEXUtils;
using LANRAVEXLocalization.Properties;

namespace VelvoVio
{
    public class SSamplingUtils
    {
        public static string SmartSampling(LANRAVEXDataSet xDataSet, bool bBasedOnMaxPoint,
            int nMaxPoint, double dEps, int nMaxPointsInDisc)
        {
            string sErrorString = "";
            int nIdxMaxRemainingPoint = -1;
            try
            {
                // Caps the passes at the starting point count plus ten, e.g. 50 points allow 60
                // passes; past that the method returns the formatted resource error instead of
                // looping on.
                int nIterationMaximum = xDataSet.m_dicKeyDataPoint.Count + 10;

                sErrorString = xDataSet.InitializeForSSampling();
                if (sErrorString != "")
                    goto ExitProcedure;

                // With the max-point rule, a set that already has no more than nMaxPoint points is
                // left as initialized and the call succeeds.
                if ((bBasedOnMaxPoint == true) &&
                    (xDataSet.m_dicKeyDataPoint.Count <= nMaxPoint))
                    goto ExitProcedure;

                HashSet<int> hashNumberOfStillIncludedFPoint = new HashSet<int>();
                int nMaxNumberFPointsInDisc = 0;

                sErrorString = xDataSet.IdentifyFPointsInDisc(dEps,
                    ref hashNumberOfStillIncludedFPoint, ref nMaxNumberFPointsInDisc);
                if (sErrorString != "")
                    goto ExitProcedure;

                int nNumberOfRemainingPointsForRoundOne = xDataSet.m_dicKeyDataPoint.Count;
                int nIterationNumber = 0;

                do
                {
                    nIterationNumber += 1;
                    if (nIterationNumber > nIterationMaximum)
                    {
                        sErrorString = string.Format(
                            Resources.MaximumNumberOfIterationsExceeded,
                            nIterationMaximum.ToString());
                        goto ExitProcedure;
                    }

                    // Stop rules: stop once the remaining count is at most nMaxPoint, or in disc
                    // mode once the largest F-point count plus one fits nMaxPointsInDisc, e.g. 4 +
                    // 1 <= 5 stops.
                    if (bBasedOnMaxPoint)
                    {
                        if (nNumberOfRemainingPointsForRoundOne <= nMaxPoint)
                            goto ExitProcedure;
                    }
                    else
                    {
                        if (nMaxNumberFPointsInDisc + 1 <= nMaxPointsInDisc)
                            goto ExitProcedure;
                    }

                    // nIdxMaxRemainingPoint is written here and read by RemoveAPoint right after;
                    // an error from either call leaves the loop before the shared state is
                    // refreshed.
                    sErrorString = xDataSet.GetPointWithShortestDistance(
                        hashNumberOfStillIncludedFPoint,
                        ref nIdxMaxRemainingPoint);
                    if (sErrorString != "")
                        goto ExitProcedure;

                    sErrorString = xDataSet.RemoveAPoint(nIdxMaxRemainingPoint);
                    if (sErrorString != "")
                        goto ExitProcedure;

                    sErrorString = xDataSet.IdentifyLargestRemainingFPointsInDisc(
                        ref nNumberOfRemainingPointsForRoundOne,
                        ref hashNumberOfStillIncludedFPoint, ref nMaxNumberFPointsInDisc);

                    if (sErrorString != "")
                        goto ExitProcedure;
                }
                while (nMaxNumberFPointsInDisc > 0);
            }
            catch (Exception ex)
            {
                // An exception becomes the returned text with its stack trace, so callers check
                // the string rather than catching.
                sErrorString = (ex.Message + "\r\n" + ex.StackTrace);
            }
        ExitProcedure:
            if (sErrorString != "")
            {
                // A non-empty error gets this class and method name appended, so errors passed up
                // through nested calls gather one Routine line per level.
                sErrorString = sErrorString + "\r\nRoutine=" +
                    MethodBase.GetCurrentMethod().ReflectedType.Name +
                    "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sErrorString;
        }
    }
}
