using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace LANRAVEXUtils
{
    /// <summary>
    /// Points by key, the names of their dimensions, the distance cache that
    /// ODUtils.CalculateDistances writes, and the state of a smart sampling run.
    /// </summary>
    public class LANRAVEXDataSet
    {
        #region Data Members
        public Dictionary<int, DataPoint> m_dicKeyDataPoint = new Dictionary<int, DataPoint>();
        public List<string> m_lstName = new List<string>();

        public List<double> m_lstDistances = new List<double>();
        public double m_dEps;
        public int m_minPts;
        public bool CalculatedDistance { get; set; }

        // Ascending keys of all points, walked by the sampling members.
        private List<int> m_lstPIDX = new List<int>();
        // The disc radius of the running smart sampling.
        private double m_dEpsForSSampling;
        #endregion

        #region Distances
        /// <summary>
        /// bCalculate is false when the distances were calculated already for the same dEps and
        /// nMinPts, true otherwise.
        /// </summary>
        public string CheckCalculateDistances(double dEps, int nMinPts, ref bool bCalculate)
        {
            bCalculate = !(CalculatedDistance && m_dEps == dEps && m_minPts == nMinPts);
            return "";
        }
        #endregion

        #region Smart Sampling
        public string SetPIDXList()
        {
            string sErrorString = "";
            try
            {
                m_lstPIDX = m_dicKeyDataPoint.Keys.OrderBy(nKey => nKey).ToList();
            }
            catch (Exception ex)
            {
                sErrorString = ex.Message + "\r\n" + ex.StackTrace;
            }
            return AddRoutine(sErrorString, MethodBase.GetCurrentMethod());
        }

        /// <summary>
        /// Includes every point again and rebuilds the key list.
        /// </summary>
        public string InitializeForSSampling()
        {
            string sErrorString = "";
            try
            {
                foreach (DataPoint xPt in m_dicKeyDataPoint.Values)
                {
                    xPt.ExcludedForSSampling = false;
                }
                sErrorString = SetPIDXList();
            }
            catch (Exception ex)
            {
                sErrorString = ex.Message + "\r\n" + ex.StackTrace;
            }
            return AddRoutine(sErrorString, MethodBase.GetCurrentMethod());
        }

        /// <summary>
        /// hsIncluded gets the keys of the points still included; nMaxInDisc the largest number
        /// of other included points within dEps (distance &lt;= dEps) of any one included point.
        /// dEps is kept for IdentifyLargestRemainingFPointsInDisc.
        /// </summary>
        public string IdentifyFPointsInDisc(double dEps, ref HashSet<int> hsIncluded, ref int nMaxInDisc)
        {
            string sErrorString = "";
            try
            {
                m_dEpsForSSampling = dEps;
                hsIncluded = new HashSet<int>(m_lstPIDX.Where(nKey => !m_dicKeyDataPoint[nKey].ExcludedForSSampling));
                nMaxInDisc = 0;
                foreach (int nKey in hsIncluded)
                {
                    int nInDisc = 0;
                    foreach (var kvpKeyDistance in m_dicKeyDataPoint[nKey].m_dicFKeyDistance)
                    {
                        if (kvpKeyDistance.Value <= dEps && hsIncluded.Contains(kvpKeyDistance.Key))
                            nInDisc++;
                    }
                    nMaxInDisc = Math.Max(nMaxInDisc, nInDisc);
                }
            }
            catch (Exception ex)
            {
                sErrorString = ex.Message + "\r\n" + ex.StackTrace;
            }
            return AddRoutine(sErrorString, MethodBase.GetCurrentMethod());
        }

        /// <summary>
        /// The key of the included point whose nearest other included point is nearest of all; on
        /// a tie, the lower key.
        /// </summary>
        public string GetPointWithShortestDistance(HashSet<int> hsIncluded, ref int nKey)
        {
            string sErrorString = "";
            try
            {
                float fShortest = float.MaxValue;
                foreach (int nPivotKey in m_lstPIDX.Where(hsIncluded.Contains))
                {
                    foreach (var kvpKeyDistance in m_dicKeyDataPoint[nPivotKey].m_dicFKeyDistance)
                    {
                        if (kvpKeyDistance.Value < fShortest && hsIncluded.Contains(kvpKeyDistance.Key))
                        {
                            fShortest = kvpKeyDistance.Value;
                            nKey = nPivotKey;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                sErrorString = ex.Message + "\r\n" + ex.StackTrace;
            }
            return AddRoutine(sErrorString, MethodBase.GetCurrentMethod());
        }

        /// <summary>
        /// Marks the point excluded; it stays in m_dicKeyDataPoint.
        /// </summary>
        public string RemoveAPoint(int nKey)
        {
            string sErrorString = "";
            try
            {
                m_dicKeyDataPoint[nKey].ExcludedForSSampling = true;
            }
            catch (Exception ex)
            {
                sErrorString = ex.Message + "\r\n" + ex.StackTrace;
            }
            return AddRoutine(sErrorString, MethodBase.GetCurrentMethod());
        }

        /// <summary>
        /// IdentifyFPointsInDisc over the points still included, with the kept dEps; nRemaining is
        /// how many are still included.
        /// </summary>
        public string IdentifyLargestRemainingFPointsInDisc(ref int nRemaining, ref HashSet<int> hsIncluded, ref int nMaxInDisc)
        {
            string sErrorString = IdentifyFPointsInDisc(m_dEpsForSSampling, ref hsIncluded, ref nMaxInDisc);
            nRemaining = hsIncluded.Count;
            return AddRoutine(sErrorString, MethodBase.GetCurrentMethod());
        }
        #endregion

        private static string AddRoutine(string sErrorString, MethodBase xMethod)
        {
            if (sErrorString != "")
            {
                sErrorString = sErrorString + "\r\nRoutine=" + xMethod.ReflectedType.Name + "." + xMethod.ToString();
            }
            return sErrorString;
        }
    }
}
