using System;
using System.Collections.Generic;
using System.Reflection;

namespace LANRAVEXUtils
{
    public class NumericalUtils
    {
        // Marks a value that one side has no sample for.
        public const float m_fMissingValue = 1e35f;

        /// <summary>
        /// Fills the missing values of each side separately: a missing value becomes the
        /// straight-line interpolation in time between the nearest known values before and after
        /// it; before the first or after the last known value it takes the nearest known value.
        /// </summary>
        public static string CalculateMissingValues(List<DateTime> lstTime, List<FloatValuePair> lstValuePair)
        {
            string sError = "";
            try
            {
                List<float> lstPattern = new List<float>();
                List<float> lstMatch = new List<float>();
                foreach (FloatValuePair xPair in lstValuePair)
                {
                    lstPattern.Add(xPair.ValuePattern);
                    lstMatch.Add(xPair.ValueMatch);
                }
                FillMissingValues(lstTime, lstPattern);
                FillMissingValues(lstTime, lstMatch);
                for (int i = 0; i < lstValuePair.Count; i++)
                {
                    lstValuePair[i].ValuePattern = lstPattern[i];
                    lstValuePair[i].ValueMatch = lstMatch[i];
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

        private static void FillMissingValues(List<DateTime> lstTime, List<float> lstValue)
        {
            int idxPrevious = -1;
            for (int i = 0; i < lstValue.Count; i++)
            {
                if (lstValue[i] != m_fMissingValue)
                {
                    idxPrevious = i;
                    continue;
                }
                // Values filled before i are not known values, so the search for the next one
                // starts after i and idxPrevious only moves on known values.
                int idxNext = lstValue.FindIndex(i + 1, fValue => fValue != m_fMissingValue);
                if (idxPrevious < 0 && idxNext < 0)
                    return;
                if (idxPrevious < 0)
                    lstValue[i] = lstValue[idxNext];
                else if (idxNext < 0)
                    lstValue[i] = lstValue[idxPrevious];
                else
                {
                    double dRatio = (lstTime[i] - lstTime[idxPrevious]).TotalDays / (lstTime[idxNext] - lstTime[idxPrevious]).TotalDays;
                    lstValue[i] = (float)(lstValue[idxPrevious] + dRatio * (lstValue[idxNext] - lstValue[idxPrevious]));
                }
            }
        }
    }
}
