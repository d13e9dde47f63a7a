using System;
using System.Collections.Generic;
using System.Reflection;

namespace LANRAVEXUtils
{
    public class LANRAVEXTime
    {
        /// <summary>
        /// Binary search in an ascending list. Found: bFound is true and idx its index. Not found:
        /// bFound is false and idx the index at which Insert keeps the list ascending.
        /// </summary>
        public static string BSearchForMatch(List<DateTime> lstTime, DateTime dtToFind, ref bool bFound, ref int idx)
        {
            string sError = "";
            try
            {
                int idxSearch = lstTime.BinarySearch(dtToFind);
                bFound = idxSearch >= 0;
                idx = bFound ? idxSearch : ~idxSearch;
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

        /// <summary>
        /// The earliest and the latest time in any of the lists.
        /// </summary>
        public static string GetCombinedStartEndTime(List<List<DateTime>> lstTimeList, out DateTime dtStart, out DateTime dtEnd)
        {
            string sError = "";
            dtStart = DateTime.MaxValue;
            dtEnd = DateTime.MinValue;
            try
            {
                foreach (List<DateTime> lstTime in lstTimeList)
                {
                    foreach (DateTime dt in lstTime)
                    {
                        if (dt < dtStart)
                            dtStart = dt;
                        if (dt > dtEnd)
                            dtEnd = dt;
                    }
                }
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
    }
}
