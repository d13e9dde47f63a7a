using System;

namespace LANRAVEXUtils
{
    /// <summary>
    /// One raw sample of a process tag; Qual "G" is good quality.
    /// </summary>
    public class TagRawDataPoint
    {
        public DateTime TimeStamp { get; set; }
        public float TheValue { get; set; }
        public string Qual { get; set; }
    }
}
