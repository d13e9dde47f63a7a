/*
 * Checks density-based outlier labelling (core, border, noise), a k-d tree's range queries and
 * core counts, and two sampling routines, using small data sets whose answers can be worked out by
 * hand. Coordinate lists become data sets through DataSetOf, where each point's key equals its
 * CaseID and its index in the list. On the distance-based path, CalculateDistances is called
 * before DetectOutlier on the same data set. DetectOutlierKdTree and the tree methods take the
 * points directly, and several tests require the two paths to agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LANRAVEXUtils;
using OblaRia.KDimensionalTree;
using VelvoVio;
using Xunit;

namespace ProofsAndAlgorithms.Tests
{
    public class OutlierAndSamplingTests
    {
        // Keys 0-3 around (0,0), 4-7 around (5,5), 8 at (1.2,0) beside the first group, 9 far off at (10,10).
        private static LANRAVEXDataSet TwoGroupsAndAFarPoint()
        {
            // Collects (x, y) pairs in key order, so each pair's index becomes its key.
            var lstXY = new List<(float, float)>();
            // Each centre adds a square of side 0.5. Its diagonal is about 0.71, below eps 1, so
            // each of the four points has three neighbours plus itself, which meets minPts 4.
            foreach (float fCentre in new[] { 0f, 5f })
                lstXY.AddRange(new[] { (fCentre, fCentre), (fCentre + .5f, fCentre), (fCentre, fCentre + .5f), (fCentre + .5f, fCentre + .5f) });
            // Key 8 is 0.7 from (0.5,0) and about 0.86 from (0.5,0.5), but 1.2 from (0,0) and
            // about 1.3 from (0,0.5). That gives it 2 + 1 = 3 points within eps 1, too few to be
            // core, though it lies next to core points.
            lstXY.Add((1.2f, 0f));
            // Key 9 is about 6.4 from the nearest point, (5.5,5.5), so it has no neighbour within
            // eps.
            lstXY.Add((10f, 10f));
            return DataSetOf(lstXY);
        }

        // A 3 x 3 grid at spacing 1 from (1,1) to (3,3), the edge point (4.2,2) first or last, and the far points (9,9) and (-6,4).
        private static LANRAVEXDataSet GridWithAnEdgePoint(bool bEdgeFirst)
        {
            // Integer division i / 3 gives x = 1..3 and i % 3 gives y = 1..3. With eps 1.5 even a
            // corner reaches its diagonal neighbour at sqrt(2) ≈ 1.41, so all 9 grid points have
            // at least 4 points counting themselves.
            var lstXY = Enumerable.Range(0, 9).Select(i => (1f + i / 3, 1f + i % 3)).Append((9f, 9f)).Append((-6f, 4f)).ToList();
            // Inserting at 0 moves every other key up by one, so the edge point gets key 0, or key
            // 11 when it is appended. At (4.2,2) it is 1.2 from (3,2) but about 1.56 from (3,1)
            // and (3,3), so only one grid point lies within 1.5.
            lstXY.Insert(bEdgeFirst ? 0 : lstXY.Count, (4.2f, 2f));
            return DataSetOf(lstXY);
        }

        /// <summary>
        /// Builds a data set with coordinates only; distances are filled in later by the routines
        /// under test.
        /// </summary>
        private static LANRAVEXDataSet DataSetOf(List<(float, float)> lstXY)
        {
            var xDataSet = new LANRAVEXDataSet();
            for (int i = 0; i < lstXY.Count; i++)
            {
                var xPt = new DataPoint { CaseID = i };
                // Coordinates are stored as x then y, the order the range-query check reads them
                // in.
                xPt.m_lstValue.AddRange(new[] { lstXY[i].Item1, lstXY[i].Item2 });
                xDataSet.m_dicKeyDataPoint.Add(i, xPt);
            }
            return xDataSet;
        }

        /// <summary>
        /// Lists each point's type in the dictionary's enumeration order; the expected arrays below
        /// are written key by key from 0.
        /// </summary>
        private static DataPointTypeEnum[] Types(LANRAVEXDataSet xDataSet) =>
            xDataSet.m_dicKeyDataPoint.Values.Select(p => p.m_DataPointType).ToArray();

        [Fact]
        public void DetectOutlierClassifiesCoreBorderAndNoiseFromCachedDistances()
        {
            var xDataSet = TwoGroupsAndAFarPoint();
            var lstDistance = new List<double>();
            Assert.Equal("", ODUtils.CalculateDistances(xDataSet, 1.0, 4, ref lstDistance));
            // Ten points have 10 × 9 / 2 = 45 unordered pairs, one distance each.
            Assert.Equal(45, lstDistance.Count);

            Assert.Equal("", ODUtils.DetectOutlier(xDataSet, 1.0f, 4));
            var eCore = DataPointTypeEnum.CorePoint;
            // Keys 0-7 each have 4 points within eps, key 8 has 3 but lies within eps of core
            // points, and key 9 has only itself.
            Assert.Equal(new[] { eCore, eCore, eCore, eCore, eCore, eCore, eCore, eCore, DataPointTypeEnum.BorderPoint, DataPointTypeEnum.Noise }, Types(xDataSet));

            var lstCached = new List<double>();
            Assert.Equal("", ODUtils.CalculateDistances(xDataSet, 1.0, 4, ref lstCached));
            // Calling again with the same eps and minPts gives back the same list instance, not a
            // recomputed one.
            Assert.Same(lstDistance, lstCached);
            var lstOtherEps = new List<double>();
            Assert.Equal("", ODUtils.CalculateDistances(xDataSet, 2.0, 4, ref lstOtherEps));
            // A different eps gives a new list.
            Assert.NotSame(lstDistance, lstOtherEps);
        }

        [Fact]
        public void CorePointRuleCountsItselfAndExcludesTheEpsBoundary()
        {
            var xPt = new DataPoint();
            // Only the distance 0.5 is strictly below eps 1.0. With the point itself this counts
            // 2: enough for minPts 2, not for 3.
            xPt.m_dicFKeyDistance.Add(1, 0.5f);
            xPt.m_dicFKeyDistance.Add(2, 1.0f);
            Assert.Equal("", xPt.IdentifyCorePoint(1.0f, 2));
            Assert.Equal(DataPointTypeEnum.CorePoint, xPt.m_DataPointType);
            Assert.Equal("", xPt.IdentifyCorePoint(1.0f, 3));
            Assert.Equal(DataPointTypeEnum.Noise, xPt.m_DataPointType);

            // Only a core key closer than fEps makes a border point.
            Assert.Equal("", xPt.IdentifyBorderPoint(1.0f, 3, new HashSet<int> { 2 }));
            // Key 2 sits exactly at distance 1.0, which does not count as within eps, so the point
            // stays noise.
            Assert.Equal(DataPointTypeEnum.Noise, xPt.m_DataPointType);
            Assert.Equal("", xPt.IdentifyBorderPoint(1.0f, 3, new HashSet<int> { 1 }));
            Assert.Equal(DataPointTypeEnum.BorderPoint, xPt.m_DataPointType);
        }

        [Fact]
        public void DetectOutlierKdTreeFindsTheCorePointsAndTheFarPoint()
        {
            var xDataSet = TwoGroupsAndAFarPoint();
            // Without the border point, two groups of four core points remain, plus the far key 9.
            xDataSet.m_dicKeyDataPoint.Remove(8);
            Assert.Equal("", ODUtils.DetectOutlierKdTree(1.0, 4, xDataSet, out var lstCore, out var lstNoise));
            Assert.Equal(Enumerable.Range(0, 8), lstCore.Select(p => p.CaseID).OrderBy(n => n));
            Assert.Equal(9, Assert.Single(lstNoise).CaseID);
        }

        [Fact]
        public void RangeQueryFindsEveryOtherPointWithinEpsOnBothTrees()
        {
            var lstPoints = TwoGroupsAndAFarPoint().m_dicKeyDataPoint.Values.ToList();
            // The same points go into one tree through the list constructor and into another node
            // by node, and both must answer alike.
            var xListTree = new KdTree(lstPoints.Select(p => new DataPointWrapper(p)).ToList());
            var xInsertTree = new KdTree();
            lstPoints.ForEach(xInsertTree.InsertNode);
            Assert.Equal(lstPoints.Count, xListTree.Points.Count);

            // Queries are made at every point, near the far point at (10.2,10.2), which is about
            // 0.28 from key 9, and at (2.5,2.5), which is more than 2.8 from every point.
            var lstQueries = lstPoints.Select(p => p.m_lstValue.ToArray()).Append(new[] { 10.2f, 10.2f }).Append(new[] { 2.5f, 2.5f });
            foreach (float[] aryQuery in lstQueries)
            {
                var xQuery = new DataPoint();
                xQuery.m_lstValue.AddRange(aryQuery);
                // Expected hits are the points strictly closer than 1.5 in Euclidean distance,
                // leaving out a point at exactly the query's coordinates. So a query at a stored
                // point does not return that point.
                var lstExpected = lstPoints.Where(p => !p.m_lstValue.SequenceEqual(aryQuery) &&
                    Math.Sqrt(Math.Pow(p.m_lstValue[0] - aryQuery[0], 2) + Math.Pow(p.m_lstValue[1] - aryQuery[1], 2)) < 1.5)
                    .Select(p => p.CaseID).OrderBy(n => n);
                // Both sides are sorted because the order RangeQuery returns keys in is not
                // checked.
                Assert.Equal(lstExpected, xListTree.RangeQuery(new DataPointWrapper(xQuery), 1.5f).OrderBy(n => n));
                Assert.Equal(lstExpected, xInsertTree.RangeQuery(new DataPointWrapper(xQuery), 1.5f).OrderBy(n => n));
            }
        }

        [Fact]
        public void DetectOutlierKdTreeMarksBorderPointsAsDetectOutlierDoesInAnyOrder()
        {
            foreach (bool bEdgeFirst in new[] { true, false })
            {
                var xKdDataSet = GridWithAnEdgePoint(bEdgeFirst);
                Assert.Equal("", ODUtils.DetectOutlierKdTree(1.5, 4, xKdDataSet, out var lstCore, out var lstNoise));
                // All 9 grid points are core for both positions of the edge point, so insertion
                // order does not change the result.
                Assert.Equal(9, lstCore.Count);
                // The noise list holds only the two far points; sorting the tuples puts (-6,4)
                // before (9,9).
                Assert.Equal(new[] { (-6f, 4f), (9f, 9f) }, lstNoise.Select(p => (p.m_lstValue[0], p.m_lstValue[1])).OrderBy(t => t));

                var xDataSet = GridWithAnEdgePoint(bEdgeFirst);
                var lstDistance = new List<double>();
                Assert.Equal("", ODUtils.CalculateDistances(xDataSet, 1.5, 4, ref lstDistance));
                Assert.Equal("", ODUtils.DetectOutlier(xDataSet, 1.5f, 4));
                // The k-d path must label every key exactly as the distance-based path does.
                Assert.Equal(Types(xDataSet), Types(xKdDataSet));
                // The edge point is border, not noise, whether it was met before or after the grid
                // points.
                Assert.Equal(DataPointTypeEnum.BorderPoint, xKdDataSet.m_dicKeyDataPoint[bEdgeFirst ? 0 : 11].m_DataPointType);
            }
        }

        [Fact]
        public void GetNumberOfCorePointsCountsAsScanDatasetOnBothTrees()
        {
            var xScanTree = new KdTree();
            GridWithAnEdgePoint(false).m_dicKeyDataPoint.Values.ToList().ForEach(xScanTree.InsertNode);
            // ScanDataset fills the tree's core list, which GetCorePoints then returns.
            Assert.Equal("", xScanTree.ScanDataset(1.5, 4));
            Assert.Equal(9, xScanTree.GetCorePoints().Count);

            var xListTree = new KdTree(GridWithAnEdgePoint(false).m_dicKeyDataPoint.Values.Select(p => new DataPointWrapper(p)).ToList());
            // GetNumberOfCorePoints must give the 9 that ScanDataset finds, for a list-built tree
            // and an insert-built tree with the edge point first.
            Assert.Equal(9, xListTree.GetNumberOfCorePoints(1.5, 4));
            var xInsertTree = new KdTree();
            GridWithAnEdgePoint(true).m_dicKeyDataPoint.Values.ToList().ForEach(xInsertTree.InsertNode);
            Assert.Equal(9, xInsertTree.GetNumberOfCorePoints(1.5, 4));
        }

        // Points on a line at the given positions, distances between all pairs.
        private static LANRAVEXDataSet PointsOnALine(params float[] aryPosition)
        {
            var xDataSet = new LANRAVEXDataSet();
            for (int i = 0; i < aryPosition.Length; i++)
            {
                var xPt = new DataPoint { CaseID = i };
                // Fills only the distance table, with each point's distance to every other key; no
                // coordinates are stored.
                for (int j = 0; j < aryPosition.Length; j++)
                    if (j != i)
                        xPt.m_dicFKeyDistance.Add(j, Math.Abs(aryPosition[i] - aryPosition[j]));
                xDataSet.m_dicKeyDataPoint.Add(i, xPt);
            }
            return xDataSet;
        }

        /// <summary>
        /// Keys still in the sample after SmartSampling, in enumeration order.
        /// </summary>
        private static int[] Included(LANRAVEXDataSet xDataSet) =>
            xDataSet.m_dicKeyDataPoint.Where(kv => !kv.Value.ExcludedForSSampling).Select(kv => kv.Key).ToArray();

        [Fact]
        public void SmartSamplingStopsByItsTwoRules()
        {
            // The points form clusters {0, 1, 1.5} and {10, 10.2} and the lone point 20.
            var xDataSet = PointsOnALine(0, 1, 1.5f, 10, 10.2f, 20);
            Assert.Equal("", SSamplingUtils.SmartSampling(xDataSet, true, 3, 100, 0));
            // Three points remain: key 2 from the first cluster, key 4 from the second and the
            // lone key 5.
            Assert.Equal(new[] { 2, 4, 5 }, Included(xDataSet));

            // A disc of radius 2 around 1 holds 3 points; it stops once no disc holds more than 2.
            xDataSet = PointsOnALine(0, 1, 1.5f, 10, 10.2f, 20);
            Assert.Equal("", SSamplingUtils.SmartSampling(xDataSet, false, 0, 2, 2));
            // Keys 1 and 3, one from each cluster, are the ones excluded.
            Assert.Equal(new[] { 0, 2, 4, 5 }, Included(xDataSet));
        }

        [Fact]
        public void SmartSamplingForOneDimensionDropsFromTheDensestSpots()
        {
            // 26 values 10 apart, and 14 more each 0.5 beside one of the first 14.
            var lstValue = Enumerable.Range(0, 26).Select(i => i * 10f).Concat(Enumerable.Range(0, 14).Select(i => i * 10f + .5f)).ToList();
            Assert.Equal("", TimeSeriesUtils.SmartSamplingForOneDimension(lstValue, out List<int> lstIncluded));
            // Of 40 values, 26 are kept, so 14 are dropped.
            Assert.Equal(26, lstIncluded.Count);
            // Values 140 to 250 have no close partner and are all kept.
            Assert.All(Enumerable.Range(14, 12), i => Assert.Contains(i, lstIncluded));
            // For each of the 14 close pairs, exactly one of value i and its partner 26 + i stays.
            Assert.All(Enumerable.Range(0, 14), i => Assert.True(lstIncluded.Contains(i) ^ lstIncluded.Contains(26 + i)));
        }
    }
}
