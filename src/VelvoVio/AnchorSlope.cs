/*
 * Turns a slope value into one letter from 'A' to 'Y', where 'M' means flat, letters after 'M'
 * mean rising and letters before it mean falling. The constructor fixes a negative lower bound and
 * a positive upper bound. Setup turns those bounds into two ascending threshold tables, each
 * paired with a letter list. GetCharBySlope then searches the table for the slope's sign. Setup
 * must run before any lookup, because the tables start empty. Failures come back as text with the
 * routine name added, except in the constructor, which throws.
 */
using System;
using System.Collections.Generic;

namespace VelvoVio
{
    public class AnchorSlope
    {
        #region Data Members
        /// <summary>
        /// Lower slope bound. After the constructor it is always negative. Setup scales it by 0.95
        /// to place 'A'.
        /// </summary>
        private float m_MinValue;
        private float m_MaxValue;

        /// <summary>
        /// Parallel to m_PositiveValue: the letter at index k belongs to the threshold at index k.
        /// After one Setup call each positive list holds 13 ascending entries, 'M' through 'Y'.
        /// </summary>
        private List<char> m_PositiveChar;
        private List<float> m_PositiveValue;

        /// <summary>
        /// Parallel to m_NegativeValue, holding 'A' through 'M' against ascending thresholds that
        /// end at 0.
        /// </summary>
        private List<char> m_NegativeChar;
        private List<float> m_NegativeValue;
        #endregion

        #region Data Managers
        public float MinValue
        {
            get
            {
                return m_MinValue;
            }
            // Only the field changes. The threshold tables are not rebuilt, so a new bound has no
            // effect until Setup runs on a fresh instance.
            set
            {
                m_MinValue = value;
            }
        }
        public float MaxValue
        {
            get
            {
                return m_MaxValue;
            }
            set
            {
                m_MaxValue = value;
            }
        }
        #endregion

