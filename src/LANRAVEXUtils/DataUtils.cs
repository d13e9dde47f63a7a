using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace LANRAVEXUtils
{
    public class DataUtils
    {
        /// <summary>
        /// Gives one output per input, in order. First the noise: a value that differs from the
        /// last value kept by no more than fAbsoluteTolerance + fRelativeTolerance x |last value
        /// kept| takes the last value kept; any other value is kept. Then the filtered values are
        /// scaled to 0..1 by (v - min) / (max - min), unless max - min is below
        /// fNormalizationThreshold. With bParallelActive the scaling runs in Parallel.For.
        /// </summary>
        public static string NormalizedTagValue(List<float> lstValue, bool bParallelActive,
            float fNormalizationThreshold, float fAbsoluteTolerance, float fRelativeTolerance,
            out List<float> lstNormalizedValue)
        {
            string sErrorString = "";
            lstNormalizedValue = new List<float>();
            try
            {
                if (lstValue.Count == 0)
                    goto ExitProcedure;

                float[] aryValue = new float[lstValue.Count];
                float fLastKept = lstValue[0];
                float fMin = float.MaxValue;
                float fMax = float.MinValue;
                for (int i = 0; i < lstValue.Count; i++)
                {
                    if (Math.Abs(lstValue[i] - fLastKept) > fAbsoluteTolerance + fRelativeTolerance * Math.Abs(fLastKept))
                        fLastKept = lstValue[i];
                    aryValue[i] = fLastKept;
                    fMin = Math.Min(fMin, fLastKept);
                    fMax = Math.Max(fMax, fLastKept);
                }

                float fRange = fMax - fMin;
                if (fRange >= fNormalizationThreshold)
                {
                    Action<int> ScaleValue = i => aryValue[i] = (aryValue[i] - fMin) / fRange;
                    if (bParallelActive)
                        Parallel.For(0, aryValue.Length, ScaleValue);
                    else
                        for (int i = 0; i < aryValue.Length; i++)
                            ScaleValue(i);
                }
                lstNormalizedValue.AddRange(aryValue);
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
