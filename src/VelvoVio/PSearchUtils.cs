/*
 * Finds stretches of a sampled time series whose shape resembles a pattern taken from the same
 * series, then aligns matches found in several series to shared time spans. Each sample is
 * represented by a character in a shape string and by a time, value and quality flag at the same
 * index. PatternSearch walks that string: BestQualitativeMatch picks a candidate window by
 * character comparison, EvaluateMatch scores it on time span, value range, character shape and
 * area, and ImproveMatch bisects its ends outward for a higher score. SetMatchStartEndTime then
 * steps minute by minute through per-series result lists, widening results that overlap in every
 * series to one common span and dropping the rest. Every method returns an empty string on
 * success, or an error text to which each method it passes through adds a Routine line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LANRAVEXLocalization.Properties;
using LANRAVEXUtils;

namespace VelvoVio
{
    /// <summary>
    /// Static helpers only; the class holds no fields, so all state travels through parameters and
    /// ref or out arguments.
    /// </summary>
    public class PSearchUtils
    {
        /// <summary>
        /// Reduces a raw shape string to its core: leading and trailing flat runs are cut down to
        /// one character each, inner doubled A–Z letters go to RemoveRepeatedCharFromPattern, and
        /// the kept range of the trimmed input comes back through idxStart and idxEnd.
        /// </summary>
        public static string ToFormattedPattern(
            string sPatternIn, 
            out int idxStart, 
            out int idxEnd, 
            out string sFormattedPattern)
        {
            string sError = "";
            // These -1 values survive every early error exit, so a caller that sees idxEnd <=
            // idxStart can treat null, blank or too-short input like a flat segment instead of a
            // failure, as BestQualitativeMatch and CalculateQualitativeSimilarity do.
            idxStart = -1;
            idxEnd = -1;
            sFormattedPattern = "";
            
            try
            {
                if (string.IsNullOrEmpty(sPatternIn))
                {
                    // Validation failures return early with a message from Resources and leave all
                    // outputs at their defaults.
                    sError = string.Format(Resources.InputPatternStringIsNullOrBlank);
                    goto Label_Return;
                }
                // Trimming happens before any index is taken, so idxStart and idxEnd count
                // positions in the trimmed string, not in the string passed in.
                sPatternIn = sPatternIn.Trim();
                if (string.IsNullOrEmpty(sPatternIn))
                {
                    sError = string.Format(Resources.InputPatternStringContainsBlankOnly);
                    goto Label_Return;
                }
                // Inputs of one or two characters stop here with both indexes still -1.
                if (sPatternIn.Length < 3)
                {
                    sError = string.Format(Resources.APatternDefinitionMustContainAtLeast3DataPoints);
                    goto Label_Return;
                }
                char[] aryPatternIn = sPatternIn.ToArray<char>();
                // idxEnd walks back from the last character over the run equal to it and stops on
                // that run's first character: for "AAABCC" it moves from 5 to 4 and halts on 'B'.
                idxEnd = aryPatternIn.Length - 1;
                char cPivot = aryPatternIn[idxEnd];
                for (int i = aryPatternIn.Length - 2; i >= 0; i--)
                {
                    if (aryPatternIn[i] == cPivot)
                    {
                        idxEnd--;
                    }
                    else
                    {
                        break;
                    }
                }
                // idxStart walks forward the same way and stops on the last character of the
                // leading run: for "AAABCC" it moves from 0 to 2.
                idxStart = 0;
                cPivot = aryPatternIn[0];
                for (int i = 1; i < aryPatternIn.Length; i++)
                {
                    if (aryPatternIn[i] == cPivot)
                    {
                        idxStart++;
                    }
                    else
                    {
                        break;
                    }
                }
                // Only an input made of one repeated character reaches this branch: "AAAA" drives
                // idxEnd down to 0 and idxStart up to 3. Any second distinct character keeps
                // idxStart below idxEnd.
                if (idxStart >= idxEnd)
                {
                    sError = string.Format(Resources.TheDefinedPatternIsAStraightLineAfterNoiseFiltering);
                    goto Label_Return;
                }
                // Keeps the range from the last leading-run character to the first trailing-run
                // character, inclusive: "AAABCC" gives Substring(2, 3), which is "ABC".
                sFormattedPattern = sPatternIn.Substring(idxStart, idxEnd - idxStart + 1);
                // Inner repeats are handled after the ends are cut, so idxStart and idxEnd keep
                // describing the range before this step, and the formatted string may be shorter
                // than idxEnd - idxStart + 1.
                sError = RemoveRepeatedCharFromPattern(ref sFormattedPattern);
                if (sError != "")
                {
                    goto Label_Return;
                }
                
            }
            catch (System.Exception ex)     // 封装exception
            {
                // Any exception becomes an error string carrying its message and stack trace
                // instead of escaping to the caller.
                sError = ex.Message + "\r\n" + ex.StackTrace;
            }

            Label_Return:
            if (sError != "")
            {
                // Appends the declaring type and method signature, so an error passed up through
                // several of these methods gains one Routine line per level.
                sError = sError + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sError;
        }

        // 将一模式字符中连续的同一字符去掉，例如“AABBCC”将被转换成“ABC”
        public static string RemoveRepeatedCharFromPattern(ref string sPattern)
        {
            string sError = "";
            try
            {
                // Only the 26 uppercase letters 'A' to 'Z' are handled; doubled lowercase letters,
                // digits or other characters are not touched by this method.
                int asc1 = 'A';
                for (int i = 0; i < 26; i++)
                {
                    string sC = ((char)(asc1 + i)).ToString();
                    string sTmp = sC + sC;
                    // Asks StringUtils.CompleteRepalce to replace each letter's doubled form with
                    // the single letter in sPattern, which it receives by ref; the first non-empty
                    // error ends the loop.
                    sError = StringUtils.CompleteRepalce(sTmp, sC, ref sPattern);
                    if (sError != "")
                    {
                        goto Label_Return;
                    }
                }
            }
            catch (System.Exception ex)     // 封装exception
            {
                sError = ex.Message + "\r\n" + ex.StackTrace;
            }
                Label_Return:
                if (sError != "")
                {
                    sError = sError + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
                }

            return sError;
        }
        // 模式搜索
        public static string PatternSearch(
            string sToBeSearched,
            List<DateTime> lstDateTime,
            List<float> lstValue,
            List<Int16> lstQual,
            List<float> lstK,
            List<float> lstB,
            string sPattern,
            int idxStartPattern,
            int idxEndPattern,
            float fPatternFlexibility,
            float fMaxSearchRange,
            float fWeightHorezontal,
            float fWeightVertical,
            float fWeightShapeQualitative,
            float fWeightShapeQuantitative,
            float fMinHorizontalScaleSimilarity,
            float fMinVerticalScaleSimilarity,
            float fMinQualitativeSimilarity,
            float fMinQuantitativeSimilarity,
            float fOverallSimilarityTol,
            out List<PSResult> lstPSResult)
        {
            // Walks the series from index 1 and, at each start, looks for a window whose shape
            // string best fits sPattern. It scores the window against the pattern range
            // idxStartPattern..idxEndPattern of the same lists, widens it with ImproveMatch and
            // records it. lstPSResult is created before anything can fail, so on error the caller
            // still gets the results saved so far.
            string sError = "";
            lstPSResult = new List<PSResult>();
            try
            {
                // The search limit is measured in OADate days: a pattern spanning 2.0 days with
                // fMaxSearchRange 3 lets BestQualitativeMatch grow a segment up to 6.0 days past
                // each start.
                double dMaxRangeInDays = (lstDateTime[idxEndPattern].ToOADate() - lstDateTime[idxStartPattern].ToOADate()) * fMaxSearchRange;
	
                int iNextIdx;
                char[] aryToBeSearched = sToBeSearched.ToArray<char>();
                List<float> lstPivotShapeDistanceS = new List<float>();
                List<int> lstPivotBestMatchIdx = new List<int>();
                int iPatternLen = sPattern.Length;
                // Allowed length slack on each side of the pattern, rounded up: flexibility 0.5 on
                // a 6-character pattern gives ceil(1.5) = 2, so normalized segments of 2 to 10
                // characters are considered.
                int iFlexibility = (int)Math.Ceiling(fPatternFlexibility * iPatternLen / 2.0f);
                for (int i = 0; i < aryToBeSearched.Length; i++)
                    {
                    lstPivotShapeDistanceS.Add(float.MaxValue);
                    lstPivotBestMatchIdx.Add(-1);
                    }

                // Index 0 is never used as a segment start; the first attempt begins at 1.
                iNextIdx = 1;
                // -1 puts no limit above 0 on how far the first ImproveMatch may move a start
                // back; after each save it becomes one past that match's end and is the floor for
                // the next backward widening.
                int iPreviousEndIdx = -1;
                int idxStartBestMatch, idxEndBestMatch;
                float fQualitativeSimilarity, fSmallestDiffPerChar;
                PSResult psResult;
                do
                {
                    #region "Identify potentially similar shape"
                    // Finds, among segments starting at iNextIdx, the one whose normalized shape
                    // string differs least per character from sPattern; fQualitativeSimilarity
                    // stays 0 when no segment was compared.
                    sError = BestQualitativeMatch(
                        lstQual,
                        sToBeSearched,
                        sPattern,
                        iNextIdx,
                        lstDateTime,
                        dMaxRangeInDays,
                        iFlexibility,
                        fMinHorizontalScaleSimilarity,
                        fMinVerticalScaleSimilarity,
                        fMinQualitativeSimilarity,
                        fMinQuantitativeSimilarity,
                        out idxStartBestMatch, 
                        out idxEndBestMatch, 
                        out fSmallestDiffPerChar,
                        out fQualitativeSimilarity);
                    if (sError != "")
                    {
                        goto Label_Return;
                    }
                    // No good enough shape match from here, so the start moves one sample on. In a
                    // do-while, continue jumps to the loop condition, so this still stops at the
                    // end of the data.
                    if (fQualitativeSimilarity < fMinQualitativeSimilarity)
                    {
                        iNextIdx++;
                        continue;
                    }
                    #endregion
            
                    #region "Evaluation on Similarity Details"
                    float fHorizontalScaleSimilarity;
                    float fVerticalScaleSimilarity;
                    float fQuantitativeSimilarity; 
                    float fOverallSimilarity;
                    bool bSuccessful;

                    // false makes EvaluateMatch keep the qualitative score just computed for this
                    // same window; bSuccessful comes back true only if every size, shape and
                    // overall threshold is met.
                    sError = EvaluateMatch(
                            sToBeSearched,
                            sPattern,
                            iFlexibility,
                            lstDateTime,
                            lstValue,
                            lstK,
                            lstB,
                            idxStartPattern,
                            idxEndPattern,
                            fPatternFlexibility,
                            fMaxSearchRange,
                            idxStartBestMatch,
                            idxEndBestMatch,
                            false,
                            fWeightHorezontal,
                            fWeightVertical,
                            fWeightShapeQualitative,
                            fWeightShapeQuantitative,
                            fMinHorizontalScaleSimilarity,
                            fMinVerticalScaleSimilarity,
                            fMinQualitativeSimilarity,
                            fMinQuantitativeSimilarity,
                            fOverallSimilarityTol,
                            out fHorizontalScaleSimilarity,
                            out fVerticalScaleSimilarity,
                            ref fQualitativeSimilarity,
                            out fQuantitativeSimilarity,
                            out fOverallSimilarity,
                            out bSuccessful);
                    if (sError != "")
                    {
                        goto Label_Return;
                    }
                    // A rejected candidate also advances the start by just one sample, so each
                    // neighbouring start is tried in turn.
                    if (!bSuccessful)
                    {
                        iNextIdx++;
                        continue;
                    }
					#endregion
                
                    #region "Adjust Match Boundary to Find Best Match"
                    // Bisects the start downward and the end upward for a higher overall score;
                    // the indexes and all five scores change in place only when a better window is
                    // found.
                    sError = ImproveMatch(
                        sToBeSearched,
                        sPattern,
                        iFlexibility,
                        lstDateTime,
                        lstValue,
                        lstK,
                        lstB,
                        idxStartPattern,
                        idxEndPattern,
                        fPatternFlexibility,
                        fMaxSearchRange,
                        iPreviousEndIdx,
                        ref idxStartBestMatch,
                        ref idxEndBestMatch,
                        fWeightHorezontal,
                        fWeightVertical,
                        fWeightShapeQualitative,
                        fWeightShapeQuantitative,
                        fMinHorizontalScaleSimilarity,
                        fMinVerticalScaleSimilarity,
                        fMinQualitativeSimilarity,
                        fMinQuantitativeSimilarity,
                        fOverallSimilarityTol,
                        ref fHorizontalScaleSimilarity,
                        ref fVerticalScaleSimilarity,
                        ref fQualitativeSimilarity,
                        ref fQuantitativeSimilarity,
                        ref fOverallSimilarity);
                    if (sError != "")
                    {
                        goto Label_Return;
                    }
                    #endregion

                    #region "Save Result"
                    // save match result
                    psResult = new PSResult(idxStartBestMatch,
                                            idxEndBestMatch,
                                            fHorizontalScaleSimilarity,
                                            fVerticalScaleSimilarity,
                                            fQualitativeSimilarity,
                                            fQuantitativeSimilarity,
                                            fOverallSimilarity);
                    // Times are stored with the result so SetMatchStartEndTime can compare matches
                    // across series by time rather than by index.
                    psResult.StartTime = lstDateTime[idxStartBestMatch];
                    psResult.EndTime   = lstDateTime[idxEndBestMatch];
                    lstPSResult.Add(psResult);

                    // Restarting at the saved end rather than one past it lets the next segment
                    // begin on this match's last sample.
                    iNextIdx = idxEndBestMatch;     // 只要保证下一轮寻找的最匹配尾（idxEndBestMatch）位于此时的最优匹配首和最优匹配尾之后即可。
                    // From now on ImproveMatch sets its backward far bound no lower than the
                    // sample after this match's end.
                    iPreviousEndIdx = idxEndBestMatch + 1;
                    #endregion
                } while (iNextIdx < lstDateTime.Count - 1);
            }
            catch (System.Exception ex)     // 封装exception
            {
                sError = ex.Message + "\r\n" + ex.StackTrace;
            }

            Label_Return:
            if (sError != "")
            {
                sError = sError + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sError;
        }
        //-----------------------------------------------------------------------------------------------------------
        // 微调匹配, 寻找局部最大匹配
        public static string ImproveMatch(string sToBeSearched,
            string sPattern,
            int iFlexibility,
            List<DateTime> lstDateTime,
            List<float> lstValue,
            List<float> lstK,
            List<float> lstB,
            int    idxStartPattern,
            int    idxEndPattern,
            float  fPatternFlexibility,
            float  fMaxSearchRange,
            int    idxLowerLimit,
            ref int idxStartBestMatch,
            ref int idxEndBestMatch,
            float  fWeightHorezontal,
            float  fWeightVertical,
            float  fWeightShapeQualitative,
            float  fWeightShapeQuantitative,
            float  fMinHorizontalScaleSimilarity,
            float  fMinVerticalScaleSimilarity,
            float  fMinQualitativeSimilarity,
            float  fMinQuantitativeSimilarity,
            float  fOverallSimilarityTol,
            ref float fHorizontalScaleSimilarity,
            ref float fVerticalScaleSimilarity,
            ref float fQualitativeSimilarity,
            ref float fQuantitativeSimilarity,
            ref float fOverallSimilarity)
        {
            // Runs two bisections in sequence: first over candidate starts below
            // idxStartBestMatch, then over candidate ends above idxEndBestMatch using the possibly
            // new start. Each trial window is fully re-evaluated, and a trial passes when
            // EvaluateMatch succeeds with an overall score at least equal to the current
            // fOverallSimilarity.
            string sError = "";
            // Holding values for the best trial; they are copied out only when bChange is set, so
            // these sentinels never reach the caller.
            float fHorizontalScaleSimilarityTmp = -1e35f;
            float fVerticalScaleSimilarityTmp = -1e35f;
            float fQualitativeSimilarityTmp = -1e35f;
            float fQuantitativeSimilarityTmp = -1e35f;
            float fOverallSimilarityTmp = -1e35f;
            int idxStartBestMatchTmp = -1;
            int idxEndBestMatchTmp = -1;
            float fHorizontalScaleSimilariy, fVerticalScaleSimilariy, fQualitativeSimilarityEval, fQuantitativeSimilarityEval, fOverallSimilarityEval;
            // Best overall score seen so far across both phases; a trial is recorded only when it
            // beats this strictly, so ties keep the earlier window.
            float fBestMatchOverallSimilarity = fOverallSimilarity;
            bool bSuccessful;
            int idxFarBound;
            int idxTrial = -1;
            int idxNearBound;
            try
            {
                // 微调匹配头
                idxNearBound = idxStartBestMatch;
                // The far limit is 100 match lengths below the start: start 200 and end 210 give
                // 200 - 1000 = -800, which is then raised to idxLowerLimit and to 0.
                idxFarBound = idxStartBestMatch - 100 * (idxEndBestMatch - idxStartBestMatch);
                if (idxFarBound < idxLowerLimit) idxFarBound = idxLowerLimit;
                if (idxFarBound < 0) idxFarBound = 0;
                bool bChange = false;
                while (true)
                {
                    // Bounds meeting means nothing remains to try; this also covers a far limit
                    // clamped up to the start itself.
                    if (idxFarBound == idxNearBound)
                    {
                        break;
                    }
                    // Adjacent bounds leave the far bound as the only untried index.
                    if (idxNearBound == idxFarBound + 1)
                    {
                        idxTrial = idxFarBound;
                    }
                    else
                    {
                        // Midpoint rounded toward the far bound: far 150 and near 200 give 175.
                        idxTrial = idxFarBound + (idxNearBound - idxFarBound) / 2;
                    }
                    // A ref argument must be assigned before the call; with re-evaluation on,
                    // EvaluateMatch replaces this value with a fresh qualitative score.
                    fQualitativeSimilarityEval = -1e35f;
                    sError = EvaluateMatch(
                        sToBeSearched, 
                        sPattern, 
                        iFlexibility,
                        lstDateTime,
                        lstValue,
                        lstK,
                        lstB,
                        idxStartPattern,
                        idxEndPattern,
                        fPatternFlexibility,
                        fMaxSearchRange,
                        idxTrial,
                        idxEndBestMatch,
                        true,
                        fWeightHorezontal,
                        fWeightVertical,
                        fWeightShapeQualitative,
                        fWeightShapeQuantitative,
                        fMinHorizontalScaleSimilarity,
                        fMinVerticalScaleSimilarity,
                        fMinQualitativeSimilarity,
                        fMinQuantitativeSimilarity,
                        fOverallSimilarityTol,
                        out fHorizontalScaleSimilariy, 
                        out fVerticalScaleSimilariy, 
                        ref fQualitativeSimilarityEval,
                        out fQuantitativeSimilarityEval, 
                        out fOverallSimilarityEval,
                        out bSuccessful);
                    if (sError != "")
                    {
                        goto Label_Return;
                    }
                    // A passing trial moves the near bound out to it, so the next trial reaches
                    // further away; a failing one moves the far bound in. Passing starts are thus
                    // treated as one unbroken run next to the current start, and a start beyond a
                    // failure is not tried again.
                    if (bSuccessful && fOverallSimilarityEval >= fOverallSimilarity)
                    {
                        if (fOverallSimilarityEval > fBestMatchOverallSimilarity)
                        {
                            fBestMatchOverallSimilarity = fOverallSimilarityEval;
                            bChange = true;

                            fHorizontalScaleSimilarityTmp = fHorizontalScaleSimilariy;
                            fVerticalScaleSimilarityTmp = fVerticalScaleSimilariy;
                            fQualitativeSimilarityTmp = fQualitativeSimilarityEval;
                            fQuantitativeSimilarityTmp = fQuantitativeSimilarityEval;
                            fOverallSimilarityTmp = fOverallSimilarityEval;
                            idxStartBestMatchTmp = idxTrial;
                        }
                        // A pass at the far bound means the widest allowed window works, so
                        // nothing further out is left to test.
                        if (idxTrial == idxFarBound)
                        {
                            break;
                        }
                        idxNearBound = idxTrial;
                    }
                    else
                    {
                        if (idxTrial == idxFarBound)
                        {
                            break;
                        }
                        idxFarBound = idxTrial;
                    }
                }
                // Copies the best start and its five scores back only when some trial beat the
                // score passed in; otherwise every ref value keeps what the caller gave.
                if (bChange)
                {
                    idxStartBestMatch = idxStartBestMatchTmp;
                    fHorizontalScaleSimilarity = fHorizontalScaleSimilarityTmp;
                    fVerticalScaleSimilarity = fVerticalScaleSimilarityTmp;
                    fQualitativeSimilarity = fQualitativeSimilarityTmp;
                    fQuantitativeSimilarity = fQuantitativeSimilarityTmp;
                    fOverallSimilarity = fOverallSimilarityTmp;
                }

                // 微调匹配尾
                idxNearBound = idxEndBestMatch;
                // Same search upward from the end, sized from the window as it now stands: start
                // 175 and end 210 allow ends up to 210 + 3500, clamped to the last sample.
                idxFarBound = idxEndBestMatch + 100 * (idxEndBestMatch - idxStartBestMatch);
                if (idxFarBound >= lstDateTime.Count) idxFarBound = lstDateTime.Count - 1;

                bChange = false;
                while (true)
                {
                    if (idxFarBound == idxNearBound)
                    {
                        break;
                    }
                    if (idxFarBound == idxNearBound + 1)
                    {
                        idxTrial = idxFarBound;
                    }
                    else
                    {
                        // Midpoint rounded toward the near bound this time, since the far bound
                        // lies above: near 210 and far 260 give 235.
                        idxTrial = idxNearBound + (idxFarBound - idxNearBound) / 2;
                    }
                    fQualitativeSimilarityEval = -1e35f;
                    sError = EvaluateMatch(
                        sToBeSearched, 
                        sPattern, 
                        iFlexibility,
                        lstDateTime,
                        lstValue,
                        lstK,
                        lstB,
                        idxStartPattern,
                        idxEndPattern,
                        fPatternFlexibility,
                        fMaxSearchRange,
                        idxStartBestMatch,
                        idxTrial,
                        true,
                        fWeightHorezontal,
                        fWeightVertical,
                        fWeightShapeQualitative,
                        fWeightShapeQuantitative,
                        fMinHorizontalScaleSimilarity,
                        fMinVerticalScaleSimilarity,
                        fMinQualitativeSimilarity,
                        fMinQuantitativeSimilarity,
                        fOverallSimilarityTol,
                        out fHorizontalScaleSimilariy, 
                        out fVerticalScaleSimilariy, 
                        ref fQualitativeSimilarityEval,
                        out fQuantitativeSimilarityEval, 
                        out fOverallSimilarityEval,
                        out bSuccessful);
                    if (sError != "")
                    {
                        goto Label_Return;
                    }

                    // fOverallSimilarity may already hold the improved score from the start phase,
                    // so end trials must match or beat the widened window, not the original one.
                    if (bSuccessful && fOverallSimilarityEval >= fOverallSimilarity)
                    {
                        if (fOverallSimilarityEval > fBestMatchOverallSimilarity)
                        {
                            fBestMatchOverallSimilarity = fOverallSimilarityEval;
                            bChange = true;

                            fHorizontalScaleSimilarityTmp = fHorizontalScaleSimilariy;
                            fVerticalScaleSimilarityTmp = fVerticalScaleSimilariy;
                            fQualitativeSimilarityTmp = fQualitativeSimilarityEval;
                            fQuantitativeSimilarityTmp = fQuantitativeSimilarityEval;
                            fOverallSimilarityTmp = fOverallSimilarityEval;
                            idxEndBestMatchTmp = idxTrial;
                        }
                        if (idxTrial == idxFarBound)
                        {
                            break;
                        }
                        idxNearBound = idxTrial;
                    }
                    else
                    {
                        if (idxTrial == idxFarBound)
                        {
                            break;
                        }
                        idxFarBound = idxTrial;
                    }
                }
                // Commits the best end found; the start chosen in the first phase stays.
                if (bChange)
                {
                    idxEndBestMatch = idxEndBestMatchTmp;
                    fHorizontalScaleSimilarity = fHorizontalScaleSimilarityTmp;
                    fVerticalScaleSimilarity = fVerticalScaleSimilarityTmp;
                    fQualitativeSimilarity = fQualitativeSimilarityTmp;
                    fQuantitativeSimilarity = fQuantitativeSimilarityTmp;
                    fOverallSimilarity = fOverallSimilarityTmp;
                }
            }
            catch (System.Exception ex)     // 封装exception
            {
                sError = ex.Message + "\r\n" + ex.StackTrace;
            }

            Label_Return:
            if (sError != "")
            {
                sError = sError + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sError;
        }
        //-----------------------------------------------------------------------------------------------------------
        // 计算最匹配的趋势类型
        public static string BestQualitativeMatch(List<Int16> lstQual,
            string sToBeSearched,
            string sPattern,
            int iNextIdx,
            List<DateTime> lstDateTime,
            double dMaxRangeInDays,
            int iFlexibility,
            float  fMinHorizontalScaleSimilarity,
            float  fMinVerticalScaleSimilarity,
            float  fMinQualitativeSimilarity,
            float  fMinQuantitativeSimilarity,
            out int idxStartBestMatch,
            out int idxEndBestMatch,
            out float fSmallestDiffPerChar,
            out float fQualitativeSimilarity)

        {
            // Grows a segment from iNextIdx one sample at a time, normalizes each with
            // ToFormattedPattern, pads the shorter of segment and pattern to the longer, and keeps
            // the segment whose character difference per position is lowest. Growth stops on the
            // time limit, a sample with quality 1, a segment too long for the slack, or enough
            // consecutive non-improving tries once the best score is acceptable.
            string sError = "";
            idxStartBestMatch = -1;
            idxEndBestMatch = -1;
            // float.MaxValue makes the first compared segment always become the best; if none is
            // compared, both indexes stay -1 and the similarity stays 0.
            fSmallestDiffPerChar = float.MaxValue;
            fQualitativeSimilarity = 0.0f;

            try
            {
                int iPatternLen = sPattern.Length;
                int iMinIdx;
                // Normalized segments longer than this end the search.
                int iMaxIdx = iPatternLen + iFlexibility + iFlexibility;

                int idxStart;
                int idxEnd;
                string sToBeSearchedSegmentNormalized;
                string sToBeSearchedSegmentNormalizedPadded;
                string sPatternPadded;
                // After three times the pattern length of consecutive tries without a lower
                // difference the search may stop: 18 tries for a 6-character pattern.
                int iMiscountTol = iPatternLen * 3;
                int iMiscount;
                float fDiffPerChar;
                // The loop limit is the string length, while the same index reads lstDateTime and
                // lstQual, so each character stands for the sample at the same position in those
                // lists.
                int cnt = sToBeSearched.Length;
                // Shortest normalized segment accepted, never below 1: a 3-character pattern with
                // slack 2 gives 3 - 4 = -1, raised to 1.
                iMinIdx = iPatternLen - iFlexibility - iFlexibility;
                if (iMinIdx < 1) iMinIdx = 1;

                // Latest time a segment may end, in OADate days: the start time plus the span
                // allowed by PatternSearch.
                double oadateNext = lstDateTime[iNextIdx].ToOADate() + dMaxRangeInDays;
                iMiscount = 0;
                // The first end index gives a raw segment of iMinIdx + 1 characters, since
                // normalizing never makes a segment longer than its raw form.
                for (int i = iNextIdx + iMinIdx; i < cnt; i++)
                {
                    // Growth stops at the first sample past the time limit rather than skipping
                    // it.
                    if (lstDateTime[i].ToOADate() > oadateNext)
                    {
                        break;
                    }
                    // A quality flag of 1 ends the growth, so no segment reaches or crosses such a
                    // sample.
                    if (lstQual[i] == 1)           // 奇异点
                    {
                        break;
                    }
                    #region "去掉重复字符"
                    // The segment from iNextIdx to i is normalized; idxStart and idxEnd come back
                    // relative to iNextIdx.
                    sError = PSearchUtils.ToFormattedPattern(sToBeSearched.Substring(iNextIdx, i - iNextIdx + 1), out idxStart, out idxEnd, out sToBeSearchedSegmentNormalized);
                    // A flat segment, or one ToFormattedPattern refused as blank or under 3
                    // characters (indexes -1), is skipped and its error cleared; this test must
                    // come before the error test or such segments would abort the search.
                    if (idxEnd <= idxStart)
                    {
                        sError = "";
                        continue;
                    }
                    if (sError != "")
                    {
                        goto Label_Return;
                    }
                    #endregion
                    #region "是否太短"
                    int iPttnLen = sToBeSearchedSegmentNormalized.Length;
                    // Too short after normalization: skipped without counting as a miss, so growth
                    // continues.
                    if (iPttnLen < iMinIdx)
                    {
                        continue;
                    }
                    // 选取更长的一个做基准，短的一个撑展开来
                    if (iPttnLen < iPatternLen)
                    {
                        // A segment shorter than the pattern has its first and last characters
                        // repeated outward until it reaches the pattern's length.
                        sError = PadString(iFlexibility, sToBeSearchedSegmentNormalized, iPatternLen, out sToBeSearchedSegmentNormalizedPadded);
                        if (sError != "")
                        {
                            goto Label_Return;
                        }
                        sPatternPadded = sPattern;
                    }
                    else if (iPttnLen > iPatternLen)
                    {
                        // Too long for the slack: the search stops here instead of trying longer
                        // segments.
                        if (iPttnLen > iMaxIdx)
                        {
                            break;
                        }
                        // A segment longer than the pattern gets the pattern padded instead, so
                        // the compared strings always have equal length.
                        sError = PadString(iFlexibility, sPattern, iPttnLen, out sPatternPadded);
                        if (sError != "")
                        {
                            goto Label_Return;
                        }
                        sToBeSearchedSegmentNormalizedPadded = sToBeSearchedSegmentNormalized;
                    }
                    else
                    {
                        sToBeSearchedSegmentNormalizedPadded = sToBeSearchedSegmentNormalized;
                        sPatternPadded = sPattern;
                    }
                    #endregion
                    #region "比较趋势"
                    // Compares position by position over the padded pattern's length.
                    sError = CompareSamplePattern(sToBeSearchedSegmentNormalizedPadded, sPatternPadded, out fDiffPerChar);
                    if (sError != "")
                    {
                        goto Label_Return;
                    }
                    // A strictly lower difference replaces the best and resets the miss count. The
                    // stored match skips the flat ends: segment "AABCC" from iNextIdx 10 gives
                    // idxStart 1 and idxEnd 3, so the match is samples 11 to 13.
                    if (fDiffPerChar < fSmallestDiffPerChar)
                    {
                        iMiscount = 0;
                        idxStartBestMatch = iNextIdx + idxStart;
                        idxEndBestMatch = iNextIdx + idxEnd;
                        fSmallestDiffPerChar = fDiffPerChar;
                        // Similarity falls by 1/12 for each unit of average character-code
                        // difference: an average of 3 gives 1 - 3/12 = 0.75, and averages above 12
                        // give negative scores.
                        fQualitativeSimilarity = 1.0f - fDiffPerChar / 12.0f;
                    }
                    else
                    {
                        // Misses count only compared segments; skipped ones neither add to nor
                        // reset the count.
                        iMiscount++;
                        if (iMiscount >= iMiscountTol)
                        {
                            // Stopping on misses needs an acceptable best score; without one,
                            // growth carries on until another limit is hit.
                            if (fQualitativeSimilarity >= fMinQualitativeSimilarity)
                            {
                               break;
                            }
                        }
                    }
                    #endregion
                }
            }
            catch (System.Exception ex)     // 封装exception
            {
                sError = ex.Message + "\r\n" + ex.StackTrace;
            }

            Label_Return:
            if (sError != "")
            {
                sError = sError + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sError;
        }
        //-----------------------------------------------------------------------------------------------------------
        // 计算趋势
        public static string CalculateQualitativeSimilarity(
            string sToBeSearched,
            string sPattern,
            int iFlexibility,
            int idxStartMatch,
            int idxEndMatch,
            out float fQualitativeSimilarity)
        {
            // Scores one fixed window the way BestQualitativeMatch scores each candidate, without
            // searching; EvaluateMatch calls it when a window's ends may have moved.
            string sError = "";
            // Zero is the result for a flat, too short or too long window, and such windows return
            // no error.
            fQualitativeSimilarity = 0.0f;
            try
            {
                int iPatternLen = sPattern.Length;
                int iMinIdx;
                int iMaxIdx = iPatternLen + iFlexibility + iFlexibility;

                int cnt = sToBeSearched.Length;
                iMinIdx = iPatternLen - iFlexibility - iFlexibility;
                if (iMinIdx < 1) iMinIdx = 1;

                int idxStart;
                int idxEnd;
                string sToBeSearchedSegmentNormalized;
                string sToBeSearchedSegmentNormalizedPadded;
                string sPatternPadded;
                #region "去掉重复字符"
                sError = PSearchUtils.ToFormattedPattern(sToBeSearched.Substring(idxStartMatch, idxEndMatch - idxStartMatch + 1), out idxStart, out idxEnd, out sToBeSearchedSegmentNormalized);
                // Flat or refused windows return no error and a score of 0.
                if (idxEnd <= idxStart)
                {
                    sError = "";
                    goto Label_Return;
                }
                if (sError != "")
                {
                    goto Label_Return;
                }
                #endregion
                #region "是否太短"
                int iPttnLen = sToBeSearchedSegmentNormalized.Length;
                if (iPttnLen < iMinIdx)
                {
                    goto Label_Return;
                }
                // 选取更长的一个做基准，短的一个撑展开来
                if (iPttnLen < iPatternLen)
                {
                    sError = PadString(iFlexibility, sToBeSearchedSegmentNormalized, iPatternLen, out sToBeSearchedSegmentNormalizedPadded);
                    if (sError != "")
                    {
                        goto Label_Return;
                    }
                    sPatternPadded = sPattern;
                }
                else if (iPttnLen > iPatternLen)
                {
                    // Unlike the search, an over-long window only leaves the score at 0.
                    if (iPttnLen > iMaxIdx)
                    {
                        goto Label_Return;
                    }
                    sError = PadString(iFlexibility, sPattern, iPttnLen, out sPatternPadded);
                    if (sError != "")
                    {
                        goto Label_Return;
                    }
                    sToBeSearchedSegmentNormalizedPadded = sToBeSearchedSegmentNormalized;
                }
                else
                {
                    sToBeSearchedSegmentNormalizedPadded = sToBeSearchedSegmentNormalized;
                    sPatternPadded = sPattern;
                }
                #endregion
                #region "比较趋势"
                float fDiffPerChar;
                sError = CompareSamplePattern(sToBeSearchedSegmentNormalizedPadded, sPatternPadded, out fDiffPerChar);
                if (sError != "")
                {
                    goto Label_Return;
                }
                // Same mapping as the search: an average difference of 1.5 gives 1 - 1.5/12 =
                // 0.875.
                fQualitativeSimilarity = 1.0f - fDiffPerChar / 12.0f;
                #endregion

            }
            catch (System.Exception ex)     // 封装exception
            {
                sError = ex.Message + "\r\n" + ex.StackTrace;
            }

            Label_Return:
            if (sError != "")
            {
                sError = sError + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sError;
        }
        //-----------------------------------------------------------------------------------------------------------
        // 将一字符串（sIn）两端延长到一定长度（nLenToMatch）
        public static string PadString(int iFlexibility, string sIn, int nLenToMatch, out string sModified)
        {
            // Extends sIn to nLenToMatch by repeating its first character on the left and its last
            // on the right, with any odd extra going left.
            string sError = "";
            // If padding fails, sModified still holds the unpadded input.
            sModified = sIn;
            try
            {
                string sFirstChar;
                string sLastChar;
                int iLack;
                int nPadLeftLen;
                int nPadRightLen;
                int len = sIn.Length;
                // "ABC" to length 6 lacks 3: right gets 3 / 2 = 1, left gets 1 + 3 % 2 = 2, giving
                // "AAABCC". A target no longer than sIn gives a zero or negative lack, so neither
                // loop runs and sIn comes back unchanged.
                iLack = nLenToMatch - len;
                nPadRightLen = iLack / 2;
                nPadLeftLen = nPadRightLen + iLack % 2;
                // An empty sIn makes Substring throw, which is returned as an error.
                sFirstChar = sIn.Substring(0, 1);
                sLastChar = sIn.Substring(len - 1);
                string sPad = "";
                for (int i = 0; i < nPadLeftLen; i++)
                {
                    sPad = sPad + sFirstChar;
                }
                sModified = sPad + sIn;
                for (int i = 0; i < nPadRightLen; i++)
                {
                    sModified = sModified + sLastChar;
                }
            }
            catch (System.Exception ex)     // 封装exception
            {
                sError = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (sError != "")
            {
                sError = sError + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sError;
        }
        //-----------------------------------------------------------------------------------------------------------
        // 比较趋势
        public static string CompareSamplePattern(
            string sSample, 
            string sPattern, 
            out float fDiffPerChar)
        {
            // Sums absolute differences of character codes position by position and divides by the
            // pattern length, so letters far apart in code order count as more different.
            string sError = "";
            fDiffPerChar = float.MaxValue;
            try
            {
                char[] aSample = sSample.ToCharArray();
                char[] aPattern = sPattern.ToCharArray();
                int iDiff = 0;
                int iDt;
                // Runs over the pattern's length, so a shorter sample raises an index error that
                // is returned as an error string; extra sample characters are ignored.
                for (int i = 0; i < aPattern.Length; i++)
                {
                    iDt = Math.Abs(aSample[i] - aPattern[i]);
                    iDiff += iDt;
                }
                // "ABD" against "ABC" differs by 1 in one place: 1 / 3 ≈ 0.33. An empty pattern
                // gives 0 / 0, which is NaN in float arithmetic.
                fDiffPerChar = (float)iDiff / aPattern.Length;

            }
            catch (System.Exception ex)     // 封装exception
            {
                sError = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (sError != "")
            {
                sError = sError + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sError;
            
        }
        //-----------------------------------------------------------------------------------------------------------
        // 评定匹配水平
        public static string EvaluateMatch(
            string sToBeSearched,
            String sPattern,
            int iFlexibility,
            List<DateTime> lstDateTime,
            List<float> lstValue,
            List<float> lstK,
            List<float> lstB,
            int idxStartPattern,
            int idxEndPattern,
            float fPatternFlexibility,
            float fMaxSearchRange,
            int idxStartBestMatch,
            int idxEndBestMatch,
            bool bReEvaluateQualitativeSimilarity,
            float fWeightHorezontal,
            float fWeightVertical,
            float fWeightShapeQualitative,
            float fWeightShapeQuantitative,
            float fMinHorizontalScaleSimilarity,
            float fMinVerticalScaleSimilarity,
            float fMinQualitativeSimilarity,
            float fMinQuantitativeSimilarity,
            float fOverallSimilarityTol,
            out float fHorizontalScaleSimilarity,
            out float fVerticalScaleSimilarity,
            ref float fQualitativeSimilarity,
            out float fQuantitativeSimilarity,
            out float fOverallSimilarity,
            out bool bSuccessful)
        {
            // Applies gates in fixed order: qualitative (only when re-evaluating), horizontal span
            // ratio, vertical range ratio, area-based quantitative score, then the weighted
            // overall score. The first gate missed returns no error and leaves bSuccessful false;
            // scores computed before it keep their values in the out parameters.
            string sError = "";
            fHorizontalScaleSimilarity = 0;
            fVerticalScaleSimilarity = 0;
            fQuantitativeSimilarity = 0;
            fOverallSimilarity = 0;
            bSuccessful = false;
            try
            {
                // The missing value marks a time at which one side has no sample of its own. Those
                // entries are filled by NumericalUtils.CalculateMissingValues before any area is
                // taken.
                float fPlaceholder = NumericalUtils.m_fMissingValue;
                // 若bReEvaluateQualitativeSimilarity为真，则重新计算趋势相似度
                if (bReEvaluateQualitativeSimilarity)
                {
                    // Recomputed because the window's ends may have moved since the shape search,
                    // as in ImproveMatch.
                    sError = CalculateQualitativeSimilarity(sToBeSearched, sPattern, iFlexibility, idxStartBestMatch, idxEndBestMatch, out fQualitativeSimilarity);
                    if (sError != "")
                    {
                        goto Label_Return;
                    }
                    if (fQualitativeSimilarity < fMinQualitativeSimilarity)
                    {
                        goto Label_Return;
                    }
                }
                // 横向尺度比较
                double dYHAxisRangeOfPattern = lstDateTime[idxEndPattern].ToOADate() - lstDateTime[idxStartPattern].ToOADate();
                // Time spans of the pattern and the candidate window, in OADate days.
                double dYHAxisRangeOfBestMatch = lstDateTime[idxEndBestMatch].ToOADate() - lstDateTime[idxStartBestMatch].ToOADate();
                double _fHorizontalS;
                bool bPatternWider;
                // Horizontal similarity is the shorter span over the longer, so it lies in 0..1:
                // spans of 2 and 4 days give 0.5 either way round.
                if (dYHAxisRangeOfPattern >= dYHAxisRangeOfBestMatch)
                {
                    _fHorizontalS = dYHAxisRangeOfBestMatch / dYHAxisRangeOfPattern;
                    bPatternWider = false;
                }
                else
                {
                    _fHorizontalS = (float)(dYHAxisRangeOfPattern / dYHAxisRangeOfBestMatch);
                    // bPatternWider is set true here, where the pattern's span is the shorter one;
                    // its branch below maps the window's times onto the pattern's.
                    bPatternWider = true;
                }
                fHorizontalScaleSimilarity = (float)_fHorizontalS;
                if (fHorizontalScaleSimilarity < fMinHorizontalScaleSimilarity)
                {
                    goto Label_Return;
                }
                // 纵向尺度比较
                float fVerticalRangeOfPattern;
                float fVerticalRangeOfBestMatch;
                // GetScale gives max minus min over each inclusive range.
                sError = GetScale(lstValue, idxStartPattern, idxEndPattern, out fVerticalRangeOfPattern);
                if (sError != "")
                {
                    goto Label_Return;
                }
                sError = GetScale(lstValue, idxStartBestMatch, idxEndBestMatch, out fVerticalRangeOfBestMatch);
                if (sError != "")
                {
                    goto Label_Return;
                }
                bool bPatternHigher;
                // Vertical similarity is the smaller range over the larger; bPatternHigher is true
                // when the window's range is the larger.
                if (fVerticalRangeOfPattern >= fVerticalRangeOfBestMatch)
                {
                    fVerticalScaleSimilarity = fVerticalRangeOfBestMatch/fVerticalRangeOfPattern;
                    bPatternHigher = false;
                }
                else
                {
                    fVerticalScaleSimilarity = fVerticalRangeOfPattern/fVerticalRangeOfBestMatch;
                    bPatternHigher = true;
                }
                if (fVerticalScaleSimilarity < fMinVerticalScaleSimilarity)
                {
                    goto Label_Return;
                }
                // 满足对尺寸的最低要求，可以着手比较了
                List <DateTime> lstComparableTime;
                List<FloatValuePair> lstComparable;
                int idx = 0;
                bool bFound = false;
                // The side with the shorter span supplies the base time grid, and the longer
                // side's sample times are compressed onto it by the span ratio; each entry pairs a
                // pattern value with a window value.
                if (bPatternWider)      // Wider Pattern, Narrower Best Match, Needs to Expand best match to match with pattern
                {
                    // Insert the interested best match to the comparable list
                    lstComparableTime = new List<DateTime>();
                    lstComparable = new List<FloatValuePair>();
                    // Base grid: the pattern's own times and values, with the window side marked
                    // missing.
                    for (int i = idxStartPattern; i <= idxEndPattern; i++)
                    {
                        lstComparableTime.Add(lstDateTime[i]);
                        lstComparable.Add(new FloatValuePair(lstValue[i], fPlaceholder));
                    }
                    DateTime dtStart = lstDateTime[idxStartPattern];
                    double oadatePatternStart = dtStart.ToOADate();
                    double oadateMatchStart = lstDateTime[idxStartBestMatch].ToOADate();

                    for (int i = idxStartBestMatch; i <= idxEndBestMatch; i++)
                    {
                        // Both starts map to the first grid entry, so the window's first value
                        // fills it directly without a search.
                        if (i == idxStartBestMatch)
                        {
                            lstComparable[0].ValueMatch = lstValue[i];
                            continue;
                        }
                        // Maps a window time onto the pattern's axis: ratio 0.5 and a sample 2
                        // days after the window start give a time 1 day after the pattern start.
                        DateTime dtMatch = DateTime.FromOADate(oadatePatternStart + _fHorizontalS * (lstDateTime[i].ToOADate() - oadateMatchStart));
                        // idx is used as the entry to fill when a grid time equals the mapped
                        // time, and as the insertion point otherwise; both lists are inserted at
                        // the same idx, so they stay aligned.
                        sError = LANRAVEXTime.BSearchForMatch(lstComparableTime, dtMatch, ref bFound, ref idx);
                        if (sError != "")
                        {
                            goto Label_Return;
                        }
                        if (bFound)
                        {
                            lstComparable[idx].ValueMatch = lstValue[i];
                        }
                        else
                        {
                            lstComparableTime.Insert(idx, dtMatch);
                            // A new time carries the window value with the pattern side marked
                            // missing.
                            lstComparable.Insert(idx, new FloatValuePair(fPlaceholder, lstValue[i]));
                        }
                    }
                }
                else
                {
                    // Insert the interested pattern to the comparable list
                    lstComparableTime = new List<DateTime>();
                    lstComparable = new List<FloatValuePair>();
                    // Mirror case: the window's times form the grid and the pattern's times are
                    // compressed onto it with the ratio window span over pattern span.
                    for (int i = idxStartBestMatch; i <= idxEndBestMatch; i++)
                    {
                        lstComparableTime.Add(lstDateTime[i]);
                        lstComparable.Add(new FloatValuePair(fPlaceholder, lstValue[i]));
                    }
                    DateTime dtStart = lstDateTime[idxStartBestMatch];
                    double oadateMatchStart = dtStart.ToOADate();
                    double oadatePatternStart = lstDateTime[idxStartPattern].ToOADate();
                    for (int i = idxStartPattern; i <= idxEndPattern; i++)
                    {
                        if (i == idxStartPattern)
                        {
                            // idx is reset so the first pattern value lands on the first grid
                            // entry.
                            idx = 0;
                            lstComparable[idx].ValuePattern = lstValue[i];
                            continue;
                        }
                        DateTime dtMatch = DateTime.FromOADate(oadateMatchStart + _fHorizontalS * (lstDateTime[i].ToOADate() - oadatePatternStart));
                        sError = LANRAVEXTime.BSearchForMatch(lstComparableTime, dtMatch, ref bFound, ref idx);
                        if (sError != "")
                        {
                            goto Label_Return;
                        }
                        if (bFound)
                        {
                            lstComparable[idx].ValuePattern = lstValue[i];
                        }
                        else
                        {
                            lstComparableTime.Insert(idx, dtMatch);
                            lstComparable.Insert(idx, new FloatValuePair(lstValue[i], fPlaceholder));
                        }
                    }
                }
                sError = NumericalUtils.CalculateMissingValues(lstComparableTime, lstComparable);
                if (sError != "")
                {
                    goto Label_Return;
                }
                // Scales the side with the larger range down by the vertical ratio: pattern range
                // 10 and window range 5 give 0.5, so every pattern value is halved. The raw values
                // are multiplied, not their distance from a minimum.
                for (int i = 0; i < lstComparable.Count; i++)
                {
                    if (bPatternHigher)
                    {
                        lstComparable[i].ValueMatch = lstComparable[i].ValueMatch * fVerticalScaleSimilarity;
                    }
                    else
                    {
                        lstComparable[i].ValuePattern = lstComparable[i].ValuePattern * fVerticalScaleSimilarity;
                    }
                }
                #region "计算数量相似度"
                float fArea = 0;
                float fAreaDiff = 0;
                float fSumArea = 0;
                float fSumAreaDiff = 0;
                // For each pair of neighbouring grid times, MathUtils.GetAreaAndDifference returns
                // an area and an area difference from the elapsed time and both sides' values at
                // each end; their sums feed the quantitative score.
                for (int i = 1; i < lstComparable.Count; i++)
                {
                    sError = MathUtils.GetAreaAndDifference(
                        lstComparableTime[i] - lstComparableTime[i-1],
                        lstComparable[i-1].ValuePattern,
                        lstComparable[i].ValuePattern,
                        lstComparable[i-1].ValueMatch,
                        lstComparable[i].ValueMatch,
                        ref fArea, ref fAreaDiff);
                    if (sError != "")
                    {
                        goto Label_Return;
                    }
                    fSumAreaDiff += fAreaDiff;
                    fSumArea += fArea;
                }
                // Quantitative similarity is one minus the share of the total area that differs:
                // area 20 with difference 5 gives 0.75.
                fQuantitativeSimilarity = 1.0f - fSumAreaDiff / fSumArea;
                if (fQuantitativeSimilarity < fMinQuantitativeSimilarity)
                {
                    goto Label_Return;
                }
                #endregion
                // 计算综合水准
                fOverallSimilarity = fWeightHorezontal * fHorizontalScaleSimilarity
                    + fWeightVertical * fVerticalScaleSimilarity
                    + fWeightShapeQualitative * fQualitativeSimilarity
                    + fWeightShapeQuantitative * fQuantitativeSimilarity;
                // Weights are applied as given, with no normalization: weights of 0.25 each on
                // scores 0.9, 0.8, 0.75 and 0.75 give 0.8.
                if (fOverallSimilarity < fOverallSimilarityTol)
                {
                    goto Label_Return;
                }
                // Reached only when every gate has passed.
                bSuccessful = true;
            }
            catch (System.Exception ex)     // 封装exception
                {
                sError = ex.Message + "\r\n" + ex.StackTrace;
                }

            Label_Return:
            if (sError != "")
            {
                sError = sError + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sError;
        }
        //---------------------------------------------------------------------
        // 找出一段形态的垂直刻度（最大值与最小值之差）
        public static string GetScale(List<float> lstValue, int idxStart, int idxEnd, out float fScale)
        {
            // Returns the value range over idxStart..idxEnd inclusive.
            string sError = "";
            fScale = 0;
            try
            {
                // The first value replaces both sentinels; if idxStart exceeds idxEnd the loop
                // does not run and the result is -1e35 - 1e35 = -2e35.
                float fMax = -1e35f;
                float fMin = 1e35f;
                for (int i = idxStart; i <= idxEnd; i++)
                {
                    if (lstValue[i] > fMax)
                    {
                        fMax = lstValue[i];
                    }
                    if (lstValue[i] < fMin)
                    {
                        fMin = lstValue[i];
                    }
                }
                fScale = fMax - fMin;
            }
            catch (System.Exception ex)     // 封装exception
            {
                sError = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (sError != "")
            {
                sError = sError + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sError;
        }

        #region "汇合匹配"
        /// <summary>
        /// Aligns pattern-search results from several series. It steps through the combined time
        /// range one minute at a time, and whenever the current minute lies inside a result in
        /// every series, those results all get one shared start and end. Results never part of such
        /// a shared match are removed afterwards. Each outer list is indexed by series, and the
        /// per-series pointers only move forward, so results are read in list order.
        /// </summary>
        public static string SetMatchStartEndTime(
            ref List<List<PSResult>> lstPSResultList,
            List<List<Int16>> lstQualList,
            List<List<DateTime>> lstDateTimeList)
        {
            string sError = "";
            try
            {
                List<int> lstStartFromIdx;
                int iParaCnt = lstPSResultList.Count;
                lstStartFromIdx = new List<int>();
                DateTime dtCurrentTime, dtCombinedStart, dtCombinedEnd;
                // The combined range comes from LANRAVEXTime.GetCombinedStartEndTime over all
                // series.
                sError = LANRAVEXTime.GetCombinedStartEndTime(lstDateTimeList, out dtCombinedStart, out dtCombinedEnd);
                if (sError != "")
                {
                    goto Label_Return;
                }
                // One minute per step; after a shared match, the clock resumes one minute past its
                // end.
                TimeSpan ts = TimeSpan.FromMinutes(1);
                dtCurrentTime = dtCombinedStart;
                bool bIsInMatch;
                bool bIsInMatchTmp;
                int iNextId;
                DateTime dtCMatchStart, dtCMatchEnd;

                List<DateTime> lstCMatchStart, lstCMatchEnd;
                lstCMatchStart = new List<DateTime>();
                lstCMatchEnd = new List<DateTime>();

                List<List<int>> lstlstIdx = new List<List<int>>();
                List<HashSet<int>> lstPSResultIncluded = new List<HashSet<int>>();
                for (int i = 0; i < iParaCnt; i++)
                {
                    // -1 means no result has been reached yet in that series; IsInMatch skips it
                    // and the next index is then 0.
                    lstStartFromIdx.Add(-1);
                    lstlstIdx.Add(new List<int>());
                    lstPSResultIncluded.Add(new HashSet<int>());
                }

                // Runs at least once even if the combined range is empty.
                do
                {
                    bIsInMatch = true;
                    lstCMatchStart.Clear();
                    lstCMatchEnd.Clear();
                    for (int i = 0; i < iParaCnt; i++)
                    {
                        // Results that ended before the current minute, inside a merged span or
                        // between two steps, are passed so the next one can still be reached.
                        while (lstStartFromIdx[i] + 1 < lstPSResultList[i].Count &&
                            lstPSResultList[i][lstStartFromIdx[i] + 1].EndTime < dtCurrentTime)
                        {
                            lstStartFromIdx[i]++;
                        }
                        // The pointer and the index just after it are the only two results checked
                        // per series.
                        int iLatestIdTmp = lstStartFromIdx[i];
                        int iNextIdTmp = iLatestIdTmp + 1;
                        #region "dtCurrentTime是否在此匹配期间内"
                        // The skip loop above has already passed every result ending before the
                        // current time, so the index after the pointer is the first one that could
                        // still contain it.
                        sError = IsInMatch(dtCurrentTime,
                                        lstPSResultList[i],
                                        lstQualList[i],
                                        lstDateTimeList[i],
                                        iLatestIdTmp,
                                        iNextIdTmp,
                                        out bIsInMatchTmp,
                                        out iNextId);
                        if (sError != "")
                        {
                            goto Label_Return;
                        }
                        // One series outside a result is enough to rule out a shared match at this
                        // minute.
                        if (!bIsInMatchTmp)
                        {
                            bIsInMatch = false;
                        }
                        // The pointer moves only when the later result contains the current time;
                        // a hit on the current result, or no hit, leaves it where it is.
                        if (iNextId == iNextIdTmp)
                        {
                            lstStartFromIdx[i] = iNextId;
                        }
                        #endregion
                    }

                    if (bIsInMatch)
                    {
                        #region "Process the common Match"
                        // At this point each pointer indexes a result that contains the current
                        // time, which ProcessACommonMatch requires.
                        sError = ProcessACommonMatch(dtCurrentTime,
                                                    lstPSResultList,
                                                    lstQualList,
                                                    lstDateTimeList,
                                                    ref lstStartFromIdx,
                                                    out dtCMatchStart,
                                                    out dtCMatchEnd);
                        if (sError != "")
                        {
                            goto Label_Return;
                        }
                        lstCMatchStart.Add(dtCMatchStart);
                        lstCMatchEnd.Add(dtCMatchEnd);
                        for (int i = 0; i < iParaCnt; i++)
                        {
                            // Writes the shared span into each series' result, overwriting the
                            // times it carried from PatternSearch.
                            lstPSResultList[i][lstStartFromIdx[i]].StartTime = dtCMatchStart;
                            lstPSResultList[i][lstStartFromIdx[i]].EndTime = dtCMatchEnd;
                            lstlstIdx[i].Add(lstStartFromIdx[i]);
                            if (!lstPSResultIncluded[i].Contains(lstStartFromIdx[i]))
                            {
                                lstPSResultIncluded[i].Add(lstStartFromIdx[i]);
                            }
                        }
                        // Jumping to the shared end and then adding a minute moves past this
                        // match; its EndTime is now before the clock, so the skip loop passes over
                        // it on the next step.
                        dtCurrentTime = dtCMatchEnd;
                        #endregion
                    }
                    dtCurrentTime += ts;
                } while (dtCurrentTime < dtCombinedEnd);
                // Only results marked during the walk survive in each list.
                for (int i = 0; i < iParaCnt; i++)
                {
                    sError = RemoveDanglingPSResult(lstPSResultList[i], lstPSResultIncluded[i]);
                    if (sError != "")
                    {
                        goto Label_Return;
                    }
                }
            }
            catch (System.Exception ex)     // 封装exception
                {
                sError = ex.Message + "\r\n" + ex.StackTrace;
                }

            Label_Return:
            if (sError != "")
            {
                sError = sError + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }

            return sError;
        }
        //---------------------------------------------------------------------
        public static string RemoveDanglingPSResult(
            List<PSResult> lstPSResult,
            HashSet<int> hsIDOfRemainingMatch)
        {
            // Deletes every result whose list index is not in hsIDOfRemainingMatch; the indexes
            // refer to positions before any removal, and an empty set empties the list.
            string sError = "";
            try
            {
                for (int i = lstPSResult.Count - 1; i >= 0; i--)
                {
                    // Removing from the end down leaves the lower indexes, still to be checked,
                    // in place, so one pass removes every unmatched result.
                    if (!hsIDOfRemainingMatch.Contains(i))
                    {
                        lstPSResult.RemoveAt(i);
                    }
                }
            }
            catch (System.Exception ex)     // 封装exception
            {
                sError = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (sError != "")
            {
                sError = sError + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sError;
        }
        //---------------------------------------------------------------------
        public static string IsInMatch(DateTime dtIn,
            List<PSResult> lstPSResult,
            List<Int16> lstQual,
            List<DateTime> lstDateTime,
            int iLatestMatchID,
            int iNextMatchID,
            out bool bIsInMatch,
            out int iMatchID)
        {
            // Tests whether dtIn lies within the result at iLatestMatchID or at iNextMatchID, both
            // bounds inclusive, and reports which one through iMatchID, or -1 for neither.
            string sError = "";
            bIsInMatch = false;
            iMatchID = -1;
            try
            {
                int iResultSrcCnt= lstPSResult.Count;
                int idxLast = iResultSrcCnt - 1;
                // Indexes outside the list, such as -1 or one past the end, are skipped rather
                // than read.
                if (iLatestMatchID >= 0 && iLatestMatchID <= idxLast)
                {
                    if (dtIn >= lstPSResult[iLatestMatchID].StartTime && dtIn <= lstPSResult[iLatestMatchID].EndTime)
                    {
                        bIsInMatch = true;
                        iMatchID = iLatestMatchID;
                    }
                }
                // Checked second, so when both results contain dtIn the later one wins.
                if (iNextMatchID >= 0 && iNextMatchID <= idxLast)
                {
                    if (dtIn >= lstPSResult[iNextMatchID].StartTime && dtIn <= lstPSResult[iNextMatchID].EndTime)
                    {
                        bIsInMatch = true;
                        iMatchID = iNextMatchID;
                    }
                }
            }
            catch (System.Exception ex)     // 封装exception
            {
                sError = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (sError != "")
            {
                sError = sError + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sError;
        }

        #region "同一个公共匹配的加工"
        /// <summary>
        /// Combines the current result of every series into one span: the earliest start and the
        /// latest end among them. Each lstLatestMatchID entry must be a valid index into its
        /// series' list.
        /// </summary>
        public static string ProcessACommonMatch(DateTime dtCurrentTime,
            List<List<PSResult>> lstPSResultList, 
            List<List<Int16>> lstQualList,
            List<List<DateTime>> lstDateTimeList,
            ref List<int> lstLatestMatchID,
            out DateTime dtCMatchStart,
            out DateTime dtCMatchEnd)
        {
            string sError = "";
            // Sentinels far in the future and far in the past, so the first result's times replace
            // both.
            dtCMatchStart = DateTime.Now.AddYears(10);
            dtCMatchEnd = DateTime.Now.AddYears(-49);
            int iParaCnt;
            PSResult psResult;
            bool bModified;
            try
            {
                iParaCnt = lstPSResultList.Count;
                bModified = false;
                do
                {
                    bModified = false;
                    for (int i = 0; i < iParaCnt; i++)
                    {
                        psResult = lstPSResultList[i][lstLatestMatchID[i]];
                        if (psResult.StartTime < dtCMatchStart)
                        {
                            dtCMatchStart = psResult.StartTime;
                        }
                        if (psResult.EndTime > dtCMatchEnd)
                        {
                            dtCMatchEnd = psResult.EndTime;
                        }
                    }
                } while (bModified);
            }
            catch (System.Exception ex)     // 封装exception
            {
                sError = ex.Message + "\r\n" + ex.StackTrace;
            }
            if (sError != "")
            {
                sError = sError + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sError;
        }
        #endregion

        public static string GetCommonStartEndTime()
        {
            string sError = "";

            if (sError != "")
            {
                sError = sError + "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            }
            return sError;
        }
        #endregion
    }
}