        #region Consturctors
        /// <summary>
        /// Makes the bounds straddle zero. A missing side mirrors the other, for example (-5, 0)
        /// gives -5 and 5, and (0, 8) gives -8 and 8. If both sides are given, as in (-3, 10), the
        /// bounds stay uneven. Errors are thrown, not returned.
        /// </summary>
        public AnchorSlope(float fMinValue, float fMaxValue)
        {
            string sMethodResult = "";
            try
            {
                sMethodResult = Initialize();
                if (sMethodResult != "")
                    goto EndOfMethod;
                if (fMinValue < 0)
                    m_MinValue = fMinValue;
                // If neither bound is usable, the mirror of float.MinValue gives float.MaxValue,
                // and the next check sets the minimum back to float.MinValue.
                if (fMaxValue > 0)
                    m_MaxValue = fMaxValue;
                else
                    m_MaxValue = -m_MinValue;
                if (fMinValue >= 0)
                    m_MinValue = -m_MaxValue;
            }
            catch (Exception e)
            {
                sMethodResult = e.Message + "\r\n" + e.StackTrace;
            }
        EndOfMethod:
            if (sMethodResult != "")
            {
                sMethodResult += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
                throw new Exception(sMethodResult);
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Resets the bounds to the float extremes and creates the four empty lists. The
        /// constructor depends on this before it applies its arguments.
        /// </summary>
        private string Initialize()
        {
            string sMethodResult = "";
            try
            {
                m_MinValue = float.MinValue;
                m_MaxValue = float.MaxValue;
                m_PositiveChar = new List<char>();
                m_PositiveValue = new List<float>();
                m_NegativeChar = new List<char>();
                m_NegativeValue = new List<float>();
            }
            catch (Exception e)
            {
                sMethodResult = e.Message + "\r\n" + e.StackTrace;
            }
            if (sMethodResult != "")
            {
                sMethodResult += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sMethodResult;
        }//Initialize()
        #endregion
        #region Setup
        /// <summary>
        /// Builds the lookup tables from the current bounds. The lists are not cleared first, so
        /// each call appends another 13 entries per side.
        /// </summary>
        public string Setup()
        {
            string sMethodResult = "";
            try
            {
                // The 5% shrink puts the outermost letters inside the bounds. Half a step plus 11
                // whole steps equals 11.5 steps, so 'Y' sits exactly at fSlopeMax.
                float fSlopeMax = m_MaxValue * .95f;
                float fSlopeMin = m_MinValue * .95f;

                // Each side steps by its own bound. For example, a max of 23 gives a slope max of
                // 21.85 and a step of 1.9, so the positive thresholds are 0, 0.95, 2.85 and so on
                // up to 'Y'.
                float fStepInSlopeSize = fSlopeMax / 11.5f;
                // The negative step is computed from the minimum bound alone, so uneven bounds
                // give the two sides different step sizes.
                float fNegativeStepInSlopeSize = -fSlopeMin / 11.5f;

                int iASChar = 'M';
                m_PositiveChar.Add((char)iASChar);
                m_PositiveValue.Add(0);
                m_PositiveChar.Add((char)(iASChar + 1));
                m_PositiveValue.Add(fStepInSlopeSize / 2);
                for (int i = 2; i <= 12; i++)
                {
                    m_PositiveChar.Add((char)(iASChar + i));
                    m_PositiveValue.Add(m_PositiveValue[i - 1] + fStepInSlopeSize);
                }
                // The negative table goes from 'A' at the scaled minimum upward in the negative
                // step to 'L' half a step below 0, then ends at 0 with 'M'. The list stays
                // ascending for a binary search.
                for (int i = 12; i >= 1; i--)
                {
                    m_NegativeChar.Add((char)(iASChar - i));
                    // Index 12 - i runs from 0 to 11. 'A' gets fSlopeMin, and 'L' gets fSlopeMin /
                    // 23, which is minus half a negative step.
                    m_NegativeValue.Add(fSlopeMin + fNegativeStepInSlopeSize * (12 - i));
                }
                m_NegativeChar.Add((char)iASChar);
                m_NegativeValue.Add(0);
            }
            catch (Exception e)
            {
                sMethodResult = e.Message + "\r\n" + e.StackTrace;
            }
            if (sMethodResult != "")
            {
                sMethodResult += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sMethodResult;
        }//Setup()
        #endregion

        #region GetCharBySlope
        /// <summary>
        /// Returns the letter for fSlope through cChar. The letter is preset to 'M' before anything
        /// can fail, so an early error still leaves 'M' unless a search has already assigned a
        /// letter.
        /// </summary>
        public string GetCharBySlope(string sTagName, int iIndex, float fSlope, out char cChar)
        {
            string sMethodResult = "";
            int iASChar = 'M';
            cChar = (char)iASChar;
            try
            {
                // Values this close to zero count as flat and skip the table search.
                if (fSlope > -1e-15 && fSlope < 1e-15)
                {
                    //do nothing, cChar = 'M'
                }
                else
                {
                    int iIdxFound;
                    if (fSlope < 0)
                    {
                        // Negative slopes search only the negative table. The helper returns an
                        // index, and the letter at the same position in the parallel char list is
                        // the result.
                        sMethodResult = LANRAVEXUtils.LANRAVEXSort.BSearchForMatchOrNext(fSlope, m_NegativeValue, out iIdxFound);
                        if (sMethodResult != "")
                            goto EndOfMethod;
                        cChar = m_NegativeChar[iIdxFound];
                    }
                    else
                    {
                        // Positive slopes use the positive table with a separate helper from the
                        // same library. As with the negative side, the found index picks the
                        // letter from the parallel list.
                        sMethodResult = LANRAVEXUtils.LANRAVEXSort.BSearchForMatchOrPrevious(fSlope, m_PositiveValue, out iIdxFound);
                        if (sMethodResult != "")
                            goto EndOfMethod;
                        cChar = m_PositiveChar[iIdxFound];
                    }
                }
            }
            catch (Exception e)
            {
                sMethodResult = e.Message + "\r\n" + e.StackTrace;
            }
        EndOfMethod:
            if (sMethodResult != "")
            {
                sMethodResult += "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
            }
            return sMethodResult;
        }
        #endregion

    }
}
