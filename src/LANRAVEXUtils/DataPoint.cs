using System;
using System.Collections.Generic;
using System.Reflection;

namespace LANRAVEXUtils
{
    /// <summary>
    /// A point of a LANRAVEXDataSet: its coordinates, its class, and its distance to each other
    /// point of the data set by that point's key.
    /// </summary>
    public class DataPoint
    {
        #region Data Members
        public List<float> m_lstValue = new List<float>();
        public DataPointTypeEnum m_DataPointType = DataPointTypeEnum.Unclassified;
        public Dictionary<int, float> m_dicFKeyDistance = new Dictionary<int, float>();
        public int CaseID { get; set; }
        public bool ExcludedForSSampling { get; set; }
        #endregion

        #region Classification
        /// <summary>
        /// The disc holds the point itself and every point with d(Pj,Pi) &lt; fEps. The point is a
        /// CorePoint when the disc holds at least nMinPts points, else Noise.
        /// </summary>
        public string IdentifyCorePoint(float fEps, int nMinPts)
        {
            string sMethodResult = "";
            try
            {
                int nPointsInDisc = 1;
                foreach (float fDistance in m_dicFKeyDistance.Values)
                {
                    if (fDistance < fEps)
                        nPointsInDisc++;
                }
                m_DataPointType = nPointsInDisc >= nMinPts ? DataPointTypeEnum.CorePoint : DataPointTypeEnum.Noise;
            }
            catch (Exception e)
            {
                sMethodResult = e.Message + "\r\n" + e.StackTrace;
            }
            if (sMethodResult != "")
            {
                sMethodResult += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sMethodResult;
        }

        /// <summary>
        /// A CorePoint stays one. Any other point is a BorderPoint when a point whose key is in
        /// hsCoreKeys lies closer than fEps, else Noise.
        /// </summary>
        public string IdentifyBorderPoint(float fEps, int nMinPts, HashSet<int> hsCoreKeys)
        {
            string sMethodResult = "";
            try
            {
                if (m_DataPointType != DataPointTypeEnum.CorePoint)
                {
                    m_DataPointType = DataPointTypeEnum.Noise;
                    foreach (var kvpKeyDistance in m_dicFKeyDistance)
                    {
                        if (kvpKeyDistance.Value < fEps && hsCoreKeys.Contains(kvpKeyDistance.Key))
                        {
                            m_DataPointType = DataPointTypeEnum.BorderPoint;
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                sMethodResult = e.Message + "\r\n" + e.StackTrace;
            }
            if (sMethodResult != "")
            {
                sMethodResult += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sMethodResult;
        }
        #endregion
    }
}
