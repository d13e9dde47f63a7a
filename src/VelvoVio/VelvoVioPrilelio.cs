using LANRAVEXUtils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace VelvoVio
{
    public class VelvoVioPrilelio
    {
        /// <summary>
        /// Calculates the distance profile of the dataset, given a query (example sequence S). Note according to the 
        /// paper by Benoit et. al the query is zNormalized before z-normalization of 
        /// query and each subsequence in the time series is performed to handle offsets and amplitude
        /// so that all subsequence will have um=0, and sigma=1
        ///0     1     2     3     4     5 ....
        ///S1    
        ///  S2    
        ///    S3    
        ///      S4 .....
        ///dp = [d1, d2, d3, d4, d5]
        /// d1, d2.... are zNormalized Euclidean distances between each subsequence of D with length
        ///m with Q(query)
        /// di = sim(S(i), Q)
        /// mi = 1/m * sum(S(i)); mean
        /// simg(i) = sum[(S(i+k-1)-mi) - (Q(k) - mg?] i=1, k=2....m
        /// sdi = 1/m(sum(S(i+k-1)^2) - mi^2
        /// </summary>
        /// <param name="data">The entire dataset from some arbitrary length of time</param>
        /// <param name="query">Some pattern q of Leng L</param>
        /// <param name="distanceProfile">An out parameter, the result, a list of zNormalized Euclidean distances between a query and each subsequence in the dataseries.</param>
        /// <returns>Error string, empty if not error</returns>
        public static string CalculateDistanceProfile(IList<double> data, IList<double> query, out List<double> distanceProfile)
        {
            string sRetVar = "";
            distanceProfile = new List<double>();
            int queryLength = query.Count;
            int dataLength = data.Count;

            try
            {
                // z-normalize query once before processing the entire dataset
                var normalizedQuery = zNormalize(query);
                // For 10 points and a query of 4 the windows start at 0 to 6.
                for (int i = 0; i <= dataLength - queryLength; i++)
                {
                    var sequence = data.slice(i, queryLength);
                    // A window with zero standard deviation normalises to zeros, so it is far from
                    // any query that is not flat.
                    var normalizedSeq = zNormalize(sequence);
                    var distance = GetEuclideanDistance(normalizedSeq, normalizedQuery);
                    distanceProfile.Add(distance);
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
        /// Extracts the first topKmorifs sub-sequences whose distance is minmum away from the query
        /// Nmm 1. dist[t+w] and dist[t+w/2], assign them index(t)=Nan (NaN = Not a Number, undefined value). 
        /// </summary>
        /// <param name="distances">Euclidean distances between the the new series and the query</param>
        /// <param name="k">Number of motifs to extract</param>
        /// <param name="m">Length of the query</param>
        /// <param name="motifStartIdx">The Start indexes to each top K motifs</param>
        /// <param name="motifDistance"></param>
        /// <returns>Error string, empty if not error</returns>
        public static string GetTopKMotifs(List<double> distances, int k, int m, out List<int> motifStartIdx, out List<double> motifDistance)
        {
            // Indexes in motifStartIdx refer to window starts in the distance profile, and the two
            // lists stay aligned one to one.
            motifStartIdx = new List<int>();
            motifDistance = new List<double>();
            string sRetVar = "";

            try
            {
                double minDistance = double.MaxValue;
                int minIndex = int.MaxValue;
                // The distances list is changed in place, and picked zones are set to NaN so later
                // rounds skip them.
                for (int i = 0; i < k; i++)
                {
                    // find min
                    for (int j = 0; j < distances.Count; j++)
                    {
                        // Tskip all NaN
                        if (Double.IsNaN(distances[j]))
                        {
                            continue;
                        }
                        // Skip the trivial best match, no motif is chosen
                        else if (distances[j] == 0)
                        {
                            ExcludeTsZone(ref distances, m, j);
                        }
                        else if (distances[j] < minDistance)
                        {
                            minDistance = distances[j];
                            minIndex = j;
                        }
                    }

                    // When every entry left is NaN or 0, there is no motif left to add.
                    if (minIndex == int.MaxValue)
                    {
                        break;
                    }

                    // add to motif list
                    motifDistance.Add(minDistance);
                    motifStartIdx.Add(minIndex);

                    // exclude the trivial zone around the motif by excluding 1/2 of the length above or below it
                    ExcludeTsZone(ref distances, m, minIndex);

                    // reset min
                    minDistance = double.MaxValue;
                    minIndex = int.MaxValue;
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

        public static string RunTimeSeariesPatternSearch(string dataFileName, int[] query, int topK,
    out List<int> motifStartIdx, out List<double> motifDistance)
        {
            string sRetVar = "";
            motifStartIdx = new List<int>();
            motifDistance = new List<double>();
            try
            {
                Console.WriteLine("Loading data ...");
                string dataDir = Environment.GetEnvironmentVariable("PATTERN_DATA_DIR") ?? @"C:\PatternRecognitionWork\Hybrid Modeling Data Services_Anomaly Pattern Discovery\Notebooks\data\";
                string[] data = File.ReadLines(Path.Combine(dataDir, dataFileName)).ToArray();
                string[] dataFields;
                List<double> tag104 = new List<double>();
                List<double> tag105 = new List<double>();
                List<double> tag101 = new List<double>();
                // Line 0 is taken as a header; at most 19999 data lines are read, and lines that
                // fail to split or parse are silently dropped.
                for (int i = 1; i < Math.Min(data.Length, 20000); i++)
                {
                    try
                    {
                        // All three fields are parsed before any is added, so the lists stay aligned.
                        dataFields = data[i].Split(',');
                        double d104 = double.Parse(dataFields[0].Trim());
                        double d105 = double.Parse(dataFields[1].Trim());
                        double d101 = double.Parse(dataFields[2].Trim());
                        tag104.Add(d104);
                        tag105.Add(d105);
                        tag101.Add(d101);
                    }
                    catch
                    {
                    }
                }


                PrintTop(tag104, tag105, tag101);
                DumpDataToDisk(Path.Combine(dataDir, "tag104.csv"), tag104);
                DumpDataToDisk(Path.Combine(dataDir, "tag105.csv"), tag105);
                DumpDataToDisk(Path.Combine(dataDir, "tag101.csv"), tag101);

                Console.WriteLine("");
                Console.WriteLine("Calculating distances...");

                // filter data
                double[] tag104_filtered = ApplyMedianFilter(tag104, 3);
                double[] tag105_filtered = ApplyMedianFilter(tag105, 3);
                double[] tag101_filtered = ApplyMedianFilter(tag101, 3);
                // The window size for the moving deviation equals the query length, query[1] -
                // query[0].
                double[] tag_104_rols = ApplyMovingStd(tag104.ToArray(), query[1] - query[0]);
                double[] tag_104_haar = ApplyHarrDWTFilter(tag104.ToArray());
                var tag_104_processed = tag_104_rols;

                DumpDataToDisk(Path.Combine(dataDir, "tag104Filtered.csv"), tag104_filtered.ToList());
                DumpDataToDisk(Path.Combine(dataDir, "tag105Filtered.csv"), tag105_filtered.ToList());
                DumpDataToDisk(Path.Combine(dataDir, "tag101Filtered.csv"), tag101_filtered.ToList());

                using (StreamWriter writer = new StreamWriter(Path.Combine(dataDir, "tag_104_processed.csv")))
                {
                    writer.WriteLine("Tag_104");
                    foreach (var item in tag_104_processed)
                    {
                        writer.WriteLine(item);
                    }
                }

                using (StreamWriter writer = new StreamWriter(Path.Combine(dataDir, "tag_104_rolling_std.csv")))
                {
                    writer.WriteLine("Tag_104");
                    foreach (var item in tag_104_rols)
                    {
                        writer.WriteLine(item);
                    }
                }

                using (StreamWriter writer = new StreamWriter(Path.Combine(dataDir, "tag_104_haar.csv")))
                {
                    writer.WriteLine("Tag_104");
                    foreach (var item in tag_104_haar)
                    {
                        writer.WriteLine(item);
                    }
                }

                // query holds a start and end index into the series; the slice covers start up to
                // but not including end.
                var q_104 = tag104_filtered.slice(query[0], query[1] - query[0]);
                var q_105 = tag105_filtered.slice(query[0], query[1] - query[0]);
                var q_101 = tag101_filtered.slice(query[0], query[1] - query[0]);
                DumpDataToDisk(Path.Combine(dataDir, "q_104.csv"), q_104.ToList());
                DumpDataToDisk(Path.Combine(dataDir, "q_105.csv"), q_105.ToList());
                DumpDataToDisk(Path.Combine(dataDir, "q_101.csv"), q_101.ToList());

                using (StreamWriter writer = new StreamWriter(Path.Combine(dataDir, "query.csv")))
                {
                    writer.WriteLine("query");
                    foreach (var item in query)
                    {
                        writer.WriteLine(item);
                    }
                }

                // Error strings from the distance calls are not checked, so a failed profile shows
                // up only as a shorter list.
                CalculateDistanceProfile(tag104_filtered, q_104, out List<double> dist104);
                CalculateDistanceProfile(tag105_filtered, q_105, out List<double> dist105);
                CalculateDistanceProfile(tag101_filtered, q_101, out List<double> dist101);

                DumpDataToDisk(Path.Combine(dataDir, "tag104Distances.csv"), dist104);
                DumpDataToDisk(Path.Combine(dataDir, "tag105Distances.csv"), dist105);
                DumpDataToDisk(Path.Combine(dataDir, "tag101Distances.csv"), dist101);


                Console.WriteLine("");
                Console.WriteLine($"Retrieving top {topK} motifs...");
                GetTopKMotifs(dist104, topK, q_104.Count, out List<int> motif_104_idx, out List<double> motif104Dist);
                GetTopKMotifs(dist105, topK, q_105.Count, out List<int> motif_105_idx, out List<double> motif105Dist);
                GetTopKMotifs(dist101, topK, q_101.Count, out List<int> motif_101_idx, out List<double> motif101Dist);
                motifStartIdx = motif_104_idx;
                motifDistance = motif104Dist;

                DumpDataToDisk(Path.Combine(dataDir, "motif104Idx.csv"), motif_104_idx);
                DumpDataToDisk(Path.Combine(dataDir, "motif105Idx.csv"), motif_105_idx);
                DumpDataToDisk(Path.Combine(dataDir, "motif101Idx.csv"), motif_101_idx);
                DumpDataToDisk(Path.Combine(dataDir, "motif104Distances.csv"), motif104Dist);
                DumpDataToDisk(Path.Combine(dataDir, "motif105Distances.csv"), motif105Dist);
                DumpDataToDisk(Path.Combine(dataDir, "motif101Distances.csv"), motif101Dist);
                Console.WriteLine("Finished.");
                Console.ReadLine();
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
        /// The first line written is the file name without extension, used as a column header.
        /// </summary>
        private static void DumpDataToDisk<T>(string fileName, List<T> data)
        {
            using (StreamWriter writer = new StreamWriter(fileName))
            {
                writer.WriteLine(Path.GetFileNameWithoutExtension(fileName));
                foreach (var item in data)
                {
                    writer.WriteLine(item);
                }
            }
        }

        /// <summary>
        /// Important!
        /// Computes the Moving Standard Deviation Using an Efficient Recurrence Relation.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="windowSize"></param>
        /// <returns></returns>
        public static double[] ApplyMovingStd(double[] data, int windowSize)
        {
            // https://stats.stackexchange.com/questions/27710/moving-standard-deviation-an-efficient-recurrence-relation
            double[] std = new double[data.Length];
            double[] S1 = new double[data.Length];
            double[] S2 = new double[data.Length];
            // S1 and S2 hold running sums of values and of squares, so a window's sum is a
            // difference of two entries; for data 1, 2, 3 S1 is 1, 3, 6.
            S1[0] = data[0];
            S2[0] = data[0] * data[0];
            for (int i = 1; i < S1.Length; i++)
            {
                S1[i] = S1[i - 1] + data[i];
                S2[i] = S2[i - 1] + data[i] * data[i];
            }
            // all but last of the window
            int endOfWindow = windowSize - 1;
            int endIdx = 0;
            double windowDeltaFirst = S1[endOfWindow];
            double windowDeltaSecond = S2[endOfWindow];

            while (true)
            {
                // Variance is mean of squares minus square of mean, over the endOfWindow + 1
                // values of the window, which shrinks at the end.
                int nInWindow = endOfWindow + 1;
                std[endIdx] = Math.Sqrt(windowDeltaSecond / nInWindow - (windowDeltaFirst / nInWindow) * (windowDeltaFirst / nInWindow));

                if (endIdx < S1.Length - windowSize)
                {
                    // don't cross the edge of the data
                    endIdx++;
                }
                else if (endIdx == S1.Length - 1)
                {
                    // don't compute for the last number where window would extend past the data
                    break;
                }
                else
                {
                    // shrink the window
                    endIdx++;
                    endOfWindow--;
                }

                // do window deltas: the sums from endIdx to endIdx + endOfWindow
                windowDeltaFirst = S1[endIdx + endOfWindow] - S1[endIdx - 1];
                windowDeltaSecond = S2[endIdx + endOfWindow] - S2[endIdx - 1];
            }

            return std;
        }

        private static void PrintTop(List<double> tag104, List<double> tag105, List<double> tag101)
        {
            Console.WriteLine($"Tag101: {tag101.Count}, Tag104: {tag104.Count}, Tag105: {tag105.Count}");
            Console.WriteLine("Tag 101    Tag 104    Tag 105");
            Console.WriteLine("=================================");
            // Prints the first ten rows and needs at least ten values in each list.
            for (int i = 0; i < 10; i++)
            {
                Console.WriteLine($"{tag101[i]}    {tag104[i]}     {tag105[i]}");
            }
        }

        /// <summary>
        /// Exceclude the bins before and after the data point (tag chag) so that trival 
        /// answers without any temporal patterns self matches aren't returned as answers
        /// </summary>
        /// <param name="distances"></param>
        /// <param name="index"></param>
        private static void ExcludeTsZone(ref List<double> distances, int m, int index)
        {
            // The zone reaches a quarter of the query length each side; with m = 40 and index 100
            // it masks 90 to 110, clipped to the list.
            var start = Math.Max(index - m / 4, 0); //start of the exclusion zone
            var end = Math.Min(index + m / 4, distances.Count - 1);    // end of the exclusion zone
            for (int i = start; i <= end; i++)
            {
                distances[i] = double.NaN;
            }
        }

        /// <summary>
        /// Calculates the Euclidean distance between two points
        /// </summary>
        /// <param name="xPointA"></param>
        /// <param name="xPointB"></param>
        /// <returns></returns>
        private static double GetEuclideanDistance(List<double> xPointA, List<double> xPointB)
        {
            string sRetVar = "";
            double dPow = 0;
            double dDistance = 0;
            try
            {
                for (int i = 0; i < xPointA.Count; i++)
                {
                    dPow += Math.Pow(xPointA[i] - xPointB[i], 2);
                }

                dDistance = Math.Sqrt(dPow);
            }
            catch (Exception ex)
            {
                sRetVar = ex.Message + "\r\n" + ex.StackTrace;
            }

            return dDistance;
        }

        /// <summary>
        /// Z normalizes the sequence, centering the mean of the sequence at 0 and its STD to 1
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private static List<double> zNormalize(IList<double> data)
        {
            List<double> retVar = new List<double>();

            // Empty input gives an empty list, and constant input a zero for each element.
            if (data.Count <= 0)
            {
                return retVar;
            }

            var mean = GetMean(data);
            var std = GetStandardDeviation(data);

            if (std == 0)
            {
                return new List<double>(new double[data.Count]);
            }

            foreach (var x in data)
            {
                retVar.Add((x - mean) / std);
            }

            return retVar;
        }

        /// <summary>
        /// Computes the Standard Deviation of the sequenece
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private static double GetStandardDeviation(IList<double> data)
        {

            int count = data.Count;
            double average = GetMean(data);
            double[] powDiff = new double[count];

            for (int i = 0; i < count; i++)
            {
                powDiff[i] = (data[i] - average) * (data[i] - average);
            }
            // Uses the sample deviation with count - 1, so a single value divides 0 by 0.
            return Math.Sqrt(powDiff.Sum() / (count - 1));

        }

        /// <summary>
        /// Determines the mean of the data passed in.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private static double GetMean(IList<double> data)
        {
            return data.Sum() / data.Count;
        }

        /// <summary>
        /// Applies the Median Filter based on the window size.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="windowSize"></param>
        /// <returns></returns>
        public static double[] ApplyMedianFilter(IList<double> data, int windowSize)
        {
            string sRetVar = "";
            double[] filteredData = new double[data.Count];

            try
            {
                // The window shrinks over the last entries.
                for (int i = 0; i < data.Count; i++)
                {
                    if (data.Count < i + windowSize)
                    {
                        windowSize = data.Count - i;
                    }
                    filteredData[i] = GetMedian(data.slice(i, windowSize));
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

            return filteredData;
        }

        /// <summary>
        /// Gets the Median from the passed data array
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private static double GetMedian(IList<double> data)
        {
            // For an even count this takes the upper of the two middle values; for 3 values it
            // takes index 1.
            List<double> temp = data.ToList();
            temp.Sort();
            int medianIndex = data.Count / 2;
            return temp[medianIndex];
        }

        /// <summary>
        /// Cannot Get to work, don't know if it's of any use.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static double[] ApplyHarrDWTFilter(double[] data)
        {

            // An odd length is padded with one zero so samples can be taken in pairs.
            if (data.Length % 2 != 0)
            {
                data = data.Concat(new double[1] { default }).ToArray();
            }

            double[] temp = new double[data.Length];
            int h = data.Length;

            // The length must halve down to exactly 1, which holds only for powers of two; other
            // even lengths end at an odd h and keep halving past it.
            while (h != 1)
            {
                // process only first half of signal on each iteration
                // (this will process the subsampled approximation signal)
                h = h / 2; // obtain the integer h/2

                for (int i = 0; i < h; i++)
                {
                    // build average and difference signals
                    double average = data[2 * i] + data[2 * i + 1];
                    double difference = data[2 * i] - data[2 * i + 1];

                    // store average and difference signals
                    temp[i] = average;
                    temp[h + i] = difference;
                }

                // store wavelet coefficients
                Array.Copy(temp, data, h);
            }

            return temp;
        }

    }
    public static class UtilityExtensions
    {
        /// <summary>
        /// A simple extension method to always return a new slice of a list
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="start"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        public static IList<T> slice<T>(this IList<T> data, int start, int count)
        {
            IList<T> retVar = new List<T>();
            for (int i = start; i < start + count; i++)
            {
                retVar.Add(data[i]);
            }

            return retVar;
        }
    }


}
