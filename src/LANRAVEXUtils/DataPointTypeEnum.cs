namespace LANRAVEXUtils
{
    /// <summary>
    /// Class of a point in a density-based classification; a new point is Unclassified.
    /// </summary>
    public enum DataPointTypeEnum
    {
        Unclassified,
        CorePoint,
        BorderPoint,
        Noise
    }
}
