/*
 * Checks how raw tag points become slope letters and fitted lines, how AnchorSlope maps slopes to
 * letters, how tag values are band-filtered and scaled, and binary searches over floats.
 * FilterNoiseForATag returns six parallel lists, one entry per raw point. In these tests
 * AnchorSlope.Setup is called before GetCharBySlope. The expected letters put a zero slope at M,
 * rises above it and falls below it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LANRAVEXUtils;
using VelvoVio;
using Xunit;

namespace ProofsAndAlgorithms.Tests
{
    public class TagFilterTests
    {
        [Fact]
        public void FilterNoiseForATagGivesSlopeLettersAndFittedLines()
        {
            // Flat at 0 (indices 0-2), rising by 1 an hour to 8 at index 11, flat to 16, falling
            // to 0 at 24, then flat again.
            float[] aryValue = { 0, 0, 0, 1, 2, 3, 4, 5, 6, 7, 8, 8, 8, 8, 8, 8, 8, 7, 6, 5, 4, 3, 2, 1, 0, 0, 0, 0 };
            var lstRaw = aryValue.Select((fValue, i) => new TagRawDataPoint
            {
                TimeStamp = new DateTime(2024, 1, 1).AddHours(i), TheValue = fValue, Qual = i == 13 ? "B" : "G"
            }).ToList();

            Assert.Equal("", TimeSeriesUtils.FilterNoiseForATag("Tag", 0.001f, 0f, 0f, true, 1e-4, 3.0, lstRaw,
                out var lstValue, out var lstTime, out var lstQual, out var lstK, out var lstB, out var lstChar));

            Assert.All(new[] { lstValue.Count, lstTime.Count, lstQual.Count, lstK.Count, lstB.Count, lstChar.Count }, n => Assert.Equal(aryValue.Length, n));
            // The bad point gets quality 1 and the letter '0' instead of a slope letter.
            Assert.Equal((1, '0'), (lstQual[13], lstChar[13]));
            // Points inside the rise get letters above M, and points inside the fall get letters
            // below M.
            Assert.All(Enumerable.Range(4, 7), i => Assert.True(lstChar[i] > 'M'));
            Assert.All(Enumerable.Range(18, 7), i => Assert.True(lstChar[i] < 'M'));
            Assert.All(new[] { 0, 1, 11, 12, 15, 16, 26, 27 }, i => Assert.Equal('M', lstChar[i]));
            // Every good point gets a slope and an intercept below the 1e30 bound.
            Assert.All(Enumerable.Range(0, aryValue.Length).Where(i => i != 13), i => Assert.True(lstK[i] < 1e30f && lstB[i] < 1e30f));
            Assert.Equal(0.125f * 24, lstK[5], 0.01f);

            // A last good point behind a section's first good point, or alone, still gets a line.
            foreach (string sQual in new[] { "GGBGG", "GBGBG" })
            {
                // Each point's value is its index, and its quality comes from the string, so index
                // 4 is always a good last point.
                var lstShort = sQual.Select((cQual, i) => new TagRawDataPoint
                {
                    TimeStamp = new DateTime(2024, 1, 1).AddHours(i), TheValue = i, Qual = cQual.ToString()
                }).ToList();
                Assert.Equal("", TimeSeriesUtils.FilterNoiseForATag("Tag", 0.001f, 0f, 0f, true, 1e-4, 3.0, lstShort,
                    out _, out _, out _, out var lstShortK, out var lstShortB, out _));
                Assert.True(lstShortK[4] < 1e30f && lstShortB[4] < 1e30f);
            }

            // One unit every two minutes is 720 a day: the slope is held at 600 and the line still meets the points' mean.
            var lstX = Enumerable.Range(0, 5).Select(i => new DateTime(2024, 1, 1).AddMinutes(2 * i).ToOADate()).ToList();
            double dK = 0, dB = 0;
            Assert.Equal("", TimeSeriesUtils.LinearRegression(new List<double> { 0, 1, 2, 3, 4 }, lstX, 1, 3, ref dK, ref dB, out _, out _, out _));
            Assert.Equal(600, dK);
            // The fitted line passes through the mean x and the mean of 0..4, which is 2.
            Assert.Equal(2, dK * lstX.Average() + dB, 1e-6);
        }

        [Fact]
        public void AnchorSlopeMapsSlopesToLetters()
        {
            var xAnchorSlope = new AnchorSlope(-23, 23);
            Assert.Equal("", xAnchorSlope.Setup());
            var lstChar = new List<char>();
            foreach (float fSlope in new[] { 0f, 0.5f, 1f, 3f, 21.9f, 100f, -1f, -3f, -21.9f, -100f })
            {
                Assert.Equal("", xAnchorSlope.GetCharBySlope("Tag", 0, fSlope, out char cChar));
                lstChar.Add(cChar);
            }
            // 0 and 0.5 give M, 1 gives N and 3 gives O; 21.9 and 100 reach Y. The negative slopes
            // mirror this down to A.
            Assert.Equal("MMNOYYLKAA", new string(lstChar.ToArray()));
        }

        [Fact]
        public void AnchorSlopeLaysOutEachSideByItsOwnBound()
        {
            var lstSeen = new List<char>();
            // Half a side's bound lands six letters from M: -20 of -40 and -2.5 of -5 give G,
            // while 5 of 10 and 20 of 40 give S. A quarter, -10 of -40, gives J, and a tenth, -0.5
            // of -5, gives L.
            foreach (var (fMin, fMax, fSlope) in new[] { (-40f, 10f, -20f), (-40f, 10f, -10f), (-40f, 10f, 5f), (-5f, 40f, -2.5f), (-5f, 40f, -0.5f), (-5f, 40f, 20f) })
            {
                var xAnchorSlope = new AnchorSlope(fMin, fMax);
                Assert.Equal("", xAnchorSlope.Setup());
                Assert.Equal("", xAnchorSlope.GetCharBySlope("Tag", 0, fSlope, out char cChar));
                lstSeen.Add(cChar);
            }
            Assert.Equal("GJSGLS", new string(lstSeen.ToArray()));
        }

        [Fact]
        public void NormalizedTagValueFiltersWithinTheBandAndScalesAboveTheThreshold()
        {
            var lstValue = new List<float> { 10, 10.5f, 11.5f, 14, 13, 20 };
            // The band is 1 + 0.1 x |last value kept|: 2 around 10, 2.4 around 14.
            Assert.Equal("", DataUtils.NormalizedTagValue(lstValue, false, 100, 1, 0.1f, out var lstFiltered));
            // Starting from 10 the band is 2, so 10.5 and 11.5 become 10. 14 is 4 away and is
            // kept, and its band of 2.4 covers 13. 20 is 6 away and is kept.
            Assert.Equal(new[] { 10f, 10, 10, 14, 14, 20 }, lstFiltered);

            Assert.Equal("", DataUtils.NormalizedTagValue(lstValue, false, 1, 1, 0.1f, out var lstScaled));
            // With 1 instead of 100 the filtered values are also scaled by their minimum 10 and
            // maximum 20, so 14 becomes (14 - 10) / 10 = 0.4.
            Assert.Equal(new[] { 0f, 0, 0, 0.4f, 0.4f, 1 }, lstScaled);
            Assert.Equal("", DataUtils.NormalizedTagValue(lstValue, true, 1, 1, 0.1f, out var lstParallel));
            // The parallel path must give the same list.
            Assert.Equal(lstScaled, lstParallel);

            Assert.Equal("", DataUtils.NormalizedTagValue(new List<float>(), true, 1, 1, 0.1f, out var lstEmpty));
            Assert.Empty(lstEmpty);
        }

        [Fact]
        public void BSearchForMatchOrNextAndPreviousStopAtTheEnds()
        {
            var lstValue = new List<float> { 1, 3, 5 };
            var lstSeen = new List<(int, int)>();
            foreach (float fValue in new[] { 3f, 4f, 0f, 9f })
            {
                Assert.Equal("", LANRAVEXSort.BSearchForMatchOrNext(fValue, lstValue, out int idxNext));
                Assert.Equal("", LANRAVEXSort.BSearchForMatchOrPrevious(fValue, lstValue, out int idxPrevious));
                lstSeen.Add((idxNext, idxPrevious));
            }
            // 3 is found at 1 by both searches. 4 gives next 2 and previous 1. 0 and 9 lie outside
            // the list and are held to the end indices 0 and 2.
            Assert.Equal(new[] { (1, 1), (2, 1), (0, 0), (2, 2) }, lstSeen);
            // An empty list gives an error naming the routine.
            Assert.Contains("Routine=LANRAVEXSort", LANRAVEXSort.BSearchForMatchOrNext(1, new List<float>(), out _));
        }
    }
}
