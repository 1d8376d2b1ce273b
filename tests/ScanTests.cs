/*
 * These tests run whole scans on shared folders and single-file reclassifications, then read back
 * what they left behind. They check each file's tags (lp_ddc, lp_comp, pi, DATE_SIZE, ct), the
 * records stored for the profile, the failure rows and the log file. StartDistributedServer walks
 * a share profile by profile name, while ClassifySelected handles a given list of files. Both skip
 * a file whose DATE_SIZE marker and profile checksum are unchanged, so several tests change
 * ProfileChecksum to force a second pass. Other tests cover file masks, OCR of images and of
 * pictures inside documents, folder tags, pattern preparation and stopping a running scan.
 */
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using XMLManager;
using Xunit;

namespace DistributionServer.Tests
{
    /// <summary>
    /// Scanning shares and files: what a scan leaves on each file, in the cache and in the queue.
    /// </summary>
    public class ScanTests
    {
        [Fact]
        public void ScanTagsMatchingFilesOfEveryFolderAndRecordsThem()
        {
            // The share holds a file with two SSNs, one in a subfolder, one without matches, and a
            // .doc the scan cannot read.
            string folder = Support.Share("scanshare");
            Directory.CreateDirectory(folder + "/sub");
            Support.Write(folder + "/hit.txt", "SSN 123-45-6789 and 987-65-4321");
            Support.Write(folder + "/sub/deep.txt", "SSN 111-22-3333");
            Support.Write(folder + "/none.txt", "nothing here");
            File.WriteAllBytes(folder + "/old.doc", new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0, 0, 0 });
            DistributedClassification scan = new DistributedClassification();

            Assert.True(scan.StartDistributedServer(Support.Profile("Scan", "scanshare"), 7));

            // The per-pattern tag gives count 2 for the two SSNs, together with the risk level,
            // confidence and monetary value of the pattern.
            Assert.Equal("<ps><p><n>Social Security Number</n><rl>3</rl><c>2</c><cn>Low</cn><mv>5</mv></p></ps>", Support.Tag(folder + "/hit.txt", "lp_ddc"));
            // The totals 6 and 10 equal rl 3 and mv 5 times the count 2, and the compliance entry
            // PCI is carried here rather than in lp_ddc.
            Assert.Equal("<crm><cps><t>PCI</t></cps><rlt>6</rlt><mvt>10</mvt><count>2</count></crm>", Support.Tag(folder + "/hit.txt", "lp_comp"));
            // The pi tag holds the number passed as the second argument to StartDistributedServer.
            Assert.Equal("7", Support.Tag(folder + "/hit.txt", "pi"));
            // The marker starts with the profile checksum 11 that the change check in
            // ChangeCheckComparesTheDateSizeMarkerOfTheFile compares against.
            Assert.StartsWith("<PCHK>11</PCHK><DATE>", Support.Tag(folder + "/hit.txt", "DATE_SIZE"));
            Assert.NotEqual("", Support.Tag(folder + "/hit.txt", "ct"));
            Assert.Contains("<c>1</c>", Support.Tag(folder + "/sub/deep.txt", "lp_ddc"));
            // A file without matches gets no lp_ddc tag at all, so reading it gives an empty
            // string.
            Assert.Equal("", Support.Tag(folder + "/none.txt", "lp_ddc"));
            string records = Support.Records("Scan");
            // Records name files by a UNC-style path built from the server and the share, not by
            // the local folder path.
            Assert.Contains("<fp>/?/UNC/localhost/scanshare/hit.txt</fp>", records);
            Assert.Contains("<srv>localhost</srv><pr>7</pr><p><n>Social Security Number</n><rl>3</rl><c>2</c><cn>Low</cn><mv>5</mv><t>PCI</t></p></ps>", records);
            Assert.Contains("/sub/deep.txt</fp>", records);
            // Failure rows end with "file|message", so matching on the end finds the .doc and its
            // reason.
            Assert.Contains(Support.FailureRows("Scan"), row => row.EndsWith("old.doc|File type is not supported."));
            Assert.True(File.Exists(Support.DllFolder + "/Logs/DCLogs_Scan.txt"));
        }

        [DllImport("libc")]
        static extern int capget(int[] header, int[] data);

        [DllImport("libc")]
        static extern int capset(int[] header, int[] data);

