/*
 * Checks the letter-pattern search on a filtered series and the helpers it relies on: pattern
 * formatting, merging matches across series, time binary search, missing-value interpolation and
 * area between two lines. The search test runs the whole chain. FilterNoiseForATag turns raw
 * points into one letter per point, ToFormattedPattern trims and collapses a reference slice, and
 * PatternSearch scans all the letters with that pattern and its trimmed indices. Error results are
 * checked by the start of the returned message, and success by an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LANRAVEXUtils;
using VelvoVio;
using Xunit;

namespace ProofsAndAlgorithms.Tests
{
    public class PatternSearchTests
    {
        // Five flat hours, then four times: rise 10 h, flat 5 h, fall 10 h, flat 5 h.
        private static List<TagRawDataPoint> RepeatedShape()
        {
            // 5 flat points, then 4 repeats of 30 points, for 125 hourly points. The repeats start
            // at indices 5, 35, 65 and 95.
            List<float> lstValue = Enumerable.Repeat(0f, 5).ToList();
            for (int nRepeat = 0; nRepeat < 4; nRepeat++)
            {
                lstValue.AddRange(Enumerable.Range(0, 10).Select(i => (float)i));
                lstValue.AddRange(Enumerable.Repeat(10f, 5));
                lstValue.AddRange(Enumerable.Range(0, 10).Select(i => (float)(10 - i)));
                lstValue.AddRange(Enumerable.Repeat(0f, 5));
            }
            return lstValue.Select((fValue, i) => new TagRawDataPoint
            {
                TimeStamp = new DateTime(2024, 1, 1).AddHours(i), TheValue = fValue, Qual = "G"
            }).ToList();
        }

        [Fact]
        public void ToFormattedPatternTrimsFlatEndsAndCollapsesRepeats()
        {
            // In "AABCDD", idxStart is the last letter of the leading run (1) and idxEnd is the
            // first letter of the trailing run (4). The span between them collapses to "ABCD".
            Assert.Equal("", PSearchUtils.ToFormattedPattern("AABCDD", out int idxStart, out int idxEnd, out string sPattern));
            Assert.Equal((1, 4, "ABCD"), (idxStart, idxEnd, sPattern));

            // Error messages are followed by a line break and the name of the routine that failed.
            Assert.StartsWith("The input pattern string is null or blank.\r\nRoutine=", PSearchUtils.ToFormattedPattern("", out _, out _, out _));
            Assert.StartsWith("The input pattern string contains blanks only.", PSearchUtils.ToFormattedPattern("   ", out _, out _, out _));
            // After the blanks are dropped only "AB" is left, two letters.
            Assert.StartsWith("A pattern definition must contain at least 3 data points.", PSearchUtils.ToFormattedPattern(" AB ", out _, out _, out _));
            // "MMM" collapses to a single flat letter, so no shape remains.
            Assert.StartsWith("The defined pattern is a straight line after noise filtering.", PSearchUtils.ToFormattedPattern("MMM", out _, out _, out _));

            string sTriple = "AAABCCCD";
            // This helper only collapses runs, 3 A's and 3 C's here, and trims nothing.
            Assert.Equal("", PSearchUtils.RemoveRepeatedCharFromPattern(ref sTriple));
            Assert.Equal("ABCD", sTriple);
        }

        [Fact]
        public void PatternSearchFindsEveryOccurrenceOfTheReference()
        {
            Assert.Equal("", TimeSeriesUtils.FilterNoiseForATag("Tag", 0.001f, 0f, 0f, false, 1e-4, 3.0, RepeatedShape(),
                out var lstValue, out var lstTime, out var lstQual, out var lstK, out var lstB, out var lstChar));
            string sLetters = new string(lstChar.ToArray());
            // The first 36 letters cover the flat start, one full repeat and one letter more.
            // Their shape is flat, rise, flat, fall, flat.
            Assert.Equal("", PSearchUtils.ToFormattedPattern(sLetters.Substring(0, 36), out int idxStart, out int idxEnd, out string sPattern));
            Assert.Equal("MYMAM", sPattern);

            Assert.Equal("", PSearchUtils.PatternSearch(sLetters, lstTime, lstValue, lstQual, lstK, lstB, sPattern, idxStart, idxEnd,
                0.3f, 1.5f, 0.25f, 0.25f, 0.25f, 0.25f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, out List<PSResult> lstResult));

            // One match per repeat, each 26 indices long and 30 after the previous one.
            Assert.Equal(new[] { (5, 31), (35, 61), (65, 91), (95, 121) }, lstResult.Select(r => (r.IdxStart, r.IdxEnd)));
            // Each result's times are the series' times at its start and end indices.
            Assert.All(lstResult, r => Assert.Equal((lstTime[r.IdxStart], lstTime[r.IdxEnd]), (r.StartTime, r.EndTime)));
        }

        [Fact]
        public void SetMatchStartEndTimeMergesOverlapsAndDropsResultsWithoutPartner()
        {
            DateTime dt0 = new DateTime(2024, 1, 1);
            PSResult Result(int nStartHour, int nEndHour) =>
                new PSResult(0, 1, 1, 1, 1, 1, 1) { StartTime = dt0.AddHours(nStartHour), EndTime = dt0.AddHours(nEndHour) };
            var lstResultList = new List<List<PSResult>>
            {
                new List<PSResult> { Result(10, 12), Result(20, 22) },
                new List<PSResult> { Result(11, 13), Result(30, 31) }
            };
            var lstTimes = Enumerable.Range(0, 33).Select(i => dt0.AddHours(i)).ToList();

            Assert.Equal("", PSearchUtils.SetMatchStartEndTime(ref lstResultList,
                new List<List<short>> { new List<short>(), new List<short>() }, new List<List<DateTime>> { lstTimes, lstTimes }));

            // 10-12 and 11-13 overlap, so both series end up with the merged 10-13. 20-22 and
            // 30-31 have no overlapping result in the other series and are removed.
            Assert.All(lstResultList, lst => Assert.Equal((dt0.AddHours(10), dt0.AddHours(13)), (Assert.Single(lst).StartTime, lst[0].EndTime)));

            // The merge to 10-16 passes the second series' 13-14 and 15-15, which are dropped; it still meets 20-22.
            lstResultList = new List<List<PSResult>>
            {
                new List<PSResult> { Result(10, 16), Result(20, 22) },
                new List<PSResult> { Result(11, 12), Result(13, 14), Result(15, 15), Result(20, 21) }
            };
            Assert.Equal("", PSearchUtils.SetMatchStartEndTime(ref lstResultList,
                new List<List<short>> { new List<short>(), new List<short>() }, new List<List<DateTime>> { lstTimes, lstTimes }));
            // 20-21 overlaps 20-22, so both series hold 10-16 and 20-22.
            Assert.All(lstResultList, lst => Assert.Equal(new[] { (10.0, 16.0), (20.0, 22.0) }, lst.Select(r => ((r.StartTime - dt0).TotalHours, (r.EndTime - dt0).TotalHours))));
        }

        [Fact]
        public void BSearchForMatchGivesTheIndexOrTheInsertionIndex()
        {
            var lstTime = new List<DateTime> { new DateTime(2024, 1, 2), new DateTime(2024, 1, 4) };
            bool bFound = false;
            int idx = -1;
            var lstSeen = new List<(bool, int)>();
            foreach (int nDay in new[] { 4, 1, 3, 5 })
            {
                Assert.Equal("", LANRAVEXTime.BSearchForMatch(lstTime, new DateTime(2024, 1, nDay), ref bFound, ref idx));
                lstSeen.Add((bFound, idx));
            }
            // Day 4 is found at index 1. Days 1, 3 and 5 are missing and give the index where they
            // would be inserted: 0 before all, 1 between, and 2 (the count) after all.
            Assert.Equal(new[] { (true, 1), (false, 0), (false, 1), (false, 2) }, lstSeen);

            // The second list is not in time order (day 3, then day 1), yet the earliest and
            // latest over both lists come back.
            Assert.Equal("", LANRAVEXTime.GetCombinedStartEndTime(new List<List<DateTime>> { lstTime, new List<DateTime> { new DateTime(2024, 1, 3), new DateTime(2024, 1, 1) } },
                out DateTime dtStart, out DateTime dtEnd));
            Assert.Equal((new DateTime(2024, 1, 1), new DateTime(2024, 1, 4)), (dtStart, dtEnd));
        }

        [Fact]
        public void CalculateMissingValuesInterpolatesInTimeAndHoldsTheEnds()
        {
            const float fMissing = 1e35f;
            // The times are days 0, 1, 4 and 5, so values are interpolated by time, not by
            // position.
            var lstTime = new[] { 0, 1, 4, 5 }.Select(nDay => new DateTime(2024, 1, 1).AddDays(nDay)).ToList();
            var lstPair = new List<FloatValuePair>
            {
                new FloatValuePair(fMissing, 2), new FloatValuePair(10, fMissing),
                new FloatValuePair(fMissing, 8), new FloatValuePair(20, fMissing)
            };

            Assert.Equal("", NumericalUtils.CalculateMissingValues(lstTime, lstPair));

            // The missing first pattern value takes the next known value, 10. Day 4 lies 3/4 of
            // the way from day 1 (10) to day 5 (20): 10 + 0.75 × 10 = 17.5.
            Assert.Equal(new[] { 10f, 10f, 17.5f, 20f }, lstPair.Select(p => p.ValuePattern));
            // Day 1 lies 1/4 of the way from day 0 (2) to day 4 (8): 2 + 0.25 × 6 = 3.5. The
            // missing last value takes the last known 8.
            Assert.Equal(new[] { 2f, 3.5f, 8f, 8f }, lstPair.Select(p => p.ValueMatch));
        }

        [Fact]
        public void GetAreaAndDifferenceIsExactWhereTheLinesCross()
        {
            float fArea = 0, fAreaDiff = 0;
            Assert.Equal("", MathUtils.GetAreaAndDifference(TimeSpan.FromHours(12), 2, 4, 1, 1, ref fArea, ref fAreaDiff));
            // Time counts in days. The area is the trapezoid (2 + 4) / 2 × 0.5 = 1.5. The
            // difference line runs from 2 - 1 = 1 to 4 - 1 = 3, giving (1 + 3) / 2 × 0.5 = 1.
            Assert.Equal((1.5f, 1f), (fArea, fAreaDiff));

            // The pattern crosses zero and the match's line: two triangles each.
            Assert.Equal("", MathUtils.GetAreaAndDifference(TimeSpan.FromDays(2), -1, 3, 3, -1, ref fArea, ref fAreaDiff));
            // The pattern goes from -1 to 3 over 2 days and crosses zero after 0.5 day: 0.5 × 0.5
            // × 1 + 0.5 × 1.5 × 3 = 2.5. The difference goes from -4 to 4 and crosses after 1 day:
            // 2 × 0.5 × 1 × 4 = 4.
            Assert.Equal((2.5f, 4f), (fArea, fAreaDiff));
        }
    }
}
