using System;
using System.Reflection;

namespace LANRAVEXUtils
{
    public class StringUtils
    {
        /// <summary>
        /// Replaces sOld by sNew in sText again and again until sOld no longer occurs, so "AAAB"
        /// with "AA" to "A" gives "AB".
        /// </summary>
        public static string CompleteRepalce(string sOld, string sNew, ref string sText)
        {
            string sError = "";
            try
            {
                while (sText.Contains(sOld))
                {
                    sText = sText.Replace(sOld, sNew);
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
