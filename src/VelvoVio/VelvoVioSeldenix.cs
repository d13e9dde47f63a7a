/*
 * Time-series utilities. They take first differences of a series, pick separator values from those
 * differences, and encode each difference as one of the letters 'a' to 'e'. Other helpers
 * run-length encode the letters, rescale, densify by linear interpolation, add noise and
 * median-filter a series. A static group computes the dynamic time warping (DTW) matrix,
 * summarises its warping path, and builds a DTW distance profile over sliding windows after
 * z-normalisation. CalculatePivotPoints must run before ConvertSeriesToAlphabet, because it sets
 * m_Derivatives and both separators, which the conversion reads. The static methods use no
 * instance state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LANRAVEXUtils;

namespace VelvoVio
{
    public class VelvoVioSeldenix
    {
        #region Data Members

        //the distances between values
        public List<double> m_Derivatives;

        //Filter used to remove outliers if any exist in the data
        public List<double> lstFilter = new List<double> { -1, 1 };

        //Random object that be used to generate random points
        private Random rand = new Random();

        //the index of the point in the derivatives values that is the closest to flat line
        public int m_IdxFlatLine;

        //Low outlier value that can be adjusted to get better results
        public double m_LowerSepValue;

        //High outlier value that can be adjusted to get better results
        public double m_UpperSepValue;

        //Middle point value that can be adjusted to get better results
        public double m_MiddleSepValue;
        #endregion

        public void CalculateDerivatives(List<double> lstRawData, out List<double> lstDerivates)
        {
            lstDerivates = new List<double>();
            for (int i = 1; i < lstRawData.Count; i++)
            {
                lstDerivates.Add(lstRawData[i] - lstRawData[i - 1]);
            }
            // The returned derivatives are whatever ApplyFilter produces from the raw data. With
            // the default filter {-1, 1} each entry is raw[k] - raw[k - 1], so {1, 4, 9} gives {3,
            // 5}: one entry fewer than the input.
            ApplyFilter(lstRawData, lstFilter, out lstDerivates);
        }
        /// <summary>
        /// Slides the filter over the raw data, with its last coefficient on raw[k] and its first
        /// on the oldest sample in the window. The output has raw count - filter count + 1 entries,
        /// or none when the raw series is shorter than the filter. For example, {-1, 1} over {2, 5,
        /// 4} gives {3, -1}.
        /// </summary>
        public void ApplyFilter(List<double> lstRawData, List<double> lstFilter, out List<double> lstFilteredData)
        {
            lstFilteredData = new List<double>();
            double dCurrValue;
            for (int k = lstFilter.Count - 1; k < lstRawData.Count; k++)
            {
                dCurrValue = 0;
                for (int i = 0; i < lstFilter.Count; i++)
                {
                    dCurrValue += lstFilter[i] * lstRawData[k - (lstFilter.Count - 1 - i)];
                }
                lstFilteredData.Add(dCurrValue);
            }
        }

        /// <summary>
        /// Stores the derivatives in m_Derivatives and sets the two separators from a sorted copy.
        /// The lower separator is the middle of the negative values, and the upper is the middle of
        /// the values from zero up. An empty derivative list makes the indexing throw.
        /// </summary>
        public void CalculatePivotPoints(List<double> lstRawData, bool bShouldScaleDerivatives)
        {
            CalculateDerivatives(lstRawData, out m_Derivatives);
            if (bShouldScaleDerivatives)
            {
                ScaleTimeSeriesData(m_Derivatives, out m_Derivatives);
            }
            //sort the values in an ascending order
            List<double> lstSortedValues = m_Derivatives.OrderBy(i => i).ToList();
            //find index closest to value zero
            int idxOfZero = 0;
            // If every derivative is negative, idxOfZero stays 0, so the lower separator becomes
            // the smallest value and the upper index lands at Count/2.
            for (int i = 0; i < lstSortedValues.Count; i++)
            {
                if (lstSortedValues[i] >= 0)
                {
                    idxOfZero = i;
                    break;
                }
            }
            // Integer halving of the count of negatives picks their middle element.
            m_LowerSepValue = lstSortedValues[idxOfZero / 2];
            // Example: sorted {-4, -2, 1, 3, 5} gives idxOfZero 2, so the lower index is 1 (-2)
            // and the upper index is 2 + 3/2 = 3 (3).
            m_UpperSepValue = lstSortedValues[idxOfZero + (lstSortedValues.Count - idxOfZero) / 2];

            Console.WriteLine(m_LowerSepValue);
            Console.WriteLine(m_UpperSepValue);
        }

        /// <summary>
        /// Recomputes derivatives for this series and emits one letter per derivative: 'a' or 'b'
        /// when rising, 'c' or 'd' when falling, and 'e' within 0.0001 of zero. It reads
        /// m_Derivatives and the separators, so CalculatePivotPoints must have run first.
        /// </summary>
        public void ConvertSeriesToAlphabet(List<double> lstRawData, bool bShouldScaleDerivatives, out string sSeriesAlphabet)
        {
            List<double> lstDerivatives;
            CalculateDerivatives(lstRawData, out lstDerivatives);
            if (bShouldScaleDerivatives)
            {
                ScaleTimeSeriesData(lstDerivatives, out lstDerivatives);
            }
            StringBuilder sbAlpha = new StringBuilder(m_Derivatives.Count);
            for (int i = 0; i < lstDerivatives.Count; i++)
            {
                if (lstDerivatives[i] > 0.0001)
                {
                    // For example, with an upper separator of 3, a derivative of 13 exceeds 12 and
                    // becomes 'a', while 5 becomes 'b'.
                    if (lstDerivatives[i] > 4 * m_UpperSepValue)
                    {
                        sbAlpha.Append('a');
                    }
                    else
                    {
                        sbAlpha.Append('b');
                    }
                    continue;
                }
                else if (lstDerivatives[i] < -0.0001)
                {
                    // The lower separator is normally negative, so this tests for a small drop.
                    // With -2, a derivative of -0.4 is above -0.5 and becomes 'c', while -1
                    // becomes 'd'.
                    if (lstDerivatives[i] > .25 * m_LowerSepValue)
                    {
                        sbAlpha.Append('c');
                    }
                    else
                    {
                        sbAlpha.Append('d');
                    }
                    continue;
                }
                else
                {
                    sbAlpha.Append('e');
                }
            }
            sSeriesAlphabet = sbAlpha.ToString();
        }

        /// <summary>
        /// Adds to each raw value an offset from rand, uniform between minus and plus half the
        /// series' standard deviation.
        /// </summary>
        public void GenerateRandomNoise(List<double> lstRawData, out List<double> lstNoisyData)
        {
            lstNoisyData = new List<double>();
            // The sample standard deviation divides by count - 1, so a single value gives NaN
            // noise.
            double dHalfStd = GetStandardDeviation(lstRawData) / 2;
            foreach (double dRaw in lstRawData)
            {
                lstNoisyData.Add(dRaw + (rand.NextDouble() * 2 - 1) * dHalfStd);
            }
        }

        /// <summary>
        /// Output has one value per input. Each value is the median of a trailing window of up to
        /// iKernelSize samples ending at i, and the window shrinks to i + 1 at the start. With
        /// kernel 3, {5, 1, 9, 2} gives {5, 5, 5, 2}.
        /// </summary>
        public void MedianFilter(List<double> lstRawData, int iKernelSize, out List<double> lstFilteredData)
        {
            /*   Median filter
                 This method is useful for both outliers removal and spikes reduction   
             */
            lstFilteredData = new List<double>();
            for (int i = 0; i < lstRawData.Count; i++)
            {
                int iCurrentKernelSize = iKernelSize;
                if (i - iKernelSize + 1 < 0)
                {
                    iCurrentKernelSize = i + 1;
                }
                List<double> lstToSort = lstRawData.GetRange(i - iCurrentKernelSize + 1, iCurrentKernelSize);
                lstToSort.Sort();
                // For even window sizes Count / 2 selects the upper of the two middle values, for
                // example 5 from {1, 5}.
                int iMedianIdx = iCurrentKernelSize / 2;
                lstFilteredData.Add(lstToSort[iMedianIdx]);
            }
        }

        /// <summary>
        /// Run-length encodes the string. Each run's letter and length are added when the run
        /// ends. For example "aabbbc" gives "abc" with counts {2, 3, 1}.
        /// </summary>
        public void CollectRepeatedLetters(string sLetters, out string sCollectedLetters, out List<int> lstRepeatCount)
        {
            StringBuilder sbCollectedLetters = new StringBuilder();
            lstRepeatCount = new List<int>();
            int iRepeatCount = 1;
            // The loop goes one past the end so the last run is flushed when i equals the length.
            // An empty string gives an empty result and no counts.
            for (int i = 1; i <= sLetters.Length; i++)
            {
                if (i < sLetters.Length && sLetters[i] == sLetters[i - 1])
                {
                    iRepeatCount++;
                }
                else
                {
                    sbCollectedLetters.Append(sLetters[i - 1]);
                    lstRepeatCount.Add(iRepeatCount);
                    iRepeatCount = 1;
                }
            }
            sCollectedLetters = sbCollectedLetters.ToString();
        }

        /// <summary>
        /// Works on a copy. It subtracts half the value range, which is not the midpoint, and then
        /// divides by the resulting mean. For example, {2, 4, 6} has a half-range of 2, giving {0,
        /// 2, 4}, and dividing by the mean 2 gives {0, 1, 2}. A mean of zero yields infinities or
        /// NaN, and an empty list makes Average throw.
        /// </summary>
        public void ScaleTimeSeriesData(List<double> lstRawData, out List<double> lstScaledData)
        {
            lstScaledData = new List<double>(lstRawData);
            double dMin = 1e+35;
            double dMax = -1e+35;
            //find min and max
            foreach (double i in lstRawData)
            {
                if (i < dMin)
                    dMin = i;
                if (i > dMax)
                    dMax = i;
            }
            double dDelta = (dMax - dMin) / 2;
            for (int i = 0; i < lstScaledData.Count; i++)
            {
                lstScaledData[i] -= dDelta;
            }
            double dAvg = lstScaledData.Average();
            for (int i = 0; i < lstScaledData.Count; i++)
            {
                lstScaledData[i] /= dAvg;
            }
        }

        /// <summary>
        /// Resamples the series onto round(dFactor * count) evenly spaced positions between index 0
        /// and the last index, interpolating between neighbours. For example, {0, 10} with factor 2
        /// gives positions {0, 1/3, 2/3, 1} and values {0, 3.33, 6.67, 10}.
        /// </summary>
        public void ExpandTimeSeriesData(List<double> lstRawData, double dFactor, out List<double> lstExpandedData)
        {
            lstExpandedData = new List<double>();
            //create a new count of points between 0 and (lstRawData.Count - 1) that needs to be by dFactor bigger. 
            List<double> lstDensedPoints;
            Linspace(lstRawData.Count - 1, (int)Math.Round(dFactor * lstRawData.Count), out lstDensedPoints);
            //iterate over the new range, interpolate the new values where needed and add them to the new time series collection
            for (int i = 0; i < lstDensedPoints.Count; i++)
            {
                double x = lstDensedPoints[i];
                int x0 = (int)Math.Floor(x);
                int x1 = (int)Math.Ceiling(x);
                double y0 = lstRawData[x0];
                double y1 = lstRawData[x1];
                double y;
                // Whole-number positions copy the sample directly, which also avoids the
                // zero-width division in LinearInterpolation.
                if (x0 == x1)
                {
                    y = lstRawData[x0];
                }
                else
                {
                    LinearInterpolation(x, x0, x1, y0, y1, out y);
                }
                lstExpandedData.Add(y);
            }
        }

        /// <summary>
        /// Weights y0 and y1 by how far x lies from x0 and x1. Equal x0 and x1 divide by zero, so
        /// callers must rule that out.
        /// </summary>
        public void LinearInterpolation(double x, double x0, double x1, double y0, double y1, out double y)
        {
            y = y0 * (1 - (x - x0) / (x1 - x0)) + y1 * (x - x0) / (x1 - x0);
        }

        /// <summary>
        /// The endpoints 0 and dRange are always added. Any request for fewer than two points still
        /// yields those two, and the infinite step is then never used.
        /// </summary>
        public void Linspace(double dRange, int iNumberOfPoints, out List<double> lstPoints)
        {
            double dStep = dRange / (iNumberOfPoints - 1);
            lstPoints = new List<double>();
            lstPoints.Add(0);
            for (int i = 1; i < iNumberOfPoints - 1; i++)
            {
                lstPoints.Add(i * dStep);
            }
            lstPoints.Add(dRange);
        }

        /// <summary>
        /// Walks back through an accumulated DTW matrix from the bottom-right cell to [0, 0],
        /// counting down, left and diagonal moves. Each count is scaled by its matrix dimension. A
        /// pure diagonal path in a 3 by 3 matrix takes 2 diagonal moves with S = T = 2, giving 0 +
        /// 0 + (1 - 2/2) = 0.
        /// </summary>
        public static string CalculateDTWTAM(double[,] distances, out double dTAM)
        {
            string sMethodResult = "";
            dTAM = 0;
            try
            {
                int i = distances.GetLength(0) - 1; // source 
                int j = distances.GetLength(1) - 1; // target 

                int iDownMoves = 0;
                int iLeftMoves = 0;
                int iDiagMoves = 0;
                dTAM = distances[i, j];
                while ((i != 0) || (j != 0))
                {
                    // Along the first column or row only one direction remains, so the walk is
                    // forced.
                    if (j == 0)
                    {
                        i--;
                        iDownMoves++;
                    }
                    else
                    {
                        if (i == 0)
                        {
                            j--;
                            iLeftMoves++;
                        }
                        else
                        {
                            // A single move is taken only when that neighbour is strictly smaller
                            // than both others. Every tie goes to the diagonal.
                            if (distances[i - 1, j] < distances[i - 1, j - 1] && distances[i - 1, j] < distances[i, j - 1])
                            {
                                i = i - 1;
                                iDownMoves++;
                            }
                            else
                            {
                                if (distances[i, j - 1] < distances[i - 1, j - 1] && distances[i, j - 1] < distances[i - 1, j])
                                {
                                    j = j - 1;
                                    iLeftMoves++;
                                }
                                else
                                {
                                    j = j - 1;
                                    i = i - 1;
                                    iDiagMoves++;
                                }
                            }
                        }
                    }
                }
                Console.WriteLine("Left: " + iLeftMoves);
                Console.WriteLine("Down: " + iDownMoves);
                Console.WriteLine("Diag: " + iDiagMoves);
                int S = distances.GetLength(0) - 1;
                int T = distances.GetLength(1) - 1;
                // The opening dTAM value from the corner cell is replaced here. Only the 1 - diag
                // / min(S, T) term is grouped, so the down and left terms add outside it.
                dTAM = ((double)1 / S) * iDownMoves + ((double)1 / T) * iLeftMoves + (1 - ((double)1 / Math.Min(T, S)) * iDiagMoves);
            }
            catch (Exception e)
            {
                sMethodResult = e.Message + "\r\n" + e.StackTrace;
            }
            if (sMethodResult.Length > 0)
            {
                sMethodResult += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sMethodResult;
        }//CalculateDTWTAM()

        /// <summary>
        /// Compute Dynamic Time Warping (DTW) distance
        ///  Returns matrix of shortest distances.
        /// </summary>
        /// <param name="lstSource">Source time series</param>
        /// <param name="lstTarget">Target time series</param>
        /// <param name="distances">output matrix of shortest distances</param>
        /// <param name="distance">output DTW distance between the series</param>
        /// <returns>Empty string on success, otherwise the error description</returns>
        public static string CalculateDTW(List<double> lstSource, List<double> lstTarget, out double[,] distances, out double distance)
        {
            string sMethodResult = "";
            int n = lstSource.Count;
            int m = lstTarget.Count;
            // The matrix is indexed [source, target], while the loops run target-outer and
            // source-inner. Each cell is therefore filled after its left, upper and diagonal
            // neighbours.
            distances = new double[n, m];
            distance = 0;
            try
            {
                for (int i = 0; i < m; i++)
                {
                    for (int j = 0; j < n; j++)
                    {
                        double cost = Math.Pow(lstSource[j] - lstTarget[i], 2);
                        if (i == 0 && j == 0)
                        {
                            distances[j, i] = cost;
                        }
                        else
                        {
                            if (i == 0 || j == 0)
                            {
                                // The first row and column add up their costs along the edge.
                                distances[j, i] = (i == 0 ? distances[j - 1, i] : distances[j, i - 1]) + cost;
                            }
                            else
                            {
                                // Each interior cell adds its squared difference to the cheapest
                                // of the three cells it can be reached from. For example, source
                                // {1, 2} and target {1, 3} give cells 0, 1, 4 and finally min(1,
                                // 4, 0) + 1 = 1, so the distance is sqrt(1) = 1.
                                distances[j, i] = Math.Min(Math.Min(distances[j, i - 1], distances[j - 1, i]), distances[j - 1, i - 1]) + cost;
                            }
                        }
                    }
                }
                // An empty series makes this index negative. The resulting exception is caught and
                // returned as text, and the distance stays 0.
                distance = Math.Sqrt(distances[n - 1, m - 1]);
            }
            catch (Exception e)
            {
                sMethodResult = e.Message + "\r\n" + e.StackTrace;
            }
            if (sMethodResult.Length > 0)
            {
                sMethodResult += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sMethodResult;
        }//CalculateDTW()

        public void PreProcessEntireTimeSeries()
        {

        }
        /// <summary>
        /// Computes the DTW distance between the z-normalised query and each z-normalised window of
        /// length m. The window start runs up to n - m, so the last window is scored too.
        /// When factor &lt; 1, starts whose int(i * factor) repeats reuse the previous distance
        /// instead of recomputing it.
        /// </summary>
        public static string CalculateDistanceProfileDTW(IList<double> data, IList<double> query, double factor, out List<double> distanceProfile)
        {
            string sMethodResult = "";
            distanceProfile = new List<double>();
            List<double> zNormalizedQuery;
            int m = query.Count;
            int n = data.Count;
            try
            {
                // The query is normalised once. Each window is normalised separately, so DTW
                // compares shapes rather than levels.
                zNormalizedQuery = zNormalize(query);
                var prevValue = -1;
                // When n is less than m, the loop does not run and the profile stays empty.
                for (int i = 0; i <= n - m; i++)
                {
                    if (factor < 1)
                    {
                        // prevValue starts at -1, so the first window is always computed. With
                        // factor 0.5, starts 0, 1, 2 and 3 map to 0, 0, 1 and 1, so starts 1 and 3
                        // copy the previous distance.
                        if ((int)(i * factor) == prevValue)
                        {
                            distanceProfile.Add(distanceProfile.Last());
                            continue;
                        }
                        prevValue = (int)(i * factor);
                    }
                    double[,] distanceMatrix;
                    double distance;
                    sMethodResult = CalculateDTW(zNormalize(data.slice(i, m)), zNormalizedQuery, out distanceMatrix, out distance);
                    if (sMethodResult.Length > 0)
                    {
                        // A DTW failure stops the scan. The profile keeps the distances gathered
                        // so far and the error text is returned.
                        break;
                    }
                    distanceProfile.Add(distance);
                }
            }
            catch (Exception e)
            {
                sMethodResult = e.Message + "\r\n" + e.StackTrace;
            }
            if (sMethodResult.Length > 0)
            {
                sMethodResult += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sMethodResult;
        }


        /// <summary>
        /// Sums squared differences over A's length. An exception is caught and the distance is
        /// returned as 0, since this method returns no error text.
        /// </summary>
        private static double GetEuclideanDistance(List<double> xPointA, List<double> xPointB)
        {
            string sMethodResult = "";
            double distance = 0;
            double dEuclideanDistBetween2Points = 0;
            try
            {
                for (int i = 0; i < xPointA.Count; i++)
                {
                    distance += Math.Pow((xPointA[i] - xPointB[i]), 2);
                }
                dEuclideanDistBetween2Points = Math.Sqrt(distance);
            }
            catch (Exception e)
            {
                sMethodResult = e.Message + "\r\n" + e.StackTrace;
            }
            return dEuclideanDistBetween2Points;
        }//GetEuclideanDistance()

        /// <summary>
        /// Subtracts the mean and divides by the sample standard deviation, so {1, 2, 3} becomes
        /// {-1, 0, 1}. Empty input gives an empty list. A constant series or a single value divides
        /// by zero and gives NaN.
        /// </summary>
        public static List<double> zNormalize(IList<double> data)
        {
            var z_data = new List<double>();
            if (data.Count <= 0)
            {
                return z_data;
            }
            var mean = GetMean(data);
            var std = GetStandardDeviation(data);

            foreach (var d in data)
            {
                z_data.Add((d - mean) / std);
            }
            return z_data;
        }

        static double GetStandardDeviation(IList<double> data)
        {
            var count = data.Count;
            var mean = GetMean(data);
            var temp = new double[count];

            for (int i = 0; i < count; i++)
            {
                var diff = data[i] - mean;
                temp[i] = diff * diff;
            }

            var sum = temp.Sum();

            // Divides by count - 1 (sample deviation). For {1, 2, 3} the squared deviations 1, 0
            // and 1 sum to 2, and 2 / 2 gives 1.
            return Math.Sqrt(sum / (count - 1));
        }

        static double GetMean(IList<double> data)
        {
            // Empty input gives 0 / 0, which is NaN.
            return data.Sum() / data.Count;
        }

    }
}
