/*
 * Holds one match found by a pattern search: its index span and similarity scores, fixed by the
 * constructor, plus a start and end time that can be set afterwards.
 */
using System;

namespace VelvoVio
{
    /// <summary>
    /// One match of a pattern search: its indexes, its similarities, and the time span that
    /// PSearchUtils sets.
    /// </summary>
    public class PSResult
    {
        public int IdxStart { get; }
        public int IdxEnd { get; }
        public float HorizontalScaleSimilarity { get; }
        public float VerticalScaleSimilarity { get; }
        public float QualitativeSimilarity { get; }
        public float QuantitativeSimilarity { get; }
        public float OverallSimilarity { get; }
        /// <summary>
        /// Unlike the members above, the two times have setters and stay at DateTime's default
        /// until assigned.
        /// </summary>
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }

        /// <summary>
        /// The constructor takes each score as given, with no range check.
        /// </summary>
        public PSResult(int idxStart, int idxEnd,
            float fHorizontalScaleSimilarity, float fVerticalScaleSimilarity,
            float fQualitativeSimilarity, float fQuantitativeSimilarity, float fOverallSimilarity)
        {
            IdxStart = idxStart;
            IdxEnd = idxEnd;
            HorizontalScaleSimilarity = fHorizontalScaleSimilarity;
            VerticalScaleSimilarity = fVerticalScaleSimilarity;
            QualitativeSimilarity = fQualitativeSimilarity;
            QuantitativeSimilarity = fQuantitativeSimilarity;
            OverallSimilarity = fOverallSimilarity;
        }
    }
}
