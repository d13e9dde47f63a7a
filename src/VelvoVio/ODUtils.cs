/*
 * Density-based outlier detection and distance support for a LANRAVEXDataSet. One detector
 * classifies each data point in two passes over the set's key-to-point dictionary. The other loads
 * every point into a k-d tree and reads core and noise lists back from it. The support methods
 * compute Euclidean distances. CalculateDistances caches the pairwise distances on the data set
 * and in each point's per-key distance dictionary, reusing the cache when the data set's check
 * reports it is still valid. Every method returns an empty string on success, or the error text
 * with the routine name added.
 */
using LANRAVEXUtils;
using OblaRia.KDimensionalTree;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelvoVio
{
    /// <summary>
    /// Helpers for density-based outlier detection over a LANRAVEXDataSet.
    /// </summary>
    public class ODUtils
    {
        #region Detections Methods
        /// <summary>
        /// Step1: Classification pass: Identify core points. Ci = Si + noise, Ci = {Pj|d(Pj,Pi)<Eps and |disk| >= minPts}
        /// Step2: Classification pass: Identify border points. Bi = Si - Core Pts
        /// Step3: Classification pass: Identify noise points  Ni = Si - (Bi U Ci)
        /// </summary>
        /// <param name="xLANRAVEXDataSet">Data set whose points are classified</param>
        /// <param name="fEpsilonOD">Radius of the neighbourhood disk</param>
        /// <param name="iNPointsInDiskOD">Minimal number of points in the disk of a core point</param>
        /// <returns>Empty string on success, otherwise the error description</returns>
        public static string DetectOutlier(LANRAVEXDataSet xLANRAVEXDataSet, float fEpsilonOD, int iNPointsInDiskOD)
        {
            string sMethodResult = "";
            try
            {
                // Keys of the points classified as core in the first pass. It must be complete
                // before the border pass starts, because every border decision receives this whole
                // set.
                HashSet<int> hsCorePointsCandidates = new HashSet<int>();
                foreach (var dpPivot in xLANRAVEXDataSet.m_dicKeyDataPoint)
                {
                    sMethodResult = dpPivot.Value.IdentifyCorePoint(fEpsilonOD, iNPointsInDiskOD);
                    if (sMethodResult != "")
                        goto EndOfMethod;
                    if (dpPivot.Value.m_DataPointType == DataPointTypeEnum.CorePoint)
                        hsCorePointsCandidates.Add(dpPivot.Key);
                }
                // The second pass runs only after all points are classified, so a point near a
                // core point that appears later in the dictionary is still seen.
                foreach (var dpBorderPointCandidate in xLANRAVEXDataSet.m_dicKeyDataPoint)
                {
                    sMethodResult = dpBorderPointCandidate.Value.IdentifyBorderPoint(fEpsilonOD, iNPointsInDiskOD, hsCorePointsCandidates);
                    if (sMethodResult != "")
                        goto EndOfMethod;
                }
            }
            catch (Exception e)
            {
                sMethodResult = e.Message + "\r\n" + e.StackTrace;
            }
        EndOfMethod:
            if (sMethodResult != "")
            {
                sMethodResult += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sMethodResult;
        }





        public static string DetectOutlierKdTree(double dEps, int minPts, LANRAVEXDataSet xDataset, out List<DataPoint> corePoints, out List<DataPoint> noisePoints)
        {
            string sMethodResult = "";
            // The output lists are created before any work, so a caller gets empty lists rather
            // than null when building or scanning fails.
            corePoints = new List<DataPoint>();
            noisePoints = new List<DataPoint>();
            try
            {
                KdTree kdTree = new KdTree();
                foreach (var pt in xDataset.m_dicKeyDataPoint.Values)
                {
                    // All points must be in the tree before ScanDataset runs, because the scan
                    // needs the complete set of neighbours.
                    kdTree.InsertNode(pt);
                }
                sMethodResult = kdTree.ScanDataset(dEps, minPts);
                if (sMethodResult.Length > 0)
                {
                    goto EndOfMethod;
                }
                // The lists are read only after a successful scan. A failed scan jumps past them
                // and leaves the empty lists from the start.
                corePoints = kdTree.GetCorePoints();
                noisePoints = kdTree.GetNoise();
            }
            catch (Exception e)
            {
                sMethodResult = e.Message + "\r\n" + e.StackTrace;
            }
            EndOfMethod:
            if (sMethodResult.Length > 0)
            {
                sMethodResult += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sMethodResult;
        }
        #endregion Detections Methods

        #region Support Methods
        public static string GetDistanceBetweenTwoPoints(DataPoint xPointA, DataPoint xPointB, out float fDistance)
        {
            string sMethodResult = "";
            fDistance = 0;
            try
            {
                float fDeltaValue;
                // The loop runs over point A's coordinate count. Extra coordinates in B are
                // ignored, and a shorter B raises an index error that is returned as text. For
                // example, (0, 0) and (3, 4) sum to 9 + 16 = 25, giving 5.
                for (int i = 0; i < xPointA.m_lstValue.Count; i++)
                {
                    fDeltaValue = xPointA.m_lstValue[i] - xPointB.m_lstValue[i];
                    fDistance += fDeltaValue * fDeltaValue;
                }
                fDistance = (float)Math.Sqrt(fDistance);
            }
            catch (Exception e)
            {
                sMethodResult = e.Message + "\r\n" + e.StackTrace;
            }
            if (sMethodResult != "")
            {
                sMethodResult += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sMethodResult;
        }//GetDistanceBetweenTwoPoints()

        /// <summary>
        /// Fills lstDistance with one Euclidean distance per unordered pair of points and records
        /// each distance on both points. It then marks the data set as calculated and stores the
        /// list, dEps and minPts on it.
        /// </summary>
        public static string CalculateDistances(LANRAVEXDataSet xDataSet, double dEps, int minPts, ref List<double> lstDistance)
        {
            string sMethodResult = "";
            try
            {
                bool bCalculate = false;
                sMethodResult = xDataSet.CheckCalculateDistances(dEps, minPts, ref bCalculate);
                if (sMethodResult.Length > 0)
                {
                    goto EndOfMethod;
                }
                // When the data set reports no recalculation is needed, the caller's list
                // reference is replaced by the cached list rather than appended to.
                if (bCalculate == false)
                {
                    lstDistance = xDataSet.m_lstDistances;
                    goto EndOfMethod;
                }
                // Remembers both orderings of each pair, so n points produce n(n - 1) / 2
                // distances. Three points give 3.
                HashSet<string> hsComparedPairs = new HashSet<string>();
                float fDistance;
                string sKey = "";
                string sReversedKey = "";
                foreach (var pivotDp in xDataSet.m_dicKeyDataPoint)
                {
                    //I could use inner loop considering (i !=j) but still i need to calculate for j according to its i index so the number of
                    //calculaions remins the same. Therefore, the solution I had to go is to do a key index mapping and to populate both i and j with thse key mapping
                    foreach (var dp in xDataSet.m_dicKeyDataPoint)
                    {
                        if (pivotDp.Key == dp.Key)
                            continue;
                        // The tab separator keeps composite keys unambiguous. Keys 1 and 23 give
                        // "1\t23", which cannot equal "12\t3".
                        sKey = pivotDp.Key + "\t" + dp.Key;
                        sReversedKey = dp.Key + "\t" + pivotDp.Key;
                        if (hsComparedPairs.Contains(sKey) || hsComparedPairs.Contains(sReversedKey))
                        {
                            continue;
                        }
                        hsComparedPairs.Add(sKey);
                        hsComparedPairs.Add(sReversedKey);
                        sMethodResult = GetDistanceBetweenTwoPoints(pivotDp.Value, dp.Value, out fDistance);
                        if (sMethodResult != "")
                            goto EndOfMethod;
                        // Distances are appended to whatever the caller's list already holds, so
                        // the list must be non-null on entry.
                        lstDistance.Add(fDistance);

                        // ContainsKey keeps any distance already stored for the key rather than
                        // replacing it. Each of the two points gets the same value under the
                        // other's key.
                        if (!pivotDp.Value.m_dicFKeyDistance.ContainsKey(dp.Key))
                            pivotDp.Value.m_dicFKeyDistance.Add(dp.Key, fDistance);
                        if (!dp.Value.m_dicFKeyDistance.ContainsKey(pivotDp.Key))
                            dp.Value.m_dicFKeyDistance.Add(pivotDp.Key, fDistance);
                    }//for (j)
                }//for (i)
                xDataSet.CalculatedDistance = true;
                // The data set keeps the same list object the caller passed in, not a copy.
                xDataSet.m_lstDistances = lstDistance;
                xDataSet.m_dEps = dEps;
                xDataSet.m_minPts = minPts;
            }
            catch (Exception e)
            {
                sMethodResult = e.Message + "\r\n" + e.StackTrace;
            }
        EndOfMethod:
            if (sMethodResult.Length > 0)
            {
                sMethodResult += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sMethodResult;
        }//CalculateDistances()
        #endregion Support Methods
    }//class ODUtils
}