        [Fact]
        public void AFolderThatCannotBeListedLeavesTheOtherFoldersOfTheShareScanned()
        {
            string folder = Support.Share("lockedsub");
            Directory.CreateDirectory(folder + "/locked");
            Directory.CreateDirectory(folder + "/open/deep");
            Support.Write(folder + "/open/deep/hit.txt", "SSN 123-45-6789");
            Support.Run("chmod", "000 " + folder + "/locked");
            DistributedClassification scan = new DistributedClassification();
            // The scanning thread loses CAP_DAC_OVERRIDE and CAP_DAC_READ_SEARCH, so that, as
            // for an agent without rights to it, the folder "locked" cannot be listed. The pool's
            // threads are started before, so that none starts from this thread and keeps the loss.
            System.Threading.Tasks.Parallel.For(0, 100, new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = 21 }, i => Thread.Sleep(5));
            // The header holds the capability version that capget and capset expect. caps[0] is
            // the low word of the effective set, and clearing the mask 6 removes bits 1 and 2, the
            // two capabilities named above.
            int[] header = { 0x20080522, 0 }, caps = new int[6];
            capget(header, caps);
            caps[0] &= ~6;
            capset(header, caps);
            try
            {
                scan.StartDistributedServer(Support.Profile("LockedSub", "lockedsub"), 7);
            }
            finally
            {
                // The capabilities are restored in finally, so a throwing scan still leaves the
                // thread able to remove the folder in later tests.
                caps[0] |= 6;
                capset(header, caps);
            }

