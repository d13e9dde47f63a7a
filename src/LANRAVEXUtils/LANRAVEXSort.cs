using System;
using System.Collections.Generic;
using System.Reflection;

namespace LANRAVEXUtils
{
    /// <summary>
    /// Binary searches in an ascending list. Past either end, the index of the nearest end is
    /// given; an empty list is an error.
    /// </summary>
    public class LANRAVEXSort
    {
        /// <summary>
        /// The index of an entry equal to fValue, else of the next greater entry.
        /// </summary>
        public static string BSearchForMatchOrNext(float fValue, List<float> lstValue, out int idxFound)
        {
            string sError = "";
            idxFound = -1;
            try
            {
                sError = BSearch(fValue, lstValue, out int idxSearch);
                if (sError == "")
                    idxFound = idxSearch >= 0 ? idxSearch : Math.Min(~idxSearch, lstValue.Count - 1);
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
        /// The index of an entry equal to fValue, else of the previous smaller entry.
        /// </summary>
        public static string BSearchForMatchOrPrevious(float fValue, List<float> lstValue, out int idxFound)
        {
            string sError = "";
            idxFound = -1;
            try
            {
                sError = BSearch(fValue, lstValue, out int idxSearch);
                if (sError == "")
                    idxFound = idxSearch >= 0 ? idxSearch : Math.Max(~idxSearch - 1, 0);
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

        // The index of an equal entry, else the bitwise complement of the insertion index.
        private static string BSearch(float fValue, List<float> lstValue, out int idxSearch)
        {
            idxSearch = -1;
            if (lstValue.Count == 0)
                return "The list to search is empty.";
            idxSearch = lstValue.BinarySearch(fValue);
            return "";
        }
    }
}
