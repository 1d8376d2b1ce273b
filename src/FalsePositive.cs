/*
 * Decides whether a value found in scanned text should count, by looking for keywords or
 * supporting regex patterns in a window of text around it, or by running a checksum on the value.
 * The methods share no state and take the whole text, the match position and a window size from
 * the caller. Each catches any exception and then returns false, so a bad index or an invalid
 * pattern reads as "not confirmed".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;


using XMLManager;
using DDEngine;


namespace DistributionServer
{
    public class FalsePositive
    {
        /// <summary>
        /// Returns true when any keyword occurs as a whole whitespace-delimited token, ignoring
        /// case, within iProximity characters before the value or after its end.
        /// </summary>
        public Boolean ReadProximityData(string AllContent, List<string> Keywords, int iProximity, int iIndex, int ValueLenght)
        {
            Boolean bResult = false;
            string Part = "";

            int sIndex = 0;
            try
            {
                // When the value starts within iProximity characters of the text start, the window
                // begins at 0.
                if (iIndex > iProximity)
                {
                    sIndex = iIndex - iProximity;
                    // Moves the start back to the space at or before it, so a word cut by the
                    // window is kept whole; for iIndex 50 and iProximity 20, the search runs back
                    // from 30.
                    sIndex = AllContent.LastIndexOf(" ", sIndex);
                    if (sIndex == -1)
                        sIndex = 0;
                }
                // Last character of the window, so ValueLenght must be the match length; with
                // iIndex 50, iProximity 20 and ValueLenght 10 this is 79.
                int LastIndex = iIndex + iProximity + ValueLenght - 1;
                if (LastIndex >= AllContent.Length - 1)
                {
                    Part = AllContent.Substring(sIndex);
                }
                else
                {
                    // Extends the end forward to the next space so the last word is kept whole;
                    // with no later space the window runs to the end of the text.
                    LastIndex = AllContent.IndexOf(" ", LastIndex);

                    if (LastIndex == -1)
                        LastIndex = AllContent.Length - 1;

                    Part = AllContent.Substring(sIndex, LastIndex - sIndex + 1);
                }
                Part = Part.Trim();
                // The padding lets a keyword at the very start or end of the window satisfy the
                // whitespace boundaries of the pattern.
                Part = " " + Part + " ";

                // Each keyword is escaped, so regex metacharacters in a keyword match themselves.
                bResult = Keywords.Any(s => Regex.IsMatch(Part, "(\\s|^)" + Regex.Escape(s) + "(\\s|$)", RegexOptions.IgnoreCase));
                

            }
            catch (Exception)
            {

            }
            return bResult;
        }

        /// <summary>
        /// Runs the validator named by ObjPattern.Checksum on Value after Algorithm strips its
        /// separators, and returns its result.
        /// </summary>
        public Boolean ValidateCheckSum(Pattern ObjPattern, Algorithm ObjAlgo, string Value)
        {
            Boolean Bresult = false;
            try
            {

                // Names are compared exactly and case-sensitively, so any other spelling falls to
                // the default and gives false.
                switch (ObjPattern.Checksum)
                {
                    case "DEA number":
                        {
                            Value = ObjAlgo.RemoveAllSeparator(Value);
                            Bresult = ObjAlgo.DEA_Number(Value);
                            break;
                        }
                    case "CPF Number":
                        {
                            Value = ObjAlgo.RemoveAllSeparator(Value);
                            Bresult = ObjAlgo.CPF_Number(Value);
                            break;
                        }
                    case "Australian Medicare Number":
                        {
                            Value = ObjAlgo.RemoveAllSeparator(Value);
                            Bresult = ObjAlgo.Australian_Medicare(Value);
                            break;
                        }
                    case "UK NHS":
                        {
                            Value = ObjAlgo.RemoveAllSeparator(Value);
                            Bresult = ObjAlgo.UK_NHS(Value);
                            break;
                        }
                    case "Lun":
                        {
                            Value = ObjAlgo.RemoveAllSeparator(Value);
                            Bresult = ObjAlgo.CreditLuhn(Value);
                            break;
                        }
                    case "Uniform Civil Number EGN":
                        {
                            Value = ObjAlgo.RemoveAllSeparator(Value);
                            Bresult = ObjAlgo.Uniform_Civil_Number_EGN(Value);
                            break;
                        }
                    case "Belgium ID Card Number":
                        {
                            Value = ObjAlgo.RemoveAllSeparator(Value);
                            Bresult = ObjAlgo.Belgium_ID_Card_Number(Value);
                            break;
                        }
                    case "Tax File Number(TFN)":
                        {
                            Value = ObjAlgo.RemoveAllSeparator(Value);
                            Bresult = ObjAlgo.Tax_File_Numbe(Value);
                            break;
                        }
                    case "Verhoeff":
                        {
                            Value = ObjAlgo.RemoveAllSeparator(Value);
                            Bresult = ObjAlgo.AdharVerhoeff(Value);
                            break;
                        }
                    default:
                        break;

                }
            }
            catch
            {

            }
            return Bresult;
        }

        /// <summary>
        /// Uses the same word-aligned window as ReadProximityData, but the entries are raw regex
        /// patterns applied case-sensitively and anywhere in the window.
        /// </summary>
        public bool SupportiveRegex(string AllContent, List<string> IRegex, int iProximity, int iIndex, int ValueLenght)
        {
            Boolean bResult = false;

            string Part = "";

            int sIndex = 0;
            try
            {
                if (iIndex > iProximity)
                {
                    sIndex = iIndex - iProximity;
                    sIndex = AllContent.LastIndexOf(" ", sIndex);

                    if (sIndex == -1)
                        sIndex = 0;
                }
                int LastIndex = iIndex + iProximity + ValueLenght - 1;
                if (LastIndex >= AllContent.Length - 1)
                {
                    Part = AllContent.Substring(sIndex);
                }
                else
                {
                    LastIndex = AllContent.IndexOf(" ", LastIndex);

                    if (LastIndex == -1)
                        LastIndex = AllContent.Length - 1;

                    Part = AllContent.Substring(sIndex, LastIndex - sIndex + 1);
                }
                Part = Part.Trim();

                Part = " " + Part + " ";

                // A zero-length match counts the same as no match, so a pattern that can match the
                // empty string confirms nothing unless it matches real text.
                int[] iRegexMatched = IRegex.Select(pattern => Regex.Match(Part, pattern)).Select(match => match.Length > 0 ? 1 : 0).ToArray();

                if (iRegexMatched.Contains(1))
                {
                    bResult = true;
                }

            }
            catch (Exception)
            {

            }

            return bResult;
        }

        #region Read Left and Right side Data

        /// <summary>
        /// Returns true when any keyword appears, ignoring case and word boundaries, in the
        /// iProximity characters ending at iIndex.
        /// </summary>
        public bool ReadLeftSideData(string AllContent, List<string> Keywords, int iProximity, int iIndex)
        {
            Boolean bResult = false;
            string Part = "";
            try
            {
                // Near the start, only the iIndex characters before the position are checked.
                if (iIndex < iProximity)
                {
                    Part = AllContent.Substring(0, iIndex);
                }
                else
                {
                    // The window ends at iIndex itself; for iIndex 30 and iProximity 10 it covers
                    // characters 21 to 30.
                    Part = AllContent.Substring(iIndex + 1 - iProximity, iProximity);
                }

                bResult = Keywords.Any(s => Part.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            catch (Exception)
            {

            }
            return bResult;
        }

        /// <summary>
        /// Returns true when any keyword appears, ignoring case and word boundaries, in the
        /// iProximity characters starting at iIndex.
        /// </summary>
        public bool ReadRightSideData(string AllContent, List<string> Keywords, int iProximity, int iIndex)
        {
            Boolean bResult = false;
            string Part = "";
            try
            {
                // When the window would pass the end of the text, it is cut short to run from
                // iIndex to the end.
                if (iIndex + iProximity > AllContent.Length)
                {
                    Part = AllContent.Substring(iIndex);
                }
                else
                {
                    Part = AllContent.Substring(iIndex, iProximity);
                }

                bResult = Keywords.Any(s => Part.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            catch (Exception)
            {

            }
            return bResult;
        }

        #endregion
    }
}
