/*
 * Writes a list of floats as text, one value per line, and returns any exception as an error
 * string with the routine's name appended.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace LANRAVEXUtils
{
    public class ArrayUtils
    {
        /// <summary>
        /// The values one to a line, in the invariant culture.
        /// </summary>
        public static string FloatListToFilecontent(List<float> lstValue, out string sContent)
        {
            string sError = "";
            sContent = "";
            try
            {
                StringBuilder sbContent = new StringBuilder();
                foreach (float fValue in lstValue)
                {
                    // The invariant culture keeps the decimal point a period on every machine, and
                    // an empty list gives empty content.
                    sbContent.AppendLine(fValue.ToString(CultureInfo.InvariantCulture));
                }
                sContent = sbContent.ToString();
            }
            catch (Exception ex)
            {
                // A null list throws in the loop and comes back as this message.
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
