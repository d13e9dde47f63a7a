/*
 * Turns a tag's raw time series into three results: normalized values, a fitted line per point
 * (slope K and intercept B against OLE Automation dates), and one character per point.
 * FilterNoiseForATag marks points good or bad by quality and normalizes the good values through
 * DataUtils. It then calls LinearIntrapolation, which walks the series recursively, growing
 * least-squares windows through LinearRegression until a fit breaks its tolerances, and writes the
 * last accepted line into the shared K and B lists. The distinct slopes of good points set the
 * range of an AnchorSlope that maps each good point's slope to a character.
 * SmartSamplingForOneDimension separately builds a one-value data set and thins it with
 * SSamplingUtils.SmartSampling.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using LANRAVEXUtils;

namespace VelvoVio
{
    public class TimeSeriesUtils
    {
        public static string FilterNoiseForATag(
            string sTagName,
            float fNormalizationThreshold,
            float fAbsoluteTolerance, float fRelativeTolerance,
            bool bParallelActive, double dLinearizationTolSQ, double dSinglePointTol,
            List<TagRawDataPoint> lstRawValue,
            out List<float> lstNormalizedRawValue, out List<DateTime> lstTimestamp, out List<short> lstQual,
            out List<float> lstK, out List<float> lstB, out List<char> lstChar)
        {
            string sErrorString = "";

            // The outputs are created before the try, so a caller gets non-null, possibly partly
            // filled lists even when an error string is returned.
            lstNormalizedRawValue = new List<float>();
            lstTimestamp = new List<DateTime>();
            lstQual = new List<short>();
            lstK = new List<float>();
            lstB = new List<float>();
            lstChar = new List<char>();

            try
            {
                // Maps a raw index to its position among the good values only; e.g. qualities G,
                // B, G give {0→0, 2→1}, used below to put normalized values back in raw order.
                Dictionary<int, int> dicFreshToRaw = new Dictionary<int, int>();

                List<float> lstFreshValue = new List<float>();
                List<double> lstTimeInDouble = new List<double>();
                for (int i = 0; i < lstRawValue.Count; i++)
                {
                    // Only quality "G" counts as good (0); any other quality becomes bad (1).
                    // Timestamps are kept for every point, so all lists stay index-aligned with
                    // lstRawValue.
                    if (lstRawValue[i].Qual == "G")
                    {
                        lstQual.Add(0);
                        dicFreshToRaw.Add(i, lstFreshValue.Count);
                        lstFreshValue.Add(lstRawValue[i].TheValue);
                    }
                    else
                        lstQual.Add(1);
                    lstTimestamp.Add(lstRawValue[i].TimeStamp);
                    lstTimeInDouble.Add(lstRawValue[i].TimeStamp.ToOADate());
                }

                // Only good values are normalized; bad indices later keep their raw value in
                // lstNormalizedRawValue.
                sErrorString = DataUtils.NormalizedTagValue(lstFreshValue,
                    bParallelActive, fNormalizationThreshold, fAbsoluteTolerance, fRelativeTolerance,
                    out List<float> lstNormalizedFreshValue);
                if (sErrorString != "")
                    goto ExitProcedure;

                for (int i = 0; i < lstRawValue.Count; i++)
                {
                    // K and B start as 1e+35f for every point; LinearIntrapolation overwrites the
                    // entries it fits, and bad points are skipped when slopes are read below.
                    lstK.Add(1e+35f);
                    lstB.Add(1e+35f);
                    if (lstQual[i] == 0)
                        lstNormalizedRawValue.Add(lstNormalizedFreshValue[dicFreshToRaw[i]]);
                    else
                        lstNormalizedRawValue.Add(lstRawValue[i].TheValue);
                }


                if (LANRAVEXDebug.IsLANRAVEXDebug() == true)
                {
                    sErrorString = ArrayUtils.FloatListToFilecontent(lstNormalizedRawValue,
                        out string sDebugContent);
                    if (sErrorString != "")
                        goto ExitProcedure;
                }

                // Fitting starts at index 0 as a new section, so the first good point gets slope 0
                // and an intercept equal to its value.
                int nNextIdxForSearch = 0;
                sErrorString = LinearIntrapolation(true, sTagName,
                    dLinearizationTolSQ, dSinglePointTol,
                    ref nNextIdxForSearch, lstTimestamp, lstTimeInDouble,
                    lstNormalizedRawValue, lstQual,
                    ref lstK, ref lstB);
                if (sErrorString != "")
                    goto ExitProcedure;

                if (LANRAVEXDebug.IsLANRAVEXDebug() == true)
                {
                    sErrorString = ArrayUtils.FloatListToFilecontent(lstK,
                        out string sDebugContentKList);
                    if (sErrorString != "")
                        goto ExitProcedure;

                    sErrorString = ArrayUtils.FloatListToFilecontent(lstB,
                        out string sDebugContentBList);
                    if (sErrorString != "")
                        goto ExitProcedure;
                }

                // Collects each distinct slope of a good point once and sorts them, so the first
                // and last entries are the smallest and largest slope handed to AnchorSlope. If no
                // point is good the list is empty, and indexing it throws, which the catch turns
                // into an error string.
                List<float> lstBaseValueForFindingKWeight = new List<float>();
                HashSet<float> hashSetBaseValueForFindingKWeight = new HashSet<float>();
                for (int i = 0; i < lstK.Count; i++)
                {
                    if (lstQual[i] != 1 && !hashSetBaseValueForFindingKWeight.Contains(lstK[i]))
                    {
                        hashSetBaseValueForFindingKWeight.Add(lstK[i]);
                        lstBaseValueForFindingKWeight.Add(lstK[i]);
                    }
                }
                lstBaseValueForFindingKWeight.Sort();

                AnchorSlope xAnchorSlope = new AnchorSlope(lstBaseValueForFindingKWeight[0],
                    lstBaseValueForFindingKWeight[lstBaseValueForFindingKWeight.Count - 1]);
                sErrorString = xAnchorSlope.Setup();
                if (sErrorString != "")
                    goto ExitProcedure;

                for (int i = 0; i < lstK.Count; i++)
                {
                    // Good points get a character from their slope and bad points get '0', keeping
                    // lstChar the same length as lstRawValue.
                    char ch;
                    if (lstQual[i] == 0)
                    {
                        sErrorString = xAnchorSlope.GetCharBySlope(sTagName,
                            i, lstK[i], out ch);
                        if (sErrorString != "")
                            goto ExitProcedure;
                    }
                    else
                        ch = '0';

                    lstChar.Add(ch);
                }
            }
            catch (Exception ex)
            {
                sErrorString = (ex.Message + "\r\n" + ex.StackTrace);
            }
        ExitProcedure:
            if (sErrorString != "")
            {
                sErrorString = sErrorString + "\r\nRoutine=" +
                    MethodBase.GetCurrentMethod().ReflectedType.Name +
                    "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sErrorString;
        }




        /// <summary>
        /// Recursively gives lines to runs of good points from idxNext on. idxNext is shared state:
        /// each call leaves it at the first point not yet given a line, and the next call continues
        /// from there. lstK and lstB must be at least as long as lstValue, because they are written
        /// by index.
        /// </summary>
        public static string LinearIntrapolation(bool bIsNewSection,
            string sTagName,
            double dLinearizationTolSQ, double dSinglePointTol,
            ref int idxNext, List<DateTime> lstTimestamp,
            List<double> lstTimeInDouble, List<float> lstValue, List<short> lstQual,
            ref List<float> lstK, ref List<float> lstB)
        {
            string sErrorString = "";

            double dK;
            double dB;
            double dSinglePointErr;
            double dLinearErr;

            int nListCnt;

            bool bIsValidFit = false;
            bool bHasBadPointInBetweenForTest = false;

            try
            {
                nListCnt = lstTimestamp.Count;

                // A new section skips bad points to the first good one, which anchors the section
                // with K = 0 and B = its value, and moves idxNext past it.
                if (bIsNewSection == true)
                {
                    do
                    {
                        if (lstQual[idxNext] == 0)
                        {
                            lstK[idxNext] = 0f;
                            lstB[idxNext] = lstValue[idxNext];
                            idxNext += 1;
                            break;
                        }
                        idxNext += 1;
                    }
                    while (idxNext < lstValue.Count);
                    // A section whose first good point is the last point leaves no pair to fit.
                    if (idxNext >= lstValue.Count)
                        goto ExitProcedure;
                }

                // A bad point right after the anchor cannot pair with it, so it is skipped and the
                // search restarts as a new section from the following index.
                if (lstQual[idxNext] == 1)
                {
                    idxNext = idxNext + 1;
                    if (idxNext == lstValue.Count)
                        goto ExitProcedure;
                    sErrorString = LinearIntrapolation(true, sTagName,
                        dLinearizationTolSQ, dSinglePointTol,
                        ref idxNext, lstTimestamp, lstTimeInDouble,
                        lstValue, lstQual, ref lstK, ref lstB);
                    if (sErrorString != "")
                        goto ExitProcedure;
                    goto ExitProcedure;
                }

                // Two-point line from the previous point to this one, with time in days; e.g.
                // values 1 and 3 at 0.0 and 0.5 give K = 4 and B = 3 − 4·0.5 = 1. It is the
                // fallback line if even the first regression window fails.
                dK = (lstValue[idxNext] - lstValue[idxNext - 1]) /
                    (float)(lstTimeInDouble[idxNext] - lstTimeInDouble[idxNext - 1]);
                dB = (float)(lstValue[idxNext] - dK * lstTimeInDouble[idxNext]);

                // With only the last point left there is no window to grow, so the two-point line
                // is stored and idxNext moves past the end.
                if (idxNext == nListCnt - 1)
                {
                    lstK[idxNext] = (float)dK;
                    lstB[idxNext] = (float)dB;
                    idxNext += 1;
                    goto ExitProcedure;
                }

                double dPreK = dK;
                double dPreB = dB;

                List<double> lstLocalValue = new List<double>();
                List<double> lstLocalTime = new List<double>();

                // Each pass fits points idxNext−1 through i+1, so the window gains one point per
                // pass. dK and dB are reset to the last accepted line first because
                // LinearRegression overwrites them even on a failed fit.
                for (int i = idxNext; i < lstTimestamp.Count; i++)
                {
                    dK = dPreK;
                    dB = dPreB;
        
                    lstLocalTime.Clear();
                    lstLocalValue.Clear();
                    bHasBadPointInBetweenForTest = false;
                    for (int j = idxNext - 1; j <= i + 1; j++)
                    {
                        // Try to connect all points only used good points
                        // If there are bad points in between, we have to fill the bad points
                        // against the Good point caculated by other good points before or after this point
                        if (lstQual[j] == 1)
                        {
                            bHasBadPointInBetweenForTest = true;
                            break;
                        }

                        lstLocalTime.Add(lstTimeInDouble[j]);
                        lstLocalValue.Add(lstValue[j]);
                    }

                    // A window containing a bad point is never fitted and counts as a failed fit.
                    bIsValidFit = false;
                    if (bHasBadPointInBetweenForTest == false)
                    {
                        sErrorString = LinearRegression(lstLocalValue, lstLocalTime,
                            dLinearizationTolSQ, dSinglePointTol,
                            ref dK, ref dB, out dLinearErr, out dSinglePointErr, out bIsValidFit);
                        if (sErrorString != "")
                            goto ExitProcedure;
                    }

                    if (bIsValidFit == true)
                    {
                        dPreK = dK;
                        dPreB = dB;
                        // When the window reaches the final point, the rest of the series takes
                        // this line and idxNext becomes the list count, which ends the recursion.
                        if (i == nListCnt - 2)
                        {
                            for (int j = idxNext; j <= i + 1; j++)
                            {
                                lstK[j] = (float)dK;
                                lstB[j] = (float)dB;
                            }

                            idxNext = nListCnt;
                            goto ExitProcedure;
                        }
                    }
                    else
                    {
                        // On failure, points idxNext through i keep the last accepted line and
                        // point i+1 becomes the next start. The call below treats it as a new
                        // section only if a bad point caused the failure; otherwise it continues
                        // with a two-point line from i.
                        for (int j = idxNext; j <= i; j++)
                        {
                            lstK[j] = (float)dPreK;
                            lstB[j] = (float)dPreB;
                        }
                        idxNext = i + 1;
                        break;
                    }
                }
                // In case if there is one or more good points 
                // not connected to the previous Regression Line
                // A new linear regression for those points has to be identified
                sErrorString = LinearIntrapolation(
                    bHasBadPointInBetweenForTest, sTagName,
                    dLinearizationTolSQ, dSinglePointTol,
                    ref idxNext, lstTimestamp, lstTimeInDouble, lstValue, lstQual,
                    ref lstK, ref lstB);
                if (sErrorString != "")
                    goto ExitProcedure;
            }
            catch (Exception ex)
            {
                sErrorString = (ex.Message + "\r\n" + ex.StackTrace);
            }
        ExitProcedure:
            if (sErrorString != "")
            {
                sErrorString = sErrorString + "\r\nRoutine=" +
                    MethodBase.GetCurrentMethod().ReflectedType.Name +
                    "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sErrorString;
        }




        /// <summary>
        /// Least-squares fit of lstY against lstX that also judges the fit; lstX and lstY must have
        /// the same length. The incoming dK and dB are replaced. bFitSuccessfully is true only when
        /// the mean squared residual is within dLinearizationTolSQ and no single squared residual
        /// exceeds the per-point limit.
        /// </summary>
        public static string LinearRegression(List<double> lstY, List<double> lstX,
            double dLinearizationTolSQ, double dSinglePointTol,
            ref double dK, ref double dB,
            out double dLinearErr, out double dSinglePointErr, out bool bFitSuccessfully)
        {
            string sErrorString = "";

            dLinearErr = 0;
            dSinglePointErr = 0;
            bFitSuccessfully = false;

            try
            {
                int nCount = lstY.Count;
                double sumxx = 0.0;
                double dCount = nCount;
                double sumyy = 0.0;
                double sumxy = 0.0;
                double sumx = 0.0;
                double sumy = 0.0;
                for (int i = 0; i < lstX.Count; i++)
                {
                    sumxx += (lstX[i] * lstX[i]);
                    sumyy += (lstY[i] * lstY[i]);
                    sumx += lstX[i];
                    sumxy += lstX[i] * lstY[i];
                    sumy += lstY[i];
                }
                // The sums are doubled and the formula carries matching factors, so it reduces to
                // the usual slope (nΣxy − ΣxΣy)/(nΣx² − (Σx)²) and intercept mean(y) − K·mean(x).
                // For (0,1), (1,3), (2,5): n=3, Σx=3, Σy=9, Σxy=13, Σx²=5, so K = (39−27)/(15−9) =
                // 2 and B = 3 − 2·1 = 1.
                sumx *= 2;
                sumxy *= 2;
                sumy *= 2;

                dK = ((2 * dCount * sumxy) - (sumx * sumy)) / (4 * sumxx * dCount - sumx * sumx);
                dB = (sumy - sumx * dK) / 2 / dCount;

                // Squared residuals are kept per point for the single-point test; their mean is
                // compared with dLinearizationTolSQ, which is therefore a squared tolerance.
                dLinearErr = 0;
                List<double> lstTempDistanceSQ = new List<double>();
                double dFit;
                for (int i = 0; i < lstX.Count; i++)
                {
                    dFit = dK * lstX[i] + dB - lstY[i];
                    dFit *= dFit;
                    lstTempDistanceSQ.Add(dFit);
                    dLinearErr += dFit;
                }

                dLinearErr /= nCount;
                double dRootMeanSquareErr = Math.Sqrt(dLinearErr);


                // A failed mean test returns before clamping, leaving dK and dB as the raw fit.
                if (dLinearErr > dLinearizationTolSQ)
                {
                    bFitSuccessfully = false;
                    goto ExitProcedure;
                }

                bool bHasSuccessFitFlag = true;
                // The root times itself is the mean squared error again, so the limit is
                // dSinglePointTol² times the mean squared error. For example, with a tolerance of
                // 3 and a mean squared error of 0.04, the limit is 0.36.
                double dSinglePointDistLimitSQ = dSinglePointTol * dSinglePointTol * dRootMeanSquareErr * dRootMeanSquareErr;
                for (int i = 0; i < lstX.Count; i++)
                {
                    if (lstTempDistanceSQ[i] > dSinglePointDistLimitSQ)
                    {
                        bHasSuccessFitFlag = false;
                        break;
                    }
                }

                bFitSuccessfully = bHasSuccessFitFlag;
                // Clamping happens only after the tolerance checks, so the checks use the
                // unclamped slope. The clamped line still passes through the mean point.
                dK = Math.Min(dK, 600.0);
                dK = Math.Max(dK, -600.0);
                dB = (sumy - sumx * dK) / 2 / dCount;
            }
            catch (Exception ex)
            {
                sErrorString = (ex.Message + "\r\n" + ex.StackTrace);
            }
        ExitProcedure:
            if (sErrorString != "")
            {
                sErrorString = sErrorString + "\r\nRoutine=" +
                    MethodBase.GetCurrentMethod().ReflectedType.Name +
                    "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sErrorString;
        }


        /// <summary>
        /// Treats each value as a one-dimensional point, runs SmartSampling on the set, and returns
        /// the indices of the kept points in ascending order; the indices refer to lstValue.
        /// </summary>
        public static string SmartSamplingForOneDimension(List<float> lstValue, out List<int> lstIncludedIdx)
        {
            string sErrorString = "";

            lstIncludedIdx = new List<int>();
            try
            {
                // Each value becomes a DataPoint keyed by its index and with CaseID set to that
                // index, under a single dimension named "Dummy".
                LANRAVEXDataSet xDataSet = new LANRAVEXDataSet();
                xDataSet.m_lstName.Add("Dummy");

                DataPoint xPt;
                for (int i = 0; i < lstValue.Count; i++)
                {
                    xPt = new DataPoint();
                    xPt.m_lstValue.Add(lstValue[i]);
                    xPt.CaseID = i;
                    xDataSet.m_dicKeyDataPoint.Add(i, xPt);
                }

                sErrorString = xDataSet.SetPIDXList();
                if (sErrorString != "")
                    goto ExitProcedure;


                int nNumberOfPoints = xDataSet.m_dicKeyDataPoint.Count;
                float fDistance;
                // Fills every point's distance table with the squared difference to every other
                // point, e.g. values 2 and 5 give 9 both ways; that is n·(n−1) entries, so the
                // cost grows with the square of the list length.
                for (int i = 0; i < nNumberOfPoints; i++)
                {
                    for (int j = 0; j < nNumberOfPoints; j++)
                    {
                        if (j != i)
                        {
                            fDistance = xDataSet.m_dicKeyDataPoint[i].m_lstValue[0] -
                                xDataSet.m_dicKeyDataPoint[j].m_lstValue[0];
                            xDataSet.m_dicKeyDataPoint[i].m_dicFKeyDistance.Add(
                                j, fDistance * fDistance);
                        }
                    }
                }

                // Uses the max-point rule with a limit of 26. With bBasedOnMaxPoint true the loop
                // never checks the disc limit, and dEps only goes to IdentifyFPointsInDisc.
                sErrorString = SSamplingUtils.SmartSampling(xDataSet,
                    true, 26, 1e+35, 9999000);
                if (sErrorString != "")
                    goto ExitProcedure;

                // Indices still not flagged ExcludedForSSampling after sampling are returned.
                for (int i = 0; i < nNumberOfPoints; i++)
                {
                    if (xDataSet.m_dicKeyDataPoint[i].ExcludedForSSampling == false)
                        lstIncludedIdx.Add(i);
                }
            }
            catch (Exception ex)
            {
                sErrorString = (ex.Message + "\r\n" + ex.StackTrace);
            }

        ExitProcedure:
            if (sErrorString != "")
            {
                sErrorString = sErrorString + "\r\nRoutine=" +
                    MethodBase.GetCurrentMethod().ReflectedType.Name +
                    "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sErrorString;
        }
    }
}
