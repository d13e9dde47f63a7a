namespace LANRAVEXUtils
{
    /// <summary>
    /// The pattern's and the match's value at one common time.
    /// </summary>
    public class FloatValuePair
    {
        public float ValuePattern { get; set; }
        public float ValueMatch { get; set; }

        public FloatValuePair(float valuePattern, float valueMatch)
        {
            ValuePattern = valuePattern;
            ValueMatch = valueMatch;
        }
    }
}
