using LANRAVEXUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace OblaRia.KDimensionalTree
{
    public class KdNode
    {
        private DataPoint _data = null;
        private int _cutDimension;
        public KdNode ParentNode = null;
        public KdNode LeftNode = null;
        public KdNode RightNode = null;
        public DataPoint Data { get => _data; }
        public int CutDimension { get => _cutDimension; set => _cutDimension = value; }
        public KdNode(DataPoint point)
        {
            _data = point;
        }
    }

    public class KdTree
    {
        private KdNode _root;
        private List<DataPointWrapper> _points;
        public Dictionary<string, string> _neigbors;
        public Dictionary<string, string> Neighbors
        {
            get
            {
                if (_neigbors == null) { _neigbors = new Dictionary<string, string>(); }
                return _neigbors;
            }
            set { _neigbors = value; }
        }
        public List<DataPointWrapper> Points { get => _points; }
        public KdNode Root { get => _root; private set => _root = value; }

        public List<DataPoint> GetCorePoints()
        {
            return _points.Where(i => i.Point.m_DataPointType == DataPointTypeEnum.CorePoint).Select(i => i.Point).ToList();
        }

        public List<DataPoint> GetNoise()
        {
            return _points.Where(i => i.Point.m_DataPointType == DataPointTypeEnum.Noise).Select(i => i.Point).ToList();
        }

        public List<DataPoint> GetBoarder()
        {
            return _points.Where(i => i.Point.m_DataPointType == DataPointTypeEnum.BorderPoint).Select(i => i.Point).ToList();
        }

        public KdTree()
        {
            _root = null;
            _points = new List<DataPointWrapper>();
        }

        public KdTree(List<DataPointWrapper> points)
        {
            // Select axis based on depth so that axis cycles through all valid values
            int depth = 0;

            // Sort point list and choose median as pivot element
            _points = points.OrderBy(i => i.Point.m_lstValue[depth]).ToList();
            int median = _points.Count / 2;
            var pivot = _points[median];

            // The pivot becomes the root, then every other point goes in through InsertNode,
            // which also puts each point in _points once.
            List<DataPointWrapper> lstSorted = _points;
            _points = new List<DataPointWrapper>();
            InsertNode(pivot.Point);
            foreach (var item in lstSorted.Where(i => i != pivot))
            {
                InsertNode(item.Point);
            }
        }

        public void InsertNode(DataPoint point)
        {
            // If there are no nodes in the tree, create one as the root
            if (_root == null)
            {
                _points.Add(new DataPointWrapper(point));
                _root = new KdNode(point);
                return;
            }

            //default the datapointtype to unclassified
            point.m_DataPointType = DataPointTypeEnum.Unclassified;


            // Sinnce root was already created, invoke private insert method with depth = 0
            InsertNode(_root, new KdNode(point), 0);
        }

        /// <summary>
        /// Each level cuts on axis depth % k, so with 3 values per point the axes cycle 0, 1, 2, 0
        /// as the tree deepens.
        /// </summary>
        private void InsertNode(KdNode root, KdNode newNode, int depth)
        {
            if (root == null)
            {
                _points.Add(new DataPointWrapper(newNode.Data));
                root = newNode;
            }

            // Ensure all points have the same number of values in lstValue
            if (root.Data.m_lstValue.Count != newNode.Data.m_lstValue.Count)
            {
                throw new InvalidOperationException("Dimensions have to be the same for all nodes.");
            }
            // Cannot add the object twice, cause duplicates aren't supported
            if (ArePointsEqual(root.Data, newNode.Data))
            {
                throw new ArgumentException("Cannot add same point to tree twice.");
            }

            int kDim = newNode.Data.m_lstValue.Count;
            int axis = depth % kDim;
            // The cut dimension is written on the parent during every insert that passes through
            // it; the value is the same each time because depth only depends on the node's level.
            root.CutDimension = axis;


            // Ties go right, so a value equal to the node's on the cut axis lands in the right
            // subtree.
            if (newNode.Data.m_lstValue[axis] < root.Data.m_lstValue[axis])
            {
                if (root.LeftNode == null)
                {
                    _points.Add(new DataPointWrapper(newNode.Data));
                    root.LeftNode = newNode;
                }
                else
                {
                    depth = depth + 1;
                    InsertNode(root.LeftNode, newNode, depth);
                }
            }
            else if (root.RightNode == null)
            {
                _points.Add(new DataPointWrapper(newNode.Data));
                root.RightNode = newNode;
            }
            else
            {
                depth = depth + 1;
                InsertNode(root.RightNode, newNode, depth);
            }
        }

        /// <summary>
        /// A point counts as core with at least minPts neighbours in range, as in ScanDataset.
        /// </summary>
        public int GetNumberOfCorePoints(double dEps, int minPts)
        {
            List<DataPointWrapper> rangePoints;
            int nRet = 0;
            double dEpsSqrd = dEps * dEps;

            foreach (var point in Points)
            {
                rangePoints = new List<DataPointWrapper>();
                // The query point is inside its own range, so the neighbour count includes the
                // point itself.
                this.Find_nearest_neighbours(point, dEps, dEpsSqrd, ref rangePoints);

                if (rangePoints.Count >= minPts)
                {
                    nRet++;
                    point.Point.m_DataPointType = DataPointTypeEnum.CorePoint;
                }
            }
            return nRet;
        }

        public IList<int> RangeQuery(DataPointWrapper point, float fEps)
        {
            IList<int> rangePoints = new List<int>();
            RangeQuery(this._root, point, fEps, ref rangePoints);

            return rangePoints;
        }

        /// <summary>
        /// Returns an empty string on success and an error text with the routine name otherwise;
        /// neighbours are appended to rangePoints, which callers must clear between queries.
        /// </summary>
        public string Find_nearest_neighbours(DataPointWrapper point, double dEps, double distanceSqrd, ref List<DataPointWrapper> rangePoints)
        {
            string sRetVar = "";

            try
            {
                if (_root != null)
                {
                    sRetVar = search_nearest_neighbours(_root, point, dEps, distanceSqrd, ref rangePoints);
                }
            }
            catch (Exception ex)
            {
                sRetVar = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (sRetVar.Length > 0)
            {
                sRetVar = sRetVar + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sRetVar;
        }

        /// <summary>
        /// Errors inside the recursive calls are returned as text but the return value of those
        /// calls is not read here.
        /// </summary>
        private string search_nearest_neighbours(KdNode root, DataPointWrapper point, double dEps, double distanceSqrd, ref List<DataPointWrapper> rangePoints)
        {
            string sRetVar = "";

            try
            {
                //pruning step
                double boundBox;
                DataPointWrapper datapointWrapper = new DataPointWrapper(root.Data);
                if (root.RightNode != null)
                {
                    // The right subtree holds values at or above the node's cut value, so it can
                    // only hold points within dEps when the query is no more than dEps below that
                    // value.
                    boundBox = root.Data.m_lstValue[root.CutDimension] - dEps;
                    if (point.Point.m_lstValue[root.CutDimension] >= boundBox)
                    {
                        search_nearest_neighbours(root.RightNode, point, dEps, distanceSqrd, ref rangePoints);
                    }
                }
                if (root.LeftNode != null)
                {
                    // Mirror test for the left subtree: it is only searched when the query lies
                    // less than dEps above the node's cut value.
                    boundBox = root.Data.m_lstValue[root.CutDimension] + dEps;
                    if (point.Point.m_lstValue[root.CutDimension] < boundBox)
                    {
                        search_nearest_neighbours(root.LeftNode, point, dEps, distanceSqrd, ref rangePoints);
                    }
                }

                // Point is in range
                if (this.DistanceBetweenPoints(root.Data, point.Point) < dEps)
                {
                    // Contains uses DataPointWrapper.Equals, which compares coordinates, so a new
                    // wrapper for the same node is found as a duplicate.
                    if (!rangePoints.Contains(datapointWrapper))
                    {
                        rangePoints.Add(datapointWrapper);
                    }
                }
            }
            catch (Exception ex)
            {
                sRetVar = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (sRetVar.Length > 0)
            {
                sRetVar = sRetVar + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sRetVar;
        }


        /// <summary>
        /// Collects CaseIDs of points strictly within dEps, skipping any node with the same
        /// coordinates as the query but not the subtree below it.
        /// </summary>
        private void RangeQuery(KdNode root, DataPointWrapper query, double dEps, ref IList<int> rangePoints)
        {
            bool direction = false;

            if (root == null)
            {
                return;
            }
            // Point is in range
            else if (!ArePointsEqual(root.Data, query.Point) && DistanceBetweenPoints(root.Data, query.Point) < dEps && !rangePoints.Contains(root.Data.CaseID))
            {
                rangePoints.Add(root.Data.CaseID);
            }

            // Check on what side of the hyperplane the point is on. If the split is on point p's x axis, then compare only x
            // Right means > while left means <
            if (root.Data.m_lstValue[root.CutDimension] > query.Point.m_lstValue[root.CutDimension])
            {
                direction = true;
            }
            else
            {
                direction = false;
            }

            // The near side is always searched; the side beyond the split only when the split
            // lies within dEps of the query.
            if (direction == true)
            {
                if (root.RightNode != null && DistanceToBoundingBox(root, query.Point) <= dEps)
                    RangeQuery(root.RightNode, query, dEps, ref rangePoints);
                if (root.LeftNode != null)
                    RangeQuery(root.LeftNode, query, dEps, ref rangePoints);
            }
            else
            {
                if (root.LeftNode != null && DistanceToBoundingBox(root, query.Point) <= dEps)
                    RangeQuery(root.LeftNode, query, dEps, ref rangePoints);
                if (root.RightNode != null)
                    RangeQuery(root.RightNode, query, dEps, ref rangePoints);
            }
        }

        /// <summary>
        /// One pass over the points in insertion order; each Unclassified point with at least
        /// minPts neighbours (itself included) starts a new cluster.
        /// </summary>
        public string ScanDataset(double dEps, int minPts)
        {
            string sRetVar = "";
            int nClusterID = 0;
            double distanceSqrd = dEps * dEps;
            List<DataPointWrapper> rangePoints = new List<DataPointWrapper>();
            List<DataPointWrapper> rangePointPrime = new List<DataPointWrapper>();

            try
            {
                foreach (var point in _points)
                {
                    //clear from prev loop
                    if (rangePoints.Count > 0)
                    {
                        rangePoints.Clear();
                    }

                    // Points already labelled by an earlier cluster's expansion are not scanned
                    // again.
                    if (point.Point.m_DataPointType == DataPointTypeEnum.Unclassified)
                    {
                        sRetVar = this.Find_nearest_neighbours(point, dEps, distanceSqrd, ref rangePoints);
                        if (sRetVar.Length > 0)
                        {
                            break;
                        }
                        if (rangePoints.Count < minPts)
                        {
                            //mark the point as noise
                            point.Point.m_DataPointType = DataPointTypeEnum.Noise;
                        }
                        else
                        {
                            nClusterID++;
                            point.Cluster = nClusterID;

                            //mark the point as core point
                            point.Point.m_DataPointType = DataPointTypeEnum.CorePoint;

                            //add border points to it's core point core_points.neighbors 
                            point.Neighbors.AddRange(rangePoints);

                            //for each point in q, in Pi's Eps neighborhood, and each one that a reached core point adds
                            for (int i = 0; i < point.Neighbors.Count; i++)
                            {
                                var item = point.Neighbors[i];
                                //if the point maked as noise then mark it as a border point
                                if (item.Point.m_DataPointType == DataPointTypeEnum.Noise)
                                {
                                    item.Point.m_DataPointType = DataPointTypeEnum.BorderPoint;
                                }

                                //point does not belong to any other cluster
                                if (item.Point.m_DataPointType == DataPointTypeEnum.Unclassified)
                                {
                                    //add the unclassified point in current cluster
                                    item.Cluster = nClusterID;

                                    // A second list holds this point's own neighbours; only the
                                    // new ones join point.Neighbors.
                                    if (rangePointPrime.Count > 0)
                                    {
                                        rangePointPrime.Clear();
                                    }

                                    sRetVar = this.Find_nearest_neighbours(item, dEps, distanceSqrd, ref rangePointPrime);
                                    if (sRetVar.Length > 0)
                                    {
                                        break;
                                    }
                                    // Neighbours of a reached core point are added to the first
                                    // core point's list, so this loop visits them in turn.
                                    if (rangePointPrime.Count >= minPts)
                                    {
                                        item.Point.m_DataPointType = DataPointTypeEnum.CorePoint;

                                        IList<DataPointWrapper> toBeAdded = rangePointPrime
                                                   .Where(neighbor => !point.Neighbors.Contains(neighbor) && neighbor != point)
                                                   .ToList();
                                        point.Neighbors.AddRange(toBeAdded);
                                    }
                                    else
                                    {
                                        item.Point.m_DataPointType = DataPointTypeEnum.BorderPoint;
                                    }
                                }
                            }
                            if (sRetVar.Length > 0)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                sRetVar = ex.Message + "\r\n" + ex.StackTrace;
            }

            if (sRetVar.Length>0)
            {
                sRetVar = sRetVar + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }

            return sRetVar;
        }


        /// <summary>
        /// Returns the gap along the cut axis only, a lower bound on the Euclidean distance to any
        /// point beyond the split.
        /// </summary>
        private double DistanceToBoundingBox(KdNode boundingBoxNode, DataPoint query)
        {
            DataPoint boundingBoxPoint = boundingBoxNode.Data;
            int cutDimension = boundingBoxNode.CutDimension;

            // To find the distance from the query to the bounding box, just need to know which axis acting as the hyperplane is going to be used first
            return Math.Abs(boundingBoxPoint.m_lstValue[cutDimension] - query.m_lstValue[cutDimension]);
        }

        private double DistanceBetweenPoints(DataPoint xPointA, DataPoint xPointB)
        {
            string sRetVar = "";
            double dTemp = 0;
            double dDistance = 0;
            try
            {
                // The loop runs over the length of the first point; a shorter second point throws,
                // and the error is caught and 0 is returned.
                for (int i = 0; i < xPointA.m_lstValue.Count; i++)
                {
                    dTemp = xPointA.m_lstValue[i] - xPointB.m_lstValue[i];
                    dDistance += dTemp * dTemp;
                }

                // use this for disatnce
                dDistance = Math.Sqrt(dDistance);
            }
            catch (Exception ex)
            {
                sRetVar = ex.Message + "\r\n" + ex.StackTrace;
            }
            return dDistance;
        }

        /// <summary>
        /// Compares value by value over the first point's length with exact float equality; a first
        /// point with no values counts as equal to anything.
        /// </summary>
        private bool ArePointsEqual(DataPoint nodeA, DataPoint nodeB)
        {
            bool bPointsAreSame = true;
            for (int i = 0; i< nodeA.m_lstValue.Count; i++)
            {
                if (nodeA.m_lstValue[i] != nodeB.m_lstValue[i])
                {
                    bPointsAreSame = false;
                    break;
                }
            }
                
            return bPointsAreSame;
        }
    }


}
