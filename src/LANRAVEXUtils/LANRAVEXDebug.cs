using System;

namespace LANRAVEXUtils
{
    public class LANRAVEXDebug
    {
        /// <summary>
        /// True when the environment variable LANRAVEX_DEBUG is 1.
        /// </summary>
        public static bool IsLANRAVEXDebug()
        {
            return Environment.GetEnvironmentVariable("LANRAVEX_DEBUG") == "1";
        }
    }
}