            // The file under the open folder is still tagged, although the scan could not list the
            // locked sibling folder.
            Assert.Contains("<c>1</c>", Support.Tag(folder + "/open/deep/hit.txt", "lp_ddc"));
            Assert.Equal("One or more folders failed to scan.", scan.ErrorString);
        }

        [Fact]
        public void AFileThatFailsTwiceIsReportedWithItsServer()
        {
            string folder = Support.Share("failtwice");
            // Rows left from earlier runs are cleared first, so only this run's failures are
            // checked.
            Support.ClearFailureRows("FailTwice");
            // The file starts like a zip archive but is not one, so reading it as .docx fails.
            Support.Write(folder + "/broken.docx", "PK\u0003\u0004 not a zip");
            Support.Write(folder + "/good.txt", "SSN 123-45-6789");

            new DistributedClassification().StartDistributedServer(Support.Profile("FailTwice", "failtwice"), 7);

            List<string> rows = Support.FailureRows("FailTwice");
            // The row starts with the server name and the UNC path of the file.
            Assert.Contains(rows, row => row.StartsWith("localhost|/?/UNC/localhost/failtwice/broken.docx|"));
            // No row may carry an index-out-of-range message, so the failure must be reported with
            // its own reason.
            Assert.DoesNotContain(rows, row => row.Contains("Index was outside"));
        }

        [Fact]
        public void ReclassifyTagsTheGivenFilesAndClearsFilesThatNoLongerMatch()
        {
            string folder = Support.Share("reclassify");
            Support.Write(folder + "/chosen.txt", "SSN 123-45-6789 secret");
            Support.Write(folder + "/other.txt", "SSN 123-45-6789");
            Support.Write(folder + "/cleared.txt", "nothing any more");
            Support.SetTag(folder + "/cleared.txt", "lp_ddc", "old");
            // The profile adds a custom string pattern "SECRET" next to the SSN pattern. The file
            // holds "secret" in lower case, and the expected tag still counts it once.
            Profile profile = Support.Profile("Reclassify", "reclassify", "", Support.Ssn[0], new Pattern { Name = "Secret Word", Type = "String", SearchType = "Custom", SearchFor = "SECRET", RiskLevel = 2, MonetaryValue = "0" });

            // Only chosen.txt and cleared.txt are passed, so other.txt, though it matches, must
            // stay untagged.
            Assert.True(new DistributedClassification().ClassifySelected(new[] { new FileInfo(folder + "/chosen.txt"), new FileInfo(folder + "/cleared.txt") }, profile, 7));

            Assert.Equal("<ps><p><n>Social Security Number</n><rl>3</rl><c>1</c><cn>Low</cn><mv>5</mv></p><p><n>Secret Word</n><rl>2</rl><c>1</c><mv>1</mv></p></ps>", Support.Tag(folder + "/chosen.txt", "lp_ddc"));
            Assert.Equal("", Support.Tag(folder + "/other.txt", "lp_ddc"));
            // The old tag on cleared.txt is removed because its content no longer matches.
            Assert.Equal("", Support.Tag(folder + "/cleared.txt", "lp_ddc"));
            Assert.Contains("/chosen.txt</fp>", Support.Records("Reclassify"));
        }

        [Fact]
        public void FolderClassificationGivesEveryFileTheFolderTags()
        {
            string folder = Support.Share("folderclass");
            Support.Write(folder + "/plain.txt", "no pattern at all");
            // With folder classification on, m_FolderTags is written as given, even to a file that
            // matches no pattern.
            DistributedClassification scan = new DistributedClassification { m_FolderClassification = true, m_FolderTags = "<ps><p><n>Finance Folder</n><rl>2</rl><c>1</c></p></ps>" };

            Assert.True(scan.ClassifySelected(new[] { new FileInfo(folder + "/plain.txt") }, Support.Profile("Folder", "folderclass"), 7));

            Assert.Equal("<ps><p><n>Finance Folder</n><rl>2</rl><c>1</c></p></ps>", Support.Tag(folder + "/plain.txt", "lp_ddc"));
        }

        [Fact]
        public void RescanSkipsUnchangedFilesButNotChangedFilesOrAnotherProfileChecksum()
        {
            string folder = Support.Share("rescan");
            Support.Write(folder + "/a.txt", "SSN 123-45-6789");
            FileInfo[] files = { new FileInfo(folder + "/a.txt") };
            new DistributedClassification().ClassifySelected(files, Support.Profile("Rescan", "rescan"), 7);
            // The marker tag shows whether the next run rewrote lp_ddc.
            Support.SetTag(folder + "/a.txt", "lp_ddc", "marker");

            new DistributedClassification().ClassifySelected(files, Support.Profile("Rescan", "rescan"), 7);
            // Same file, same profile checksum: the file is skipped and the marker survives.
            Assert.Equal("marker", Support.Tag(folder + "/a.txt", "lp_ddc"));

            Profile changedChecksum = Support.Profile("Rescan", "rescan");
            changedChecksum.ProfileChecksum = 12;
            // Checksum 12 differs from the one stored in DATE_SIZE, so the file is classified
            // again.
            new DistributedClassification().ClassifySelected(files, changedChecksum, 7);
            Assert.Contains("<c>1</c>", Support.Tag(folder + "/a.txt", "lp_ddc"));

            Support.SetTag(folder + "/a.txt", "lp_ddc", "marker");
            File.AppendAllText(folder + "/a.txt", " and 987-65-4321");
            // A fresh FileInfo makes the grown size and new write time visible, rather than values
            // an earlier FileInfo may have cached. The change in size forces a rescan, now with
            // count 2.
            new DistributedClassification().ClassifySelected(new[] { new FileInfo(folder + "/a.txt") }, changedChecksum, 7);
            Assert.Contains("<c>2</c>", Support.Tag(folder + "/a.txt", "lp_ddc"));
        }

        [Fact]
        public void ChangeCheckComparesTheDateSizeMarkerOfTheFile()
        {
            string folder = Support.Share("marker");
            Support.Write(folder + "/a.txt", "abc");
            File.WriteAllText(folder + "/empty.txt", "");
            FileInfo file = new FileInfo(folder + "/a.txt");
            Profile profile = Support.Profile("Marker", "marker");
            DistributedClassification scan = new DistributedClassification();
            System.DateTime time = file.LastWriteTime;
            // The marker is rebuilt in the MM/dd/yyyy HH:mm:ss form with SIZE 3 for the three
            // bytes "abc", matching what a scan would write.
            string marker = "<PCHK>11</PCHK><DATE>" + time.ToString("MM") + "/" + time.ToString("dd") + "/" + time.ToString("yyyy") + " " + time.ToString("HH") + ":" + time.ToString("mm") + ":" + time.ToString("ss") + "</DATE><SIZE>3</SIZE>";

            // With no marker yet, the file counts as new.
            Assert.True(scan.checkNewOrModified(profile, file, "11", true, "localhost", 7));
            Support.SetTag(file.FullName, "DATE_SIZE", marker);
            // The same marker and checksum "11" mean unchanged. Checksum "12" on the next line
            // means changed.
            Assert.False(scan.checkNewOrModified(profile, file, "11", true, "localhost", 7));
            Assert.True(scan.checkNewOrModified(profile, file, "12", true, "localhost", 7));
            // An empty file that has no marker also counts as new.
            Assert.True(scan.checkNewOrModified(profile, new FileInfo(folder + "/empty.txt"), "11", true, "localhost", 7));
        }

        [Fact]
        public void EachFormatIsReadAndUnsupportedOrTooLargeFilesAreReported()
        {
            string folder = Support.Share("formats");
            string ssn = "SSN 123-45-6789";
            Support.Docx(folder + "/a.docx", ssn);
            Support.Docx(folder + "/a.docm", ssn);
            Support.Xlsx(folder + "/a.xlsx", ssn);
            Support.Pptx(folder + "/a.pptx", ssn);
            Support.OpenDocument(folder + "/a.odt", ssn);
            Support.OpenDocument(folder + "/a.ods", ssn);
            Support.OpenDocument(folder + "/a.odp", ssn);
            Support.Write(folder + "/a.txt", ssn);
            Support.Pdf(folder + "/a.pdf", ssn);
            Support.Write(folder + "/a.csv", "id;" + ssn);
            Support.Write(folder + "/a.html", "<html><body><p>" + ssn + "</p></body></html>");
            File.WriteAllBytes(folder + "/a.doc", new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0, 0 });
            using (FileStream big = File.Create(folder + "/big.mht"))
                big.SetLength(81L * 1024 * 1024);

            // Every file is passed at once, so readable formats are tagged while failures are
            // recorded in the same run.
            Assert.True(new DistributedClassification().ClassifySelected(Directory.GetFiles(folder).Select(file => new FileInfo(file)).ToList(), Support.Profile("Formats", "formats"), 7));

            foreach (string name in new[] { "a.docx", "a.docm", "a.xlsx", "a.pptx", "a.odt", "a.ods", "a.odp", "a.txt", "a.pdf", "a.csv", "a.html" })
                Assert.True(Support.Tag(folder + "/" + name, "lp_ddc").Contains("<c>1</c>"), name);
            List<string> rows = Support.FailureRows("Formats");
            Assert.Contains(rows, row => row.EndsWith("a.doc|File type is not supported."));
            Assert.Contains(rows, row => row.EndsWith("big.mht|File too large to open."));
        }

        [Fact]
        public void DefaultPatternsAreDecryptedAndAnchorsBecomeWordBoundaries()
        {
            string folder = Support.Share("patterns");
            Support.Write(folder + "/a.txt", "card holder 123-45-6789 and code AB12");
            byte[] key = new byte[32], iv = new byte[16];
            // The pattern is stored as Base64 of AES output, and SearchType "Default" marks it as
            // needing decryption before use.
            Pattern encrypted = Support.Regex("Encrypted", System.Convert.ToBase64String(new CommonTask().EncryptStringToBytes_Aes(@"\d{3}-\d{2}-\d{4}", key, iv)));
            encrypted.SearchType = "Default";
            Pattern anchored = Support.Regex("Anchored", "^[A-Z]{2}\\d{2}$");
            Profile profile = Support.Profile("Patterns", "patterns", "", encrypted, anchored);

            new DistributedClassification().ClassifySelected(new[] { new FileInfo(folder + "/a.txt") }, profile, 7);

            // Classification writes the prepared pattern back into SearchFor, so the decrypted
            // text can be compared here.
            Assert.Equal(@"\d{3}-\d{2}-\d{4}", encrypted.SearchFor);
            // The ^ and $ anchors become \b, so "AB12" matches inside a longer line:
            // "^[A-Z]{2}\d{2}$" becomes "\b[A-Z]{2}\d{2}\b".
            Assert.Equal(@"\b[A-Z]{2}\d{2}\b", anchored.SearchFor);
            Assert.Equal("<ps><p><n>Encrypted</n><rl>3</rl><c>1</c><cn>Low</cn><mv>5</mv></p><p><n>Anchored</n><rl>3</rl><c>1</c><cn>Low</cn><mv>5</mv></p></ps>", Support.Tag(folder + "/a.txt", "lp_ddc"));
        }

        [Fact]
        public void TheLastLinesOfATextFileAboveTheChunkSizeAreRead()
        {
            string folder = Support.Share("largetext");
            using (FileStream large = File.Create(folder + "/large.txt"))
            {
                // The file is given a length past the chunk size without writing data, and the
                // 16-byte SSN line is appended at its very end.
                large.SetLength(105730001);
                large.Position = large.Length;
                large.Write(System.Text.Encoding.ASCII.GetBytes("\nSSN 123-45-6789"), 0, 16);
            }

            new DistributedClassification().ClassifySelected(new[] { new FileInfo(folder + "/large.txt") }, Support.Profile("LargeText", "largetext"), 7);

            // The match in the last line is found, so reading does not stop at the first chunk.
            Assert.Contains("<c>1</c>", Support.Tag(folder + "/large.txt", "lp_ddc"));
        }

        [Fact]
        public void TemporaryTemplateMarkersAreStrippedAndAStrayClosingMarkerIsKept()
        {
            // The <t>…</t> block inside <ps> is removed with its content.
            Assert.Equal("<ps>ab</ps>", Support.Call(new DistributedClassification(), "removeTempTag", "<ps>a<t>PCI</t>b</ps>"));
            object stray = null;
            // The call with only a closing marker runs on a background thread with a 5-second
            // join, so a call that never returns fails the test instead of blocking the run.
            Thread removal = new Thread(() => stray = Support.Call(new DistributedClassification(), "removeTempTag", "<ps>a</t>b</ps>")) { IsBackground = true };
            removal.Start();
            Assert.True(removal.Join(5000));
            Assert.Equal("<ps>a</t>b</ps>", stray);
        }

        [Fact]
        public void FileMaskIncludesOrExcludesByExtensionAndWildcard()
        {
            string folder = Support.Share("mask");
            foreach (string name in new[] { "a.txt", "a.csv", "a.html" })
                Support.Write(folder + "/" + name, "SSN 123-45-6789");
            Profile include = Support.Profile("MaskInclude", "mask");
            // Include mode keeps only the listed types. "txt" without a dot and the wildcard
            // "*.c?v" both take effect.
            include.FileMask = new FileMask { Mode = "Include Selected" };
            include.FileMask.Masks.FileTypes.AddRange(new[] { "txt", "*.c?v" });

            new DistributedClassification().StartDistributedServer(include, 7);

            Assert.NotEqual("", Support.Tag(folder + "/a.txt", "lp_ddc"));
            Assert.NotEqual("", Support.Tag(folder + "/a.csv", "lp_ddc"));
            Assert.Equal("", Support.Tag(folder + "/a.html", "lp_ddc"));

            Profile exclude = Support.Profile("MaskExclude", "mask");
            exclude.FileMask = new FileMask { Mode = "Exclude Selected" };
            // Exclude mode lists ".txt" with a dot. Checksum 12 keeps the earlier tags from making
            // the files count as unchanged.
            exclude.FileMask.Masks.FileTypes.AddRange(new[] { ".txt", "*.c?v" });
            exclude.ProfileChecksum = 12;
            new DistributedClassification().ClassifySelected(Directory.GetFiles(folder).Select(file => new FileInfo(file)).ToList(), exclude, 8);

            // Excluded files keep pi 7 from the first run, while a.html, the only file not
            // excluded, gets 8 from this run.
            Assert.Equal("7", Support.Tag(folder + "/a.txt", "pi"));
            Assert.Equal("7", Support.Tag(folder + "/a.csv", "pi"));
            Assert.Equal("8", Support.Tag(folder + "/a.html", "pi"));
        }

        [Fact]
        public void WildcardMasksMatchExtensions()
        {
            DistributedClassification scan = new DistributedClassification();

            // "?" stands for exactly one character, so ".docx" does not match.
            Assert.True(scan.IsMatchWildCard(new List<string> { "*.d?c" }, ".doc"));
            Assert.False(scan.IsMatchWildCard(new List<string> { "*.d?c" }, ".docx"));
            Assert.True(scan.IsMatchWildCard(new List<string> { ".x[ls]s" }, ".xls"));
            // An empty mask list matches nothing.
            Assert.False(scan.IsMatchWildCard(new List<string>(), ".doc"));
            // "*" becomes ".*", the dot is escaped and the regex is anchored at both ends.
            Assert.Equal("^a.*\\.txt$", Wildcard.WildcardToRegex("a*.txt"));
        }

        [Fact]
        public void OcrReadsImagesAndTheImagesInsidePdfFiles()
        {
            string folder = Support.Share("ocr");
            File.WriteAllBytes(folder + "/scan.png", Support.Picture("SSN 123-45-6789", ImageFormat.Png));
            byte[] jpeg = Support.Picture("SSN 987-65-4321", ImageFormat.Jpeg);
            Support.Pdf(folder + "/scan.pdf", "image follows", jpeg, 900, 120);
            File.WriteAllBytes(folder + "/off.png", Support.Picture("SSN 123-45-6789", ImageFormat.Png));
            Profile profile = Support.Profile("Ocr", "ocr");
            // OCR is turned on through the file mask. The OcrOff profile below leaves it off, so
            // off.png stays untagged.
            profile.FileMask.OCREnabled = 1;

            new DistributedClassification().ClassifySelected(new[] { new FileInfo(folder + "/scan.png"), new FileInfo(folder + "/scan.pdf") }, profile, 7);
            new DistributedClassification().ClassifySelected(new[] { new FileInfo(folder + "/off.png") }, Support.Profile("OcrOff", "ocr"), 7);

            Assert.Contains("<c>1</c>", Support.Tag(folder + "/scan.png", "lp_ddc"));
            Assert.Contains("<c>1</c>", Support.Tag(folder + "/scan.pdf", "lp_ddc"));
            Assert.Equal("", Support.Tag(folder + "/off.png", "lp_ddc"));
            // The PDF built with one image reports a single page.
            Assert.Equal(1, new OCR().getNumberOfPdfPages(folder + "/scan.pdf"));
        }

        [Fact]
        public void OcrTakesThePicturesOfOfficeAndPdfFiles()
        {
            string folder = Support.Share("pictures");
            byte[] png = Support.Picture("x", ImageFormat.Png);
            Support.Docx(folder + "/a.docx", "text", png);
            Support.Xlsx(folder + "/a.xlsx", "text", png);
            Support.Pptx(folder + "/a.pptx", "text", png);
            Support.Pdf(folder + "/a.pdf", "text", Support.Picture("x", ImageFormat.Jpeg), 900, 120);
            OCR ocr = new OCR();

            // The picture taken from the .docx is the same bytes as the PNG put in.
            Assert.Equal(png, ((MemoryStream)ocr.GetImageFromWords(File.OpenRead(folder + "/a.docx")).Single()).ToArray());
            // Pictures from cells and from PDFs are checked by decoded size, 900 wide and 120
            // high, rather than by bytes.
            Assert.Equal(900, new System.Drawing.Bitmap(ocr.GetImageFromCells(File.OpenRead(folder + "/a.xlsx")).Single()).Width);
            Assert.Equal(png, ((MemoryStream)ocr.GetImageFromSlides(File.OpenRead(folder + "/a.pptx")).Single()).ToArray());
            Assert.Equal(120, new System.Drawing.Bitmap(ocr.GetImageFromPDF(File.OpenRead(folder + "/a.pdf")).Single()).Height);
            // A PDF passed to the Word reader yields no pictures.
            Assert.Empty(ocr.GetImageFromWords(File.OpenRead(folder + "/a.pdf")));
        }

        [Fact]
        public void StopEndsARunningScanWithTheStoppedMessage()
        {
            string folder = Support.Share("stop");
            // Three hundred matching files give the scan enough work to be stopped part way
            // through.
            for (int i = 0; i < 300; i++)
                Support.Write(folder + "/f" + i + ".txt", "SSN 123-45-6789");
            DistributedClassification scan = new DistributedClassification();
            Thread running = new Thread(() => scan.StartDistributedServer(Support.Profile("Stop", "stop"), 7));
            running.Start();
            // Waits up to 30 of Support.Within's units for any file to show a user.pi attribute, a
            // sign the scan has started tagging.
            Assert.True(Support.Within(30, () => Support.Run("getfattr", "-R -n user.pi " + folder).Contains("# file")));

            scan.StopDistributedClassification();
            running.Join();

            // The stop message ends with a space, and ErrorString must equal it exactly.
            Assert.Equal("Last scan stopped before completion ", scan.ErrorString);
            // At least one file is left without a pi tag, showing that the scan ended before
            // reaching every file.
            Assert.Contains(Directory.GetFiles(folder), file => Support.Tag(file, "pi") == "");
        }
    }
}
