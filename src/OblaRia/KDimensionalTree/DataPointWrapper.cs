/*
 * Pairs a DataPoint with a list of neighbouring wrappers and a cluster number, and makes two
 * wrappers equal when their coordinate values match, which is the equality List.Contains uses on
 * lists of them.
 */
using LANRAVEXUtils;
using System;
using System.Collections.Generic;

namespace OblaRia.KDimensionalTree
{
    public class DataPointWrapper : IEquatable<DataPointWrapper>
    {
        private List<DataPointWrapper> _neighbors;
        public DataPoint Point { get; set; }
        public List<DataPointWrapper> Neighbors { get => _neighbors; set => _neighbors = value; }
        public int Cluster { get; set; }

        public DataPointWrapper(DataPoint point)
        {
            this.Point = point;
            this._neighbors = new List<DataPointWrapper>();
        }

        /// <summary>
        /// Compares values in order up to this point's count and stops at the first mismatch, so a
        /// point with no values equals any other.
        /// </summary>
        public bool Equals(DataPointWrapper other)
        {
            List<float> thisList = this.Point.m_lstValue;
            List<float> otherList = other.Point.m_lstValue;

            bool bPointsAreSame = true;
            for (int i = 0; i < thisList.Count; i++)
            {
                if (thisList[i] != otherList[i])
                {
                    bPointsAreSame = false;
                    break;
                }
            }

            return bPointsAreSame;
        }
    }
}
