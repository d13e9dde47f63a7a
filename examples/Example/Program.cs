/*
 * Runs three demonstrations of the library on data it builds itself and prints what each returns.
 * Every step reports failure as a non-empty error string and success as an empty one. Main runs
 * pattern search, motif search and outlier detection in that order, and skips the rest after the
 * first error. The motif step works through files: it writes a CSV into a fresh temporary
 * directory, names that directory in the PATTERN_DATA_DIR environment variable, and reads a result
 * file back from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LANRAVEXUtils;
using VelvoVio;

namespace Example
{
    /// <summary>
    /// Makes its own small input and prints what the main jobs of the library return.
    /// </summary>
    public class Program
    {
        public static int Main()
        {
            string sError = RunPatternSearch();
            if (sError == "")
                sError = RunMotifSearch();
            // Each later step runs only while sError is still empty, so the error printed is
            // always the first one.
            if (sError == "")
                sError = RunOutlierDetection();
            if (sError != "")
            {
                Console.WriteLine(sError);
                // Exit code 1 on any error, 0 otherwise.
                return 1;
            }
            return 0;
        }

        // A tag that is flat for 5 hours, then repeats 4 times: rise 10 h, flat 5 h, fall 10 h, flat 5 h.
        private static string RunPatternSearch()
        {
            // 5 flat values plus 4 cycles of 10 + 5 + 10 + 5 values give 125 values, one per hour.
            List<float> lstValue = Enumerable.Repeat(0f, 5).ToList();
            for (int nRepeat = 0; nRepeat < 4; nRepeat++)
            {
                lstValue.AddRange(Enumerable.Range(0, 10).Select(i => (float)i));
                lstValue.AddRange(Enumerable.Repeat(10f, 5));
                // 10 - i for i = 0..9 falls from 10 to 1, and the next flat block at 0 ends the
                // fall.
                lstValue.AddRange(Enumerable.Range(0, 10).Select(i => (float)(10 - i)));
                lstValue.AddRange(Enumerable.Repeat(0f, 5));
            }
            List<TagRawDataPoint> lstRaw = lstValue.Select((fValue, i) => new TagRawDataPoint
            {
                TimeStamp = new DateTime(2024, 1, 1).AddHours(i), TheValue = fValue, Qual = "G"
            }).ToList();

            string sError = TimeSeriesUtils.FilterNoiseForATag("Tag", 0.001f, 0f, 0f, false, 1e-4, 3.0, lstRaw,
                out List<float> lstNormalized, out List<DateTime> lstTime, out List<short> lstQual,
                out List<float> lstK, out List<float> lstB, out List<char> lstChar);
            if (sError != "")
                return sError;
            string sLetters = new string(lstChar.ToArray());
            Console.WriteLine("Slope letters: " + sLetters);

            // Substring throws if the filter returns fewer than 36 letters.
            sError = PSearchUtils.ToFormattedPattern(sLetters.Substring(0, 36), out int idxStart, out int idxEnd, out string sPattern);
            if (sError != "")
                return sError;
            Console.WriteLine($"Reference {idxStart}..{idxEnd}, pattern {sPattern}");

            sError = PSearchUtils.PatternSearch(sLetters, lstTime, lstNormalized, lstQual, lstK, lstB, sPattern, idxStart, idxEnd,
                0.3f, 1.5f, 0.25f, 0.25f, 0.25f, 0.25f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, out List<PSResult> lstResult);
            foreach (PSResult xResult in lstResult)
            {
                Console.WriteLine($"Match {xResult.IdxStart}..{xResult.IdxEnd} from {xResult.StartTime:g} to {xResult.EndTime:g}, similarity {xResult.OverallSimilarity:0.00}");
            }
            return sError;
        }

        // Three tags of 500 rows that repeat one shape every 100 rows; the query is rows 50 to 89.
        private static string RunMotifSearch()
        {
            // Only file names reach the library below: tags.csv is written into this directory and
            // motif104Idx.csv is read back from it.
            string sDataDir = Directory.CreateTempSubdirectory("pattern").FullName;
            Environment.SetEnvironmentVariable("PATTERN_DATA_DIR", sDataDir);
            // A fixed seed gives the same noise on every run.
            Random xRandom = new Random(1);
            List<string> lstLine = new List<string> { "tag104,tag105,tag101" };
            for (int i = 0; i < 500; i++)
            {
                double dShape = Math.Sin(2 * Math.PI * i / 100) + 0.5 * Math.Sin(2 * Math.PI * i / 25);
                // The columns hold the shape, twice the shape and its negation, each plus noise
                // below 0.05, and "R" writes each value at full precision.
                lstLine.Add($"{dShape + 0.05 * xRandom.NextDouble():R},{2 * dShape + 0.05 * xRandom.NextDouble():R},{-dShape + 0.05 * xRandom.NextDouble():R}");
            }
            File.WriteAllLines(Path.Combine(sDataDir, "tags.csv"), lstLine);

            string sError = VelvoVioPrilelio.RunTimeSeariesPatternSearch("tags.csv", new[] { 50, 90 }, 4, out _, out _);
            if (sError != "")
                return sError;
            // Skip(1) drops the header line, and only the first four starts are printed.
            IEnumerable<string> lstStart = File.ReadLines(Path.Combine(sDataDir, "motif104Idx.csv")).Skip(1).Take(4);
            Console.WriteLine("First motif starts of tag104: " + string.Join(", ", lstStart));
            return "";
        }

        // Two tight groups and one far point.
        private static string RunOutlierDetection()
        {
            float[,] aryPoint = { { 0, 0 }, { 0.5f, 0 }, { 0, 0.5f }, { 0.5f, 0.5f }, { 5, 5 }, { 5.5f, 5 }, { 5, 5.5f }, { 5.5f, 5.5f }, { 10, 10 } };
            LANRAVEXDataSet xDataSet = new LANRAVEXDataSet();
            for (int i = 0; i < aryPoint.GetLength(0); i++)
            {
                DataPoint xPt = new DataPoint { CaseID = i };
                xPt.m_lstValue.Add(aryPoint[i, 0]);
                xPt.m_lstValue.Add(aryPoint[i, 1]);
                xDataSet.m_dicKeyDataPoint.Add(i, xPt);
            }
            // By the disc rule of DataPoint.IdentifyCorePoint, each group point has its three
            // group neighbours at 0.5 or about 0.71, below 1.0, so its disc holds 4 points. (10,
            // 10) is about 6.36 from the nearest group point, so its disc holds only itself.
            string sError = ODUtils.DetectOutlierKdTree(1.0, 4, xDataSet, out List<DataPoint> lstCore, out List<DataPoint> lstNoise);
            foreach (DataPoint xPt in lstNoise)
            {
                Console.WriteLine($"Noise point {xPt.CaseID} at ({xPt.m_lstValue[0]}, {xPt.m_lstValue[1]})");
            }
            return sError;
        }
    }
}
