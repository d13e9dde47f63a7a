/*
 * Checks motif search with distance profiles, the Prilelio filters, the Seldenix letter coding
 * with its run-length, median and resampling helpers, and dynamic time warping. Synthetic rows
 * repeat one shape every 100 rows with small seeded noise, so a query taken at row 50 must match
 * at 150, 250, 350 and 450. One test writes a CSV file to a temporary folder and sets
 * PATTERN_DATA_DIR to it. The search then reads its input from that folder and writes its result
 * files there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VelvoVio;
using Xunit;

namespace ProofsAndAlgorithms.Tests
{
    public class SeriesTests
    {
        // 500 rows that repeat one shape every 100 rows, with a little noise.
        private static List<double> RepeatedShape(int nSeed)
        {
            // The seed makes the noise, and so the expected starts, repeatable.
            var xRandom = new Random(nSeed);
            return Enumerable.Range(0, 500).Select(i =>
                Math.Sin(2 * Math.PI * i / 100) + 0.5 * Math.Sin(2 * Math.PI * i / 25) + 0.05 * xRandom.NextDouble()).ToList();
        }

        [Fact]
        public void GetTopKMotifsGivesEachOccurrenceOnceBeforeAnyOtherStart()
        {
            var lstData = RepeatedShape(1);
            // slice(start, count) takes rows 50 to 89 as the query.
            Assert.Equal("", VelvoVioPrilelio.CalculateDistanceProfile(lstData, lstData.slice(50, 40), out List<double> lstDistance));
            Assert.Equal("", VelvoVioPrilelio.GetTopKMotifs(lstDistance, 6, 40, out List<int> lstStart, out _));
            // The first four starts are the later occurrences of the shape; the query's own start,
            // 50, is not among them.
            Assert.Equal(new[] { 150, 250, 350, 450 }, lstStart.Take(4).OrderBy(n => n));
            // All six starts differ from one another.
            Assert.Equal(6, lstStart.Distinct().Count());
        }

        [Fact]
        public void CalculateDistanceProfileFindsAQueryInTheLastWindowAndNotInAFlatOne()
        {
            var lstData = new List<double> { 1, 3, 2, 5, 4, 6, 2, 8, 1, 7 };
            Assert.Equal("", VelvoVioPrilelio.CalculateDistanceProfile(lstData, lstData.slice(6, 4), out List<double> lstDistance));
            // 10 values and a window of 4 give 10 - 4 + 1 = 7 distances.
            Assert.Equal(7, lstDistance.Count);
            // Window 6 is the query itself, so it has the smallest distance.
            Assert.Equal(6, lstDistance.IndexOf(lstDistance.Min()));

            // The flat window normalises to zeros, sqrt(3) away from the query.
            Assert.Equal("", VelvoVioPrilelio.CalculateDistanceProfile(new List<double> { 0, 0, 0, 0, 1, 3, 2, 5 }, new List<double> { 1, 3, 2, 5 }, out lstDistance));
            Assert.Equal(4, lstDistance.IndexOf(lstDistance.Min()));
            // The query 1, 3, 2, 5 after normalisation has squared values summing to 3 = n - 1. So
            // the distance to an all-zero window is sqrt(3), as with a standard deviation over n -
            // 1.
            Assert.Equal(Math.Sqrt(3), lstDistance[0], 1e-9);
        }

        [Fact]
        public void RunTimeSeariesPatternSearchWorksInTheFolderOfPATTERN_DATA_DIR()
        {
            string sDir = Directory.CreateTempSubdirectory().FullName;
            // Three columns from three seeds, each written with R format so the values read back
            // exactly.
            var lstRows = RepeatedShape(2).Zip(RepeatedShape(3), RepeatedShape(4)).Select(r => $"{r.First:R},{r.Second:R},{r.Third:R}");
            // The header names the columns, and the output file names below use these names.
            File.WriteAllLines(Path.Combine(sDir, "data.csv"), lstRows.Prepend("tag104,tag105,tag101"));
            Environment.SetEnvironmentVariable("PATTERN_DATA_DIR", sDir);

            Assert.Equal("", VelvoVioPrilelio.RunTimeSeariesPatternSearch("data.csv", new[] { 50, 90 }, 4, out var lstStart, out var lstDistance));

            Assert.Equal(new[] { 150, 250, 350, 450 }, lstStart.OrderBy(n => n));
            // The result file holds a header line, then one start per line. It matches the
            // returned starts, so those belong to the first column, tag104.
            Assert.Equal(lstStart, File.ReadLines(Path.Combine(sDir, "motif104Idx.csv")).Skip(1).Select(int.Parse));
            Assert.Equal(lstDistance, File.ReadLines(Path.Combine(sDir, "motif104Distances.csv")).Skip(1).Select(double.Parse));
            // A header plus four starts for the third column, tag101.
            Assert.Equal(5, File.ReadLines(Path.Combine(sDir, "motif101Idx.csv")).Count());
        }

        [Fact]
        public void GenerateRandomNoiseStaysWithinHalfTheStandardDeviation()
        {
            var lstRaw = new List<double> { 1, 3, 5, 7, 9 };
            new VelvoVioSeldenix().GenerateRandomNoise(lstRaw, out List<double> lstNoisy);
            // The mean of 1, 3, 5, 7, 9 is 5 and the squared deviations sum to 40. 40 / 4 = 10, so
            // the standard deviation over n - 1 is sqrt(10), about 3.16, and half of it about
            // 1.58.
            double dHalfStd = Math.Sqrt(10) / 2;
            Assert.Equal(lstRaw.Count, lstNoisy.Count);
            Assert.All(lstRaw.Zip(lstNoisy), p => Assert.InRange(p.Second - p.First, -dHalfStd, dHalfStd));
            // At least one value must change.
            Assert.NotEqual(lstRaw, lstNoisy);
        }

        [Fact]
        public void PrilelioFiltersRemoveSpikesAndMeasureSpread()
        {
            // The windows shrink at the end of both filters.
            Assert.Equal(new double[] { 5, 5, 5, 5, 5, 6, 6, 6, 6, 6 }, VelvoVioPrilelio.ApplyMedianFilter(new double[] { 5, 5, 5, 90, 5, 5, 6, 6, 6, 6 }, 3));
            // The last two windows shrink to {4, 4} and {4}, whose deviation is 0.
            Assert.Equal(new double[] { 0, 0 }, VelvoVioPrilelio.ApplyMovingStd(new double[] { 2, 2, 2, 2, 9, 1, 9, 1, 4, 4 }, 3).Skip(8));
            // Full windows start at 0 to 3: over 1, 2, 3 the deviation is sqrt(2/3), over 2, 2, 2 it is 0.
            Assert.Equal(new[] { 0.8165, 0.4714, 0.4714, 0 }, VelvoVioPrilelio.ApplyMovingStd(new double[] { 1, 2, 3, 2, 2, 2 }, 3).Take(4).Select(d => Math.Round(d, 4)));
            // Unscaled Haar sums and differences: 1,2 and 3,4 give sums 3 and 7 and differences -1
            // and -1. Then 3 and 7 give 10 and -4, stored coarse to fine.
            Assert.Equal(new double[] { 10, -4, -1, -1 }, VelvoVioPrilelio.ApplyHarrDWTFilter(new double[] { 1, 2, 3, 4 }));
        }

        [Fact]
        public void ConvertSeriesToAlphabetCodesRisesFallsAndFlats()
        {
            var xSeldenix = new VelvoVioSeldenix();
            // Differences 1, 1, 1, 10, 0, -0.1, -1, -1, -1.
            var lstRaw = new List<double> { 0, 1, 2, 3, 13, 13, 12.9, 11.9, 10.9, 9.9 };
            // Pivot points are worked out from a series before that series is converted, here and
            // in the loop below.
            xSeldenix.CalculatePivotPoints(lstRaw, false);
            xSeldenix.ConvertSeriesToAlphabet(lstRaw, false, out string sAlphabet);
            // Rises of 1 get b and the rise of 10 gets a. The flat step gets e, -0.1 gets c and
            // falls of 1 get d.
            Assert.Equal("bbbaecddd", sAlphabet);

            // The upper separator is the median of the rises: 2 of 1, 2, 12, and 1 when it is the only one.
            foreach (var (aryRaw, sExpected) in new[] { (new double[] { 0, -1, 0, 2, 14 }, "dbba"), (new double[] { 10, 8, 5, 6 }, "ddb") })
            {
                xSeldenix.CalculatePivotPoints(aryRaw.ToList(), false);
                xSeldenix.ConvertSeriesToAlphabet(aryRaw.ToList(), false, out sAlphabet);
                Assert.Equal(sExpected, sAlphabet);
            }
        }

        [Fact]
        public void SeldenixRunLengthsMedianAndExpansion()
        {
            var xSeldenix = new VelvoVioSeldenix();
            xSeldenix.CollectRepeatedLetters("aabbbc", out string sLetters, out List<int> lstCount);
            Assert.Equal("abc", sLetters);
            Assert.Equal(new[] { 2, 3, 1 }, lstCount);
            xSeldenix.CollectRepeatedLetters("", out sLetters, out lstCount);
            // An empty string gives empty letters and no counts.
            Assert.Equal(("", 0), (sLetters, lstCount.Count));

            xSeldenix.MedianFilter(new List<double> { 1, 1, 9, 1, 1 }, 3, out List<double> lstFiltered);
            // The median of each window of 3 removes the lone 9.
            Assert.Equal(new double[] { 1, 1, 1, 1, 1 }, lstFiltered);

            xSeldenix.ExpandTimeSeriesData(new List<double> { 0, 1, 2 }, 2, out List<double> lstExpanded);
            // A factor of 2 turns 3 points into 6 evenly spaced points from first to last: a step
            // of 2 / 5 = 0.4.
            Assert.Equal(new[] { 0, 0.4, 0.8, 1.2, 1.6, 2 }, lstExpanded.Select(d => Math.Round(d, 10)));
        }

        [Fact]
        public void DTWOfEqualSeriesIsZeroAndTheProfileFindsTheQuery()
        {
            var lstSeries = new List<double> { 0, 2, 1, 3, 2 };
            Assert.Equal("", VelvoVioSeldenix.CalculateDTW(lstSeries, lstSeries, out double[,] aryDistances, out double dDistance));
            Assert.Equal(0, dDistance);
            // Equal series give a distance matrix whose value from CalculateDTWTAM is also 0.
            Assert.Equal("", VelvoVioSeldenix.CalculateDTWTAM(aryDistances, out double dTAM));
            Assert.Equal(0, dTAM);
            // The first column warps too: 0, 0, 1 matches 0, 1 exactly.
            Assert.Equal("", VelvoVioSeldenix.CalculateDTW(new List<double> { 0, 0, 1 }, new List<double> { 0, 1 }, out _, out dDistance));
            Assert.Equal(0, dDistance);

            var lstData = RepeatedShape(5).Take(60).ToList();
            // The query is rows 20 to 27 of the first 60 rows; its own window has the smallest
            // warped distance.
            Assert.Equal("", VelvoVioSeldenix.CalculateDistanceProfileDTW(lstData, lstData.slice(20, 8), 1, out List<double> lstProfile));
            Assert.Equal(20, lstProfile.IndexOf(lstProfile.Min()));
        }
    }
}
