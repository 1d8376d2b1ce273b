using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using DistributionServer;
using XMLManager;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DistributionServer.Tests
{
    /// <summary>
    /// What the tests share: served folders, profiles, test files made in code, the SQL Server
    /// stand-in and readers of what a scan leaves behind.
    /// </summary>
    internal static class Support
    {
        internal static readonly string Repo = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Support).Assembly.Location), "..", "..", "..", ".."));
        internal static readonly string DllFolder = Path.GetDirectoryName(typeof(DistributedClassification).Assembly.Location);

        /// <summary>
        /// The test host runs from the SDK's folder, not beside the library, so Mono would take its
        /// own System.Management from the GAC. The WMI stand-in is loaded from the library's folder
        /// first, as a program beside the library gets it.
        /// </summary>
        static Support()
        {
            System.Reflection.Assembly.LoadFrom(DllFolder + "/System.Management.dll");
        }

        /// <summary>
        /// A new empty folder served as \\localhost\share. The test then runs without the
        /// synchronization context of xunit, as the agent does: the library's BackgroundWorker
        /// would otherwise count as work the test waits for, and it never ends.
        /// </summary>
        internal static string Share(string share)
        {
            SynchronizationContext.SetSynchronizationContext(null);
            string folder = Path.Combine(Path.GetTempPath(), "ds-tests", share);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            Run("bash", Repo + "/stubs/share.sh localhost " + share + " " + folder);
            return folder;
        }

        internal static string Run(string file, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// The extended attribute user.name of the file, where the stand-in keeps stream file:name.
        /// </summary>
        internal static string Tag(string path, string name)
        {
            return Run("getfattr", "--absolute-names --only-values -n user." + name + " \"" + path + "\"");
        }

        internal static void SetTag(string path, string name, string value)
        {
            Run("setfattr", "-n user." + name + " -v \"" + value + "\" \"" + path + "\"");
        }

        internal static Pattern Regex(string name, string searchFor, int risk = 3, string monetary = "5")
        {
            return new Pattern { Name = name, Type = "Regular Expression", SearchType = "Custom", SearchFor = searchFor, RiskLevel = risk, MonetaryValue = monetary };
        }

        internal static Pattern Keyword(string name, string searchFor, string type = "String")
        {
            return new Pattern { Name = name, Type = type, SearchType = "Custom", SearchFor = searchFor, RiskLevel = 1, MonetaryValue = "1" };
        }

        internal static readonly Pattern[] Ssn = { Regex("Social Security Number", @"\d{3}-\d{2}-\d{4}") };

        /// <summary>
        /// A profile of the share \\localhost\share with one template "PCI" over the patterns.
        /// Without a database the central database counts as down.
        /// </summary>
        internal static Profile Profile(string name, string share, string database = "", params Pattern[] patterns)
        {
            Directory.CreateDirectory(DllFolder + "\\Profiles");
            Patterns tagPatterns = new Patterns();
            tagPatterns.PatternList.AddRange(patterns.Length > 0 ? patterns : new[] { Regex("Social Security Number", @"\d{3}-\d{2}-\d{4}") });
            Tags tags = new Tags();
            tags.TagList.Add(new Tag { Patterns = tagPatterns });
            Templates templates = new Templates();
            templates.TemplateList.Add(new Template { Name = "PCI", Tags = tags });
            Dataset dataset = new Dataset { Component = "windows", Username = "WORKGROUP\\ddcscan", Password = "e1a181a1b06494b4b7" };
            dataset.Sharefolders.Add(new Sharefolder { Server = "localhost", FolderPath = share });
            return new Profile
            {
                Name = name, ProfileID = 7, ProfileChecksum = 11, DistributedClassifier = "agent", DBConnectionString = database,
                AgentHost = "agent", Checksum = "11", ClassifyNow = "1", Description = "test", LastScanStartTime = "", LastScanEndTime = "",
                LastScanStatus = "", LastScanError = "", Templates = templates, Dataset = dataset,
                FileMask = new FileMask { Mode = "All" }
            };
        }

        internal static string Database(int port)
        {
            return "<server>127.0.0.1," + port + "</server><database>DDC</database><user>sa</user><password>94b5</password><integrated>0</integrated>";
        }

        /// <summary>
        /// The .dag files a scan of the profile left. They are written beside the program that
        /// hosts the library (SqlHelper.ExecutionPath), here the test host.
        /// </summary>
        internal static string[] RecordFiles(string profile)
        {
            string host = (string)typeof(DistributedClassification).Assembly.GetType("DistributionServer.SqlHelper").GetProperty("ExecutionPath").GetValue(null);
            return Directory.GetFiles(host + "/DDCModule/cache", "*.dag", SearchOption.AllDirectories)
                .Where(file => Path.GetFileName(Path.GetDirectoryName(file)) == profile).ToArray();
        }

        internal static string Records(string profile)
        {
            return string.Concat(RecordFiles(profile).Select(File.ReadAllText));
        }

        internal static string FailureQueue(string profile)
        {
            return DllFolder + "/SQLite/" + profile + ".sqlite";
        }

        /// <summary>
        /// Removes the profile's failure queue that an earlier run left, and makes the queue folder
        /// when no scan has made it yet.
        /// </summary>
        internal static void ClearFailureRows(string profile)
        {
            Directory.CreateDirectory(DllFolder + "/SQLite");
            if (File.Exists(FailureQueue(profile)))
                File.Delete(FailureQueue(profile));
        }

        /// <summary>
        /// The rows of the profile's failure queue, one "FileServer|FilePath|ErrorMessage" string each.
        /// </summary>
        internal static List<string> FailureRows(string profile)
        {
            List<string> rows = new List<string>();
            using (System.Data.SQLite.SQLiteConnection connection = new System.Data.SQLite.SQLiteConnection("Data Source=" + FailureQueue(profile)))
            {
                connection.Open();
                using (System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand("SELECT * FROM tblErrorInfo", connection))
                using (System.Data.SQLite.SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        rows.Add(reader["FileServer"] + "|" + reader["FilePath"] + "|" + reader["ErrorMessage"]);
                }
            }
            return rows;
        }

        /// <summary>
        /// Calls a private method of the library, as the library itself does.
        /// </summary>
        internal static object Call(object target, string method, params object[] arguments)
        {
            return target.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, arguments.Select(argument => argument.GetType()).ToArray(), null).Invoke(target, arguments);
        }

        internal static object Field(object target, string name)
        {
            return target.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(target);
        }

        internal static void Write(string path, string text)
        {
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// A zip package with the given parts, each a (name, content) pair.
        /// </summary>
        internal static void Package(string path, params object[] parts)
        {
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                for (int i = 0; i < parts.Length; i += 2)
                {
                    using (Stream entry = zip.CreateEntry((string)parts[i]).Open())
                    {
                        byte[] content = parts[i + 1] as byte[] ?? Encoding.UTF8.GetBytes((string)parts[i + 1]);
                        entry.Write(content, 0, content.Length);
                    }
                }
            }
        }

        internal static void Docx(string path, string text, byte[] picture = null)
        {
            Office(path, "word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>" + text + "</w:t></w:r></w:p></w:body></w:document>", "word/media/", picture);
        }

        internal static void Xlsx(string path, string text, byte[] picture = null)
        {
            Office(path, "xl/sharedStrings.xml", "<sst xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><si><t>" + text + "</t></si></sst>", "xl/media/", picture);
        }

        internal static void Pptx(string path, string text, byte[] picture = null)
        {
            Office(path, "ppt/slides/slide1.xml", "<p:sld xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><a:t>" + text + "</a:t></p:sld>", "ppt/media/", picture);
        }

        private static void Office(string path, string part, string xml, string media, byte[] picture)
        {
            if (picture == null)
                Package(path, part, xml);
            else
                Package(path, part, xml, media + "image1.png", picture);
        }

        internal static void OpenDocument(string path, string text)
        {
            Package(path, "content.xml", "<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\"><office:body><text:p>" + text + "</text:p></office:body></office:document-content>");
        }

        /// <summary>
        /// A one-page PDF showing the text, with an image on the page when one is given.
        /// </summary>
        internal static void Pdf(string path, string text, byte[] jpeg = null, int width = 0, int height = 0)
        {
            List<string> objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >>" + (jpeg != null ? " /XObject << /Im1 6 0 R >>" : "") + " >> >>"
            };
            string content = "BT /F1 12 Tf 72 720 Td (" + text + ") Tj ET" + (jpeg != null ? " q " + width + " 0 0 " + height + " 72 400 cm /Im1 Do Q" : "");
            objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
            objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
            if (jpeg != null)
                objects.Add("<< /Type /XObject /Subtype /Image /Width " + width + " /Height " + height + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + jpeg.Length + " >>\nstream\n" + Encoding.GetEncoding(28591).GetString(jpeg) + "\nendstream");
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets)
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllBytes(path, Encoding.GetEncoding(28591).GetBytes(pdf.ToString()));
        }

        /// <summary>
        /// A picture of the text in large black letters on white, for OCR.
        /// </summary>
        internal static byte[] Picture(string text, ImageFormat format)
        {
            using (Bitmap bitmap = new Bitmap(900, 120))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Font font = new Font(FontFamily.GenericSansSerif, 36))
            using (MemoryStream stream = new MemoryStream())
            {
                graphics.Clear(Color.White);
                graphics.DrawString(text, font, Brushes.Black, 10, 25);
                bitmap.Save(stream, format);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Waits up to the given seconds for the condition.
        /// </summary>
        internal static bool Within(int seconds, Func<bool> condition)
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > until)
                    return false;
                Thread.Sleep(500);
            }
            return true;
        }
    }

    /// <summary>
    /// The SQL Server stand-in of stubs/sqlserver, on a port of its own, with its statement log.
    /// </summary>
    internal sealed class SqlServerStandIn : IDisposable
    {
        private readonly Process process;
        internal readonly int Port;
        internal readonly string LogFile = Path.GetTempFileName();

        internal SqlServerStandIn()
        {
            process = Process.Start(new ProcessStartInfo("python3", "\"" + Support.Repo + "/stubs/sqlserver/tds_standin.py\" 0 \"" + LogFile + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            Port = int.Parse(process.StandardOutput.ReadLine().Split(':').Last());
        }

        internal string Log
        {
            get { return File.ReadAllText(LogFile); }
        }

        public void Dispose()
        {
            process.Kill();
        }
    }
}
