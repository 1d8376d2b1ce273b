/*
 * Pulls plain text out of zip-packaged office documents and scores that text against three lists
 * of patterns, then turns the scores into tagging output. The parse methods open the archive and
 * pick one XML part, or every slide part for presentations. They join the text of its paragraph or
 * run elements and, when OCR is on and the extension is listed, append text read from embedded
 * images, reporting most errors through the ErrorDetail passed by reference. ClassifyinChunks can
 * be called once per chunk of text and adds each pattern's count into iMatchCount, whose slots
 * follow the order regex, simple string, case-sensitive string. PrepareTaggingString relies on
 * that same order and those same lists to pair counts with patterns when it builds the pattern XML
 * and the combined risk, monetary and count summary.
 */
using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.RegularExpressions;
using XMLManager;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Data.SQLite;
using System.Xml;
using System.Data;
using System.Timers;

namespace DistributionServer
{
    /// <summary>
    /// This class performs all the classification related functionality.
    /// </summary>
    public partial class DistributedClassification : IDisposable
    {
        /// <summary>
        /// To parse the contents from the docx file.
        /// </summary>
        /// <param name="objFileInfo">The object of the file info class.</param>
        /// <param name="ObjErrorDetails">The error details object</param>
        /// <returns></returns>
        string ParseData(FileInfo objFileInfo, string loc, ref ErrorDetail ObjErrorDetails)
        {
            // Path of the Zip file
            ZipArchive archive = ZipFile.OpenRead(objFileInfo.FullName);
            // To create a string array of the keyword "Word/"
            string[] FilePart = loc.Split('.');
            // To filter the archive files based of the "FileName" key word
            IEnumerable<ZipArchiveEntry> part = archive.Entries.Where(b => b.FullName.StartsWith(FilePart.FirstOrDefault()) && b.FullName.EndsWith(FilePart.LastOrDefault()));
            // The entry filter splits loc at its dots and keeps entries that start with the first
            // piece and end with the last, so "word/document.xml" selects entries starting
            // "word/document" and ending "xml"; a loc with no dot must be both prefix and suffix.
            // The archive is opened before the try block, so a missing or unreadable file throws
            // to the caller instead of being written into ObjErrorDetails.
            string strdata = "";
            string strOCRText = "";
            try
            {
                // Text is read only when exactly one entry passes the filter; none or several
                // leave strdata empty, though OCR text can still be appended below.
                if (part.Count() == 1)
                {
                    Stream sdata = part.First().Open();

                    XmlTextReader xtr = new XmlTextReader(sdata);
                    // With no resolver the reader does not fetch external entities or DTDs that
                    // the part refers to.
                    xtr.XmlResolver = null;
                    XDocument _partXDoc = XDocument.Load(xtr, LoadOptions.SetBaseUri);
                    // The root element's namespace is reused for the lookup, so "p" elements are
                    // searched in whichever namespace the selected part declares on its root.
                    XNamespace w = _partXDoc.Root.Name.Namespace;
                    IEnumerable<string> texts = from s in _partXDoc.Descendants(w + "p")
                                                select Environment.NewLine + s.Value;
                    // Each paragraph value already begins with a newline and the join adds
                    // another, so paragraphs "A" and "B" come out as a line break, A, a blank
                    // line, then B.
                    strdata = string.Join(Environment.NewLine, texts.Select(p => p.ToString()).ToArray());
                    sdata.Dispose();
                    xtr.Dispose();
                }
                if (m_bOCREnable)
                {
                    // OCR runs only when the flag is on and the file's extension appears in
                    // OCRFileExtention, compared without regard to case; the file is opened a
                    // second time as a plain stream for image extraction.
                    if (OCRFileExtention.Contains(objFileInfo.Extension, StringComparer.OrdinalIgnoreCase))
                    {
                        List<Stream> oStreams = new List<Stream>();

                        using (FileStream fileStrm = System.IO.File.OpenRead(objFileInfo.FullName))
                        {
                            oStreams = ObjOCR.GetImageFromWords(fileStrm);
                        }
                        // To iterate for each stream which contains OCR content.
                        strOCRText = ProcessImageFiles(oStreams);
                        oStreams = null;
                    }
                    // When ObjErrorDetails is already marked as failed at this point but some
                    // document text was recovered, only the message is changed to report partial
                    // classification; bIsSuccess stays false.
                    if (!ObjErrorDetails.bIsSuccess && strdata != "")
                    {
                        ObjErrorDetails.strErrorMessage = "One or more content failed, File is partially classified.";
                    }
                }
                // The OCR text is appended after a newline even when it is empty, so any result
                // that reaches this line ends with at least one line break.
                strdata = strdata + Environment.NewLine + strOCRText;
            }
            catch (Exception e)
            {
                // On failure the text gathered so far is still returned, possibly empty, and the
                // archive is still disposed below.
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = e.Message;
            }
            archive.Dispose();
            // Callers get an empty string rather than null when nothing could be read.
            return strdata;
        }

        /// <summary>
        /// Reads one part by exact entry name and returns the text of every "t" element in the
        /// root's namespace; unlike ParseData it never runs OCR and collects individual text runs
        /// rather than whole paragraphs, so a paragraph split into several runs comes back over
        /// several lines.
        /// </summary>
        string ParseDataDocx(string filePath, string loc, ref ErrorDetail ObjErrorDetails)
        {
            // Path of the Zip file
            ZipArchive archive = ZipFile.OpenRead(filePath);

            // loc must equal the entry's full name exactly, folder and case included, for example
            // "word/document.xml"; no prefix or suffix matching is done here.
            IEnumerable<ZipArchiveEntry> part = archive.Entries.Where(b => b.FullName == loc);
            string strdata = "";
            try
            {
                // Zero or several entries with that name leave the result empty without touching
                // ObjErrorDetails.
                if (part.Count() == 1)
                {
                    Stream sdata = part.First().Open();

                    XmlTextReader xtr = new XmlTextReader(sdata);
                    xtr.XmlResolver = null;
                    XDocument _partXDoc = XDocument.Load(xtr, LoadOptions.SetBaseUri);
                    XNamespace w = _partXDoc.Root.Name.Namespace;
                    IEnumerable<string> texts = from s in _partXDoc.Descendants(w + "t")
                                                select Environment.NewLine + s.Value;
                    // Every run value starts with a newline and the join adds another, so
                    // consecutive runs are separated by a blank line.
                    strdata = string.Join(Environment.NewLine, texts.Select(p => p.ToString()).ToArray());
                    sdata.Dispose();
                    xtr.Dispose();
                }
            }
            catch (Exception e)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = e.Message;
            }
            archive.Dispose();
            return strdata;
        }
        /// <summary>
        /// Reads an OpenDocument part chosen by exact entry name, collects paragraph elements from
        /// the fixed OpenDocument text namespace, and then follows the same OCR and partial-failure
        /// steps as ParseData.
        /// </summary>
        string ParseDataOds(FileInfo objFileInfo, string loc, ref ErrorDetail ObjErrorDetails)
        {
            // Path of the Zip file
            ZipArchive archive = ZipFile.OpenRead(objFileInfo.FullName);
            IEnumerable<ZipArchiveEntry> part = archive.Entries.Where(b => b.FullName == loc);
            string strdata = "";
            string strOCRText = "";
            try
            {
                if (part.Count() == 1)
                {
                    Stream sdata = part.First().Open();

                    XmlTextReader xtr = new XmlTextReader(sdata);
                    xtr.XmlResolver = null;
                    XDocument _partXDoc = XDocument.Load(xtr, LoadOptions.SetBaseUri);
                    // The namespace is named directly because an OpenDocument root element sits in
                    // the office namespace, not the text namespace where paragraphs live, so the
                    // root's namespace would not find them.
                    XNamespace w = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
                    IEnumerable<string> texts = from s in _partXDoc.Descendants(w + "p")
                                                select Environment.NewLine + s.Value;
                    strdata = string.Join(Environment.NewLine, texts.Select(p => p.ToString()).ToArray());
                    sdata.Dispose();
                    xtr.Dispose();
                }
                // Image extraction here uses GetImageFromWords, the same call as ParseData.
                if (m_bOCREnable)
                {
                    if (OCRFileExtention.Contains(objFileInfo.Extension, StringComparer.OrdinalIgnoreCase))
                    {
                        List<Stream> oStreams = new List<Stream>();

                        using (FileStream fileStrm = System.IO.File.OpenRead(objFileInfo.FullName))
                        {
                            oStreams = ObjOCR.GetImageFromWords(fileStrm);
                        }
                        // To iterate for each stream which contains OCR content.
                        strOCRText = ProcessImageFiles(oStreams);
                        oStreams = null;
                    }
                    if (!ObjErrorDetails.bIsSuccess && strdata != "")
                    {
                        ObjErrorDetails.strErrorMessage = "One or more content failed, File is partially classified.";
                    }
                }
                // As in ParseData, a newline is always placed between the document text and the
                // OCR text, even when either is empty.
                strdata = strdata + Environment.NewLine + strOCRText;
            }
            catch (Exception e)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = e.Message;
            }
            archive.Dispose();
            return strdata;
        }

        /// <summary>
        /// To parse the contents from the pptx file
        /// </summary>
        /// <param name="objFileInfo">The object of the file info class.</param>
        /// <param name="ObjErrorDetails">The error details object</param>
        /// <returns></returns>
        public string ParsePPT(FileInfo objFileInfo, ref ErrorDetail ObjErrorDetails)
        {
            int iSlideCount = 0;
            MemoryStream ms = new MemoryStream();
            StringBuilder strBuilderForSlides = new StringBuilder();
            Stream sdata;
            ZipArchive archive = null;
            string strdata = "";
            string strOCRText = "";
            string sFilePath = objFileInfo.FullName;
            try
            {
                // To open the pptx file.
                archive = ZipFile.OpenRead(sFilePath);

                // To filter the files which are contained in the directory "ppt/slides/" and the file extension with ".xml"
                foreach (ZipArchiveEntry entry in archive.Entries.Where(b => b.FullName.Contains("ppt/slides") && b.FullName.EndsWith(".xml")))
                {
                    // Entries are visited in archive order, not slide-number order, and the filter
                    // accepts any ".xml" entry whose path contains "ppt/slides"; each such entry
                    // is loaded and scanned on its own.
                    iSlideCount++;
                    sdata = entry.Open();
                    XmlTextReader xtr = new XmlTextReader(sdata);
                    xtr.XmlResolver = null;
                    XDocument _partXDoc = XDocument.Load(xtr, LoadOptions.SetBaseUri);
                    string _pgXText = _partXDoc.Root.Value;
                    // Slide text sits in DrawingML "t" elements, so that namespace is named
                    // directly instead of being taken from the slide's root.
                    XNamespace w = "http://schemas.openxmlformats.org/drawingml/2006/main";
                    IEnumerable<string> texts = from s in _partXDoc.Descendants(w + "t")
                                                select Environment.NewLine + s.Value;
                    // Each slide's runs are joined as in ParseDataDocx and the block is appended
                    // after a single space, so the result begins with a space and all slides share
                    // one string.
                    strdata = strdata + " " + string.Join(Environment.NewLine, texts.Select(p => p.ToString()).ToArray());
                    sdata.Dispose();
                    xtr.Dispose();

                }
                ms.Dispose();
                strBuilderForSlides.Clear();
                strBuilderForSlides = null;
                // The archive is released before OCR, which reopens the file as a plain stream;
                // the catch block disposes it again only when it was opened.
                archive.Dispose();
                if (m_bOCREnable)
                {
                    if (OCRFileExtention.Contains(objFileInfo.Extension, StringComparer.OrdinalIgnoreCase))
                    {
                        List<Stream> oStreams = new List<Stream>();

                        using (FileStream fileStrm = System.IO.File.OpenRead(objFileInfo.FullName))
                        {
                            // Presentations use the slide variant of image extraction, while
                            // ParseData and ParseDataOds use GetImageFromWords.
                            oStreams = ObjOCR.GetImageFromSlides(fileStrm);
                        }
                        // To iterate for each stream which contains OCR content.
                        strOCRText = ProcessImageFiles(oStreams);
                        oStreams = null;
                    }
                    if (!ObjErrorDetails.bIsSuccess && strdata != "")
                    {
                        ObjErrorDetails.strErrorMessage = "One or more content failed, File is partially classified.";
                    }
                }
                strdata = strdata + Environment.NewLine + strOCRText;
            }
            catch (Exception e)
            {
                // Opening the archive is inside the try here, so a missing or unreadable file is
                // reported through ObjErrorDetails and the text gathered so far, possibly empty,
                // is returned.
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = e.Message;
                if (archive != null)
                    archive.Dispose();
            }
            return strdata;
        }
        /// <summary>
        /// This method performs the classification logic of classifying the content as per the chunk size.
        /// </summary>
        /// <param name="Content">The content which has to be classified.</param>
        /// <param name="CommonContent">The specified common content such that the path of the common contents docs,docx,Pdf and txt.</param>
        /// <param name="IRegexProfileCollection">The regex profile collection.</param>
        /// <param name="IStringProfileCollection">The simple string profile collection.</param>
        /// <param name="ICaseStringProfileCollection">The case sensitive string profile collection.</param>
        /// <param name="iMatchCount">The match count integer array.</param>
        /// <param name="ObjErrorDetail">The error details object</param>
        /// <returns></returns>
        public bool ClassifyinChunks(string Content, string CommonContent, List<Pattern> IRegexProfileCollection, List<Pattern> IStringProfileCollection, List<Pattern> ICaseStringProfileCollection, ref int[] iMatchCount, ref ErrorDetail ObjErrorDetail)
        {
            // The method returns false on every path; its real outputs are the per-pattern counts
            // added into iMatchCount, the Confidence values written onto the passed Pattern
            // objects, and any error in ObjErrorDetail.
            bool classify = false;
            try
            {
                // When bIsGetAllCount is set nothing is counted and iMatchCount is left unchanged.
                if (!bIsGetAllCount)
                {

                    List<int> totalMatches = new List<int>();
                    // One count slot per pattern in each list; the three arrays are concatenated
                    // in regex, simple string, case-sensitive order at the end, which fixes the
                    // layout iMatchCount must have.
                    int[] intSRegexMatchCounts = new int[IRegexProfileCollection.Count];
                    int[] intSStringMatchCounts = new int[IStringProfileCollection.Count];
                    int[] intSCaseStringMatchCounts = new int[ICaseStringProfileCollection.Count];
                    Algorithm ObjAlgorithm = new Algorithm();
                    FalsePositive ObjFP = new FalsePositive();
                    // To get the match count of each regex patterns.
                    MatchCollection[] regMatches = IRegexProfileCollection.Select(reg => Regex.Matches(Content, reg.SearchFor)).ToArray();
                    // To get the match count of each simple string patterns.
                    MatchCollection[] stringMatches = IStringProfileCollection.Select(reg => Regex.Matches(Content, reg.SearchFor, RegexOptions.IgnoreCase)).ToArray();
                    // To get the match count of each case sensitive string patterns.
                    MatchCollection[] caseStringMatches = ICaseStringProfileCollection.Select(reg => Regex.Matches(Content, reg.SearchFor)).ToArray();
                    // SearchFor in every list is used as a regular expression; only the simple
                    // string list is matched ignoring case.
                    bool bIsHigh = false;
                    bool bIsHighSim = false;
                    bool bIsHighCase = false;
                    // bIsHigh is reset for each pattern. After a match of a regex pattern
                    // reaches "Heigh", the later matches of that pattern are skipped.
                    for (int iEachReg = 0; iEachReg < regMatches.Count(); iEachReg++)
                    {
                        // The raw number of matches remains the result only when the pattern has
                        // neither active evidence nor a checksum.
                        int iAllRegMatchCount = regMatches[iEachReg].Count;
                        int iHighRegMatchCount = 0;
                        int iSupMatchCount = 0;
                        int iChkMatchCount = 0;
                        bIsHigh = false;
                        // Matches are visited in the order they occur in Content.
                        for (int iRegCount = 0; iRegCount < regMatches[iEachReg].Count; iRegCount++)
                        {
                            bool bSupported = false;
                            bool bChecksumValid = false;

                            // To break the loop if any match has been found.
                            if (bIsHigh)
                                break;
                            // Confidence lives on the caller's Pattern object and persists across
                            // chunks: a null value becomes "Low" once the pattern has a match, and
                            // a "Heigh" set by an earlier chunk is never lowered in this list.
                            if (IRegexProfileCollection[iEachReg].Confidence == null)
                            {
                                IRegexProfileCollection[iEachReg].Confidence = "Low";
                            }
                            // Evidence is consulted only when supportEvidence exists and its
                            // Enabled value is 0; ReadProximityData and SupportiveRegex receive
                            // the match index and length together with Proximity, and the checks
                            // run in a fixed order: minus keywords, empty supporting lists,
                            // supporting keywords, supporting regexes.
                            if (regMatches[iEachReg][iRegCount].Success && IRegexProfileCollection[iEachReg].supportEvidence != null && IRegexProfileCollection[iEachReg].supportEvidence.Enabled == 0)
                            {
                                if (ObjFP.ReadProximityData(Content, IRegexProfileCollection[iEachReg].supportEvidence.KeywordsMinusList.Keyword, IRegexProfileCollection[iEachReg].supportEvidence.Proximity, regMatches[iEachReg][iRegCount].Index, regMatches[iEachReg][iRegCount].Length))
                                {
                                    // A minus-keyword hit discards the whole pattern for this
                                    // chunk, not just this match: every count is zeroed and the
                                    // loop ends, so the override below yields 0 even if earlier
                                    // matches were supported.
                                    intSRegexMatchCounts[iEachReg] = 0;
                                    iAllRegMatchCount = 0;
                                    iHighRegMatchCount = 0;
                                    iSupMatchCount = 0;
                                    break;
                                }
                                else if (IRegexProfileCollection[iEachReg].supportEvidence.KeywordsPlusList.Keyword.Count == 0 && IRegexProfileCollection[iEachReg].supportEvidence.KeywordsPlusList.Regex.Count == 0)
                                {
                                    // With no supporting keywords or regexes configured, every
                                    // match that passed the minus check counts as supported.
                                    iSupMatchCount++;
                                    bSupported = true;
                                }
                                else if (ObjFP.ReadProximityData(Content, IRegexProfileCollection[iEachReg].supportEvidence.KeywordsPlusList.Keyword, IRegexProfileCollection[iEachReg].supportEvidence.Proximity, regMatches[iEachReg][iRegCount].Index, regMatches[iEachReg][iRegCount].Length))
                                {
                                    iSupMatchCount++;
                                    bSupported = true;
                                }
                                else if (ObjFP.SupportiveRegex(Content, IRegexProfileCollection[iEachReg].supportEvidence.KeywordsPlusList.Regex, IRegexProfileCollection[iEachReg].supportEvidence.Proximity, regMatches[iEachReg][iRegCount].Index, regMatches[iEachReg][iRegCount].Length))
                                {
                                    iSupMatchCount++;
                                    bSupported = true;
                                }
                            }
                            // The checksum is tested on the matched text whenever Checksum is set,
                            // whether or not evidence applies.
                            if (!String.IsNullOrEmpty(IRegexProfileCollection[iEachReg].Checksum))
                            {
                                if (ObjFP.ValidateCheckSum(IRegexProfileCollection[iEachReg], ObjAlgorithm, regMatches[iEachReg][iRegCount].Value))
                                {
                                    bChecksumValid = true;
                                    iChkMatchCount++;
                                }
                            }
                            // The scan stops right after the first match that is both supported
                            // and checksum-valid, so iHighRegMatchCount is only ever 0 or 1 and a
                            // pattern with evidence and a checksum adds at most 1 per chunk.
                            if (bSupported & bChecksumValid)
                            {
                                IRegexProfileCollection[iEachReg].Confidence = "Heigh";
                                iHighRegMatchCount = iHighRegMatchCount + 1;
                                bIsHigh = true;
                            }
                        }
                        // The first override below that applies gives the count: with enabled
                        // evidence and a checksum the supported matches that pass the checksum,
                        // with evidence alone the supported matches, with a checksum alone the
                        // matches that pass it. Example: 5 matches with 2 supported and a checksum
                        // that only the second passes give 1. With no evidence and no checksum the
                        // count stays 5.
                        intSRegexMatchCounts[iEachReg] = iAllRegMatchCount;
                        if (IRegexProfileCollection[iEachReg].supportEvidence != null && !String.IsNullOrEmpty(IRegexProfileCollection[iEachReg].Checksum) && IRegexProfileCollection[iEachReg].supportEvidence.Enabled == 0)
                        {
                            intSRegexMatchCounts[iEachReg] = iHighRegMatchCount;
                        }
                        else if (IRegexProfileCollection[iEachReg].supportEvidence != null && IRegexProfileCollection[iEachReg].supportEvidence.Enabled == 0)
                        {
                            intSRegexMatchCounts[iEachReg] = iSupMatchCount;
                        }
                        else if (!String.IsNullOrEmpty(IRegexProfileCollection[iEachReg].Checksum))
                        {
                            intSRegexMatchCounts[iEachReg] = iChkMatchCount;
                        }
                    }
                    // Simple strings go through the same evidence and checksum steps as regex
                    // patterns, with two differences: Confidence is reset to "Low" on every match
                    // while evidence is active, so a "Heigh" from an earlier chunk can drop back,
                    // and a null Confidence stays null when evidence is inactive.
                    for (int iEachString = 0; iEachString < stringMatches.Count(); iEachString++)
                    {
                        int iAllStringMatchCount = stringMatches[iEachString].Count;
                        int iHighStringMatchCount = 0;
                        int iSupMatchCount = 0;
                        int iChkMatchCount = 0;
                        bIsHighSim = false;
                        for (int iStringCount = 0; iStringCount < stringMatches[iEachString].Count; iStringCount++)
                        {
                            bool bSupported = false;
                            bool bChecksumValid = false;

                            // To break the loop if any match has been found.
                            if (bIsHighSim)
                                break;
                            if (stringMatches[iEachString][iStringCount].Success)
                            {
                                if (IStringProfileCollection[iEachString].supportEvidence != null && IStringProfileCollection[iEachString].supportEvidence.Enabled == 0)
                                {
                                    IStringProfileCollection[iEachString].Confidence = "Low";
                                    intSStringMatchCounts[iEachString] = 1;

                                    if (ObjFP.ReadProximityData(Content, IStringProfileCollection[iEachString].supportEvidence.KeywordsMinusList.Keyword, IStringProfileCollection[iEachString].supportEvidence.Proximity, stringMatches[iEachString][iStringCount].Index, stringMatches[iEachString][iStringCount].Length))
                                    {
                                        // As with regex patterns, one minus-keyword hit zeroes
                                        // this pattern for the whole chunk.
                                        intSStringMatchCounts[iEachString] = 0;
                                        iAllStringMatchCount = 0;
                                        iHighStringMatchCount = 0;
                                        iSupMatchCount = 0;
                                        break;
                                    }
                                    else if (IStringProfileCollection[iEachString].supportEvidence.KeywordsPlusList.Keyword.Count == 0 && IStringProfileCollection[iEachString].supportEvidence.KeywordsPlusList.Regex.Count == 0)
                                    {
                                        iSupMatchCount++;
                                        bSupported = true;
                                    }
                                    else if (ObjFP.ReadProximityData(Content, IStringProfileCollection[iEachString].supportEvidence.KeywordsPlusList.Keyword, IStringProfileCollection[iEachString].supportEvidence.Proximity, stringMatches[iEachString][iStringCount].Index, stringMatches[iEachString][iStringCount].Length))
                                    {
                                        iSupMatchCount++;
                                        bSupported = true;
                                    }
                                    else if (ObjFP.SupportiveRegex(Content, IStringProfileCollection[iEachString].supportEvidence.KeywordsPlusList.Regex, IStringProfileCollection[iEachString].supportEvidence.Proximity, stringMatches[iEachString][iStringCount].Index, stringMatches[iEachString][iStringCount].Length))
                                    {
                                        iSupMatchCount++;
                                        bSupported = true;
                                    }
                                }
                                if (!String.IsNullOrEmpty(IStringProfileCollection[iEachString].Checksum))
                                {
                                    if (ObjFP.ValidateCheckSum(IStringProfileCollection[iEachString], ObjAlgorithm, stringMatches[iEachString][iStringCount].Value))
                                    {
                                        bChecksumValid = true;
                                        iChkMatchCount++;
                                    }
                                }
                                if (bSupported & bChecksumValid)
                                {
                                    IStringProfileCollection[iEachString].Confidence = "Heigh";
                                    iHighStringMatchCount = iHighStringMatchCount + 1;
                                    bIsHighSim = true;
                                }
                            }
                        }
                        // Same override order as for regex patterns; iChkMatchCount is not reset
                        // on a minus hit, but with active evidence one of the first two branches
                        // always applies, so it cannot reach the result.
                        intSStringMatchCounts[iEachString] = iAllStringMatchCount;
                        if (IStringProfileCollection[iEachString].supportEvidence != null && !String.IsNullOrEmpty(IStringProfileCollection[iEachString].Checksum) && IStringProfileCollection[iEachString].supportEvidence.Enabled == 0)
                        {
                            intSStringMatchCounts[iEachString] = iHighStringMatchCount;
                        }
                        else if (IStringProfileCollection[iEachString].supportEvidence != null && IStringProfileCollection[iEachString].supportEvidence.Enabled == 0)
                        {
                            intSStringMatchCounts[iEachString] = iSupMatchCount;
                        }
                        else if (!String.IsNullOrEmpty(IStringProfileCollection[iEachString].Checksum))
                        {
                            intSStringMatchCounts[iEachString] = iChkMatchCount;
                        }

                    }
                    // Case-sensitive strings repeat the simple string logic step for step, only on
                    // matches found without IgnoreCase.
                    for (int iEachString = 0; iEachString < caseStringMatches.Count(); iEachString++)
                    {
                        int iAllCaseStringMatchCount = caseStringMatches[iEachString].Count;
                        int iHighCaseStringMatchCount = 0;
                        int iSupMatchCount = 0;
                        int iChkMatchCount = 0;
                        bIsHighCase = false;
                        for (int iStringCount = 0; iStringCount < caseStringMatches[iEachString].Count; iStringCount++)
                        {
                            bool bSupported = false;
                            bool bChecksumValid = false;

                            // To break the loop if any match has been found.
                            if (bIsHighCase)
                                break;
                            if (caseStringMatches[iEachString][iStringCount].Success)
                            {
                                if (ICaseStringProfileCollection[iEachString].supportEvidence != null && ICaseStringProfileCollection[iEachString].supportEvidence.Enabled == 0)
                                {
                                    ICaseStringProfileCollection[iEachString].Confidence = "Low";
                                    intSCaseStringMatchCounts[iEachString] = 1;

                                    if (ObjFP.ReadProximityData(Content, ICaseStringProfileCollection[iEachString].supportEvidence.KeywordsMinusList.Keyword, ICaseStringProfileCollection[iEachString].supportEvidence.Proximity, caseStringMatches[iEachString][iStringCount].Index, caseStringMatches[iEachString][iStringCount].Length))
                                    {
                                        intSCaseStringMatchCounts[iEachString] = 0;
                                        iAllCaseStringMatchCount = 0;
                                        iHighCaseStringMatchCount = 0;
                                        iSupMatchCount = 0;
                                        break;
                                    }
                                    else if (ICaseStringProfileCollection[iEachString].supportEvidence.KeywordsPlusList.Keyword.Count == 0 && ICaseStringProfileCollection[iEachString].supportEvidence.KeywordsPlusList.Regex.Count == 0)
                                    {
                                        iSupMatchCount++;
                                        bSupported = true;
                                    }
                                    else if (ObjFP.ReadProximityData(Content, ICaseStringProfileCollection[iEachString].supportEvidence.KeywordsPlusList.Keyword, ICaseStringProfileCollection[iEachString].supportEvidence.Proximity, caseStringMatches[iEachString][iStringCount].Index, caseStringMatches[iEachString][iStringCount].Length))
                                    {
                                        iSupMatchCount++;
                                        bSupported = true;
                                    }
                                    else if (ObjFP.SupportiveRegex(Content, ICaseStringProfileCollection[iEachString].supportEvidence.KeywordsPlusList.Regex, ICaseStringProfileCollection[iEachString].supportEvidence.Proximity, caseStringMatches[iEachString][iStringCount].Index, caseStringMatches[iEachString][iStringCount].Length))
                                    {
                                        iSupMatchCount++;
                                        bSupported = true;
                                    }
                                }
                                if (!String.IsNullOrEmpty(ICaseStringProfileCollection[iEachString].Checksum))
                                {
                                    if (ObjFP.ValidateCheckSum(ICaseStringProfileCollection[iEachString], ObjAlgorithm, caseStringMatches[iEachString][iStringCount].Value))
                                    {
                                        bChecksumValid = true;
                                        iChkMatchCount++;
                                    }
                                }
                                if (bSupported & bChecksumValid)
                                {
                                    ICaseStringProfileCollection[iEachString].Confidence = "Heigh";
                                    iHighCaseStringMatchCount = iHighCaseStringMatchCount + 1;
                                    bIsHighCase = true;
                                }
                            }
                        }
                        intSCaseStringMatchCounts[iEachString] = iAllCaseStringMatchCount;
                        if (ICaseStringProfileCollection[iEachString].supportEvidence != null && !String.IsNullOrEmpty(ICaseStringProfileCollection[iEachString].Checksum) && ICaseStringProfileCollection[iEachString].supportEvidence.Enabled == 0)
                        {
                            intSCaseStringMatchCounts[iEachString] = iHighCaseStringMatchCount;
                        }
                        else if (ICaseStringProfileCollection[iEachString].supportEvidence != null && ICaseStringProfileCollection[iEachString].supportEvidence.Enabled == 0)
                        {
                            intSCaseStringMatchCounts[iEachString] = iSupMatchCount;
                        }
                        else if (!String.IsNullOrEmpty(ICaseStringProfileCollection[iEachString].Checksum))
                        {
                            intSCaseStringMatchCounts[iEachString] = iChkMatchCount;
                        }
                    }
                    // The regex, simple string, case-sensitive order here must match the order in
                    // which PrepareTaggingString indexes iMatchCount.
                    totalMatches.AddRange(intSRegexMatchCounts);
                    totalMatches.AddRange(intSStringMatchCounts);
                    totalMatches.AddRange(intSCaseStringMatchCounts);
                    // Zip adds totals slot by slot and stops at the shorter sequence, so
                    // iMatchCount must already have one slot per pattern across all three lists;
                    // [2,0,1] plus [1,3,0] becomes [3,3,1], while a two-slot array would drop the
                    // third pattern and stay at length 2.
                    iMatchCount = iMatchCount.Zip(totalMatches.ToArray(), (x, y) => x + y).ToArray();
                }


            }
            catch (Exception e)
            {
                // iMatchCount is reassigned only at the very end, so an exception in any step
                // leaves the totals from earlier chunks untouched and this chunk adds nothing.
                ObjErrorDetail.bIsSuccess = false;
                ObjErrorDetail.strErrorMessage = e.Message;
            }

            return classify;
        }

        /// <summary>
        /// To check whether the given file extension matches with the wildcard attribute
        /// </summary>
        /// <param name="IWildcard">The wildcard variable</param>
        /// <param name="FileExtention">The file extention</param>
        /// <returns></returns>
        public bool IsMatchWildCard(List<string> IWildcard, string FileExtention)
        {
            // Returns true at the first mask that matches; an empty list gives false.
            bool bIsMatch = false;
            try
            {
                for (int i = 0; i < IWildcard.Count; i++)
                {
                    // Masks containing * or ? go through the Wildcard class with case ignored; any
                    // other mask is compared against the whole extension.
                    if (IWildcard[i].Contains("*") || IWildcard[i].Contains("?"))
                    {

                        Wildcard objWildCard = new Wildcard(IWildcard[i], RegexOptions.IgnoreCase);
                        bool bIsSuccessStringMatch = objWildCard.IsMatch(FileExtention);
                        if (bIsSuccessStringMatch)
                            return true;
                    }
                    else
                    {
                        // Leading dots are dropped, inner dots escaped and an optional leading dot
                        // allowed, so "tar.gz" and ".tar.gz" both become ^\.?tar\.gz$, which
                        // matches ".tar.gz" or "TAR.GZ" but not ".gz".
                        bool bIsEndMatch = Regex.IsMatch(FileExtention, @"^\.?" + IWildcard[i].TrimStart('.').Replace(".", @"\.") + "$", RegexOptions.IgnoreCase);
                        if (bIsEndMatch)
                            return true;
                    }

                }
            }
            catch
            {

            }
            // Any exception, such as a null mask, ends the scan and returns false even if a later
            // mask would have matched.
            return bIsMatch;
        }

        /// <summary>
        /// A file mask in the ".ext" form of the extension lists: "*.pdf" and "pdf" give ".pdf",
        /// and ".pdf" stays as it is.
        /// </summary>
        private static string ToExtensionForm(string mask)
        {
            // Only a "*." prefix loses its star, so "*.*" gives ".*" while "*pdf" becomes ".*pdf";
            // a null mask throws.
            return mask.StartsWith("*.") ? mask.TrimStart('*') : mask.StartsWith(".") ? mask : "." + mask;
        }

        /// <summary>
        /// To prepare the start tag.
        /// </summary>
        /// <param name="ObjTemplates">The template object.</param>
        /// <param name="IRegexProfileCollection">The regex profile collection.</param>
        /// <param name="IStringProfileCollection">The simple string profile collection</param>
        /// <param name="ICaseStringProfileCollection">The case sensitive string profile collection</param>
        /// <param name="iMatchCount">The match count integer array</param>
        /// <param name="tempList">The template list</param>
        /// <param name="combinedtemp">The combined template</param>
        /// <param name="patterntempList">The pattern template list</param>
        /// <returns></returns>
        public string PrepareTaggingString(Templates ObjTemplates, List<Pattern> IRegexProfileCollection, List<Pattern> IStringProfileCollection, List<Pattern> ICaseStringProfileCollection, int[] iMatchCount, ref List<string> tempList, ref string combinedtemp, ref List<string> patterntempList)
        {
            // Returns the XML from ReplaceTag for patterns with a positive count, or an empty
            // string when no pattern matched or any step throws; combinedtemp, tempList and
            // patterntempList are the other outputs.
            string replacedString = "";
            try
            {
                List<string> Cpslist = new List<string>();
                List<Pattern> cps = new List<Pattern>();
                List<Pattern> CpsSanitize = new List<Pattern>();
                // The lists are joined in the same order ClassifyinChunks uses, so slot i of
                // iMatchCount belongs to the i-th pattern here; a shorter iMatchCount throws and
                // the method returns an empty string.
                cps.AddRange(IRegexProfileCollection);
                cps.AddRange(IStringProfileCollection);
                cps.AddRange(ICaseStringProfileCollection);
                // The first projection writes each count onto the caller's Pattern objects, then
                // copies name, risk level, monetary value, confidence and count into new Pattern
                // objects, so the later edits to Templates and MonetaryValue stay off the caller's
                // lists.
                CpsSanitize = cps.Select((item, index) => 
                { 
                    item.MatchCount = iMatchCount[index];
                    return item;
                }).ToList().Select(o => new Pattern()
                {
                    MatchCount = o.MatchCount,
                    Name = o.Name,
                    RiskLevel = o.RiskLevel,
                    MonetaryValue = o.MonetaryValue,
                    Confidence = o.Confidence
                }).ToList();
                // Patterns with a zero count are dropped; if none remain, combinedtemp and both
                // lists keep their incoming values.
                CpsSanitize = CpsSanitize.Where(Patt=>Patt.MatchCount >0).ToList();
                if (CpsSanitize.Count > 0)
                {
                    // combinedtemp is rebuilt from scratch on each call that has matches; an
                    // exception later in the loop leaves it partly built.
                    combinedtemp = string.Empty;
                    combinedtemp = "<crm><cps>";
                    long iMonetaryValue = 0, iRiskLevel = 0;
                    int iMatchCountV = 0, iDefaultV = 1;
                    Patterns objPatterns = new Patterns();
                    objPatterns.PatternList = CpsSanitize;
                    for (int i = 0; i < CpsSanitize.Count; i++)
                    {
                        string Temps = string.Empty;
                        foreach (TempVsPattern mappedElement in mappedList)
                        {

                            // mappedList is a field, so every call shares the same template
                            // mapping; each entry whose Pattern contains this pattern's name
                            // contributes its Temp.
                            if (mappedElement.Pattern.Contains(CpsSanitize[i].Name))
                            {
                                Temps = Temps + mappedElement.Temp + ", ";

                                // tempList comes by reference and may hold entries from earlier
                                // calls, so a template already listed there is not written to
                                // combinedtemp again in this call.
                                if (!tempList.Contains(mappedElement.Temp))
                                {
                                    tempList.Add(mappedElement.Temp);
                                    combinedtemp = combinedtemp + "<t>" + mappedElement.Temp + "</t>";
                                }
                            }
                        }
                        // Trimming spaces and then commas removes the trailing separator, turning
                        // "A, B, " into "A, B"; a pattern with no mapped template gets an empty
                        // string, which is also recorded once in patterntempList.
                        Temps = Temps.TrimEnd(' ');
                        Temps = Temps.TrimEnd(',');

                        if (!patterntempList.Contains(Temps))
                        {
                            patterntempList.Add(Temps);
                        }
                        CpsSanitize[i].Templates = Temps;
                        // A zero, missing or non-numeric monetary value becomes 1, so every
                        // matching pattern adds at least its match count to the monetary total.
                        long iParsedValue;
                        if (!long.TryParse(CpsSanitize[i].MonetaryValue, out iParsedValue) || iParsedValue == 0)
                        {
                            CpsSanitize[i].MonetaryValue = iDefaultV.ToString();
                        }
                        // Totals are weighted by match count: pattern A with RiskLevel 3, no
                        // monetary value and 2 matches plus pattern B with RiskLevel 5, monetary
                        // value 10 and 1 match give rlt 11, mvt 12 and count 3; a RiskLevel that
                        // Convert.ToInt64 cannot convert throws and the method returns an empty
                        // string.
                        long RiskLevelNbr = Convert.ToInt64(CpsSanitize[i].RiskLevel) * CpsSanitize[i].MatchCount;
                        long MoneraryValue = Convert.ToInt64(CpsSanitize[i].MonetaryValue) * CpsSanitize[i].MatchCount;
                        iMonetaryValue = iMonetaryValue + MoneraryValue;
                        iRiskLevel = iRiskLevel + RiskLevelNbr;
                        iMatchCountV = iMatchCountV + CpsSanitize[i].MatchCount;
                        Cpslist.Add(CpsSanitize[i].Name);
                    }
                    // The finished summary has the shape
                    // <crm><cps><t>...</t></cps><rlt>risk</rlt><mvt>money</mvt><count>n</count></crm>.
                    combinedtemp = combinedtemp + "</cps>";
                    combinedtemp = combinedtemp + "<rlt>" + iRiskLevel.ToString() + "</rlt>";
                    combinedtemp = combinedtemp + "<mvt>" + iMonetaryValue.ToString() + "</mvt>";
                    combinedtemp = combinedtemp + "<count>" + iMatchCountV.ToString() + "</count>";
                    combinedtemp = combinedtemp + "</crm>";
                    // objPatterns holds the same list the loop edited, so the XML includes each
                    // pattern's Templates and defaulted MonetaryValue; ReplaceTag then receives
                    // the names of the matched patterns in list order.
                    replacedString = ReplaceTag((XMLGenerator.CreateXMLString(objPatterns, typeof(Patterns))), Cpslist);
                }
            }
            catch (Exception ex)
            {

            }
            return replacedString;
        }
    }
}
