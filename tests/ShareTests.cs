/*
 * Tests the share side of the library. Each test first calls Support.Share, which clears the
 * synchronization context and serves a fresh empty folder as \\localhost\<name>. The test then
 * drives Connection, GetNetShares, DistributedClassification or SqlHelper against that folder and
 * checks what comes back: return values, file tags read through getfattr, log files and .dag
 * records. The assembly attribute in Support runs the tests one at a time, because they share the
 * served folders, the log folder and the registry.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using XMLManager;
using Xunit;

namespace DistributionServer.Tests
{
    /// <summary>
    /// Share connections, the shares of a server, Linux shares over SSH, the classification status
    /// of a file, the profile file and the public helpers.
    /// </summary>
    public class ShareTests
    {
        [Fact]
        public void ConnectionReachesAServedShareAndResolvesNamesAndAddresses()
        {
            // Share has to run before the library is used. Without it, xunit's synchronization
            // context stays in place and the test waits on the library's BackgroundWorker forever.
            Support.Share("connect");
            Connection connection = new Connection();
            ErrorDetail error = new ErrorDetail();
            string address = "";
            int status = -1;

            // The result comes back through the ref arguments; a status of 0 means the share was
            // reached.
            Assert.True(connection.CheckOrCreateConnection("WORKGROUP", "ddcscan", "Scan#2026", "localhost", ref address, "connect", ref status, ref error));
            Assert.Equal(0, status);
            Assert.True(connection.bIsIPAddress("127.0.0.1", ref error));
            Assert.False(connection.bIsIPAddress("localhost", ref error));
            // Given a dotted address, GetIPorHost returns the host name instead.
            Assert.Equal("localhost", connection.GetIPorHost("127.0.0.1", ref error));
            Assert.True(connection.CheckNetAvailability(@"\\localhost\connect", ref error));
            Assert.Equal(0, connection.MapNetworkDrive(@"\\localhost\connect", "Z:", "ddcscan", "Scan#2026"));
            // The server and the share are passed separately, and the share keeps its leading
            // backslash.
            connection.CloseConnection("localhost", @"\connect");
            // With an empty second argument, the line goes to DCLogs_Connection.txt in the given
            // folder, which the next line reads back.
            connection.WriteErrorLog("connection line", "", Support.DllFolder + "/Logs");
            Assert.Contains("connection line", File.ReadAllText(Support.DllFolder + "/Logs/DCLogs_Connection.txt"));
        }

        [Fact]
        public void ServerListsItsSharesAndNoOpenFilesOrSessions()
        {
            string folder = Support.Share("listed");
            DistributedClassification scan = new DistributedClassification();

            // GetClusterSharePath fills m_UnixShareInfo. The checks on that field and on
            // GetLogicalPathFromSharePathInLinuxAndUnix below depend on this call coming first.
            scan.GetClusterSharePath("localhost");

            Assert.Contains(GetNetShares.BuildNetShareEnumList("localhost"), share => share.NetName == "listed" && share.Path == folder);
            Assert.Empty(GetNetShares.BuildNetFileEnumList(@"\\localhost"));
            Assert.Empty(GetNetShares.BuildNetSessionEnumList("localhost"));
            // NetFileClose returns 0 for id 1 even though the line above shows no open files.
            Assert.Equal(0, GetNetShares.NetFileClose(@"\\localhost", 1));
            // LogicalPath is the folder without its leading slash; for example
            // /tmp/ds-tests/listed becomes tmp/ds-tests/listed.
            Assert.Contains(scan.m_UnixShareInfo, share => share.SharePath == @"\\localhost\listed" && share.LogicalPath == folder.TrimStart('/'));
            // The part after the share name is appended with Windows separators, so \sub follows
            // the trimmed folder.
            Assert.Equal(folder.TrimStart('/') + @"\sub", scan.GetLogicalPathFromSharePathInLinuxAndUnix(@"\\localhost\listed\sub"));
        }

        [Fact]
        public void SharePathResolvesToTheFolderTheServerSharesAndAMissingShareToItself()
        {
            string folder = Support.Share("logical");
            DistributedClassification scan = new DistributedClassification();

            // The folder keeps its own slashes and the rest is appended with backslashes. A share
            // the server does not serve comes back unchanged.
            Assert.Equal(folder + @"\sub\a.txt", scan.GetLogicalPathFromSharePath(@"\\localhost\logical\sub\a.txt", @"WORKGROUP\ddcscan", "Scan#2026"));
            Assert.Equal(@"\\localhost\nosuch\a.txt", scan.GetLogicalPathFromSharePath(@"\\localhost\nosuch\a.txt", @"WORKGROUP\ddcscan", "Scan#2026"));
        }

        [Fact]
        public void UncPathTranslatesThroughTheShareOfItsOwnServerAndOtherwiseStaysAsGiven()
        {
            string folder = Support.Share("translated");
            Directory.CreateDirectory(folder + "/twin");
            // A second server name serves a share of the same name, but from the twin subfolder,
            // so the two lookups can be told apart.
            Support.Run("bash", Support.Repo + "/stubs/share.sh twinserver translated " + folder + "/twin");
            // TranslateUncToLogicalPath is static and reached through reflection; empty strings
            // fill its two further arguments.
            Func<string, string> translate = path => (string)typeof(DistributedClassification).Assembly.GetType("DistributionServer.SqlHelper").GetMethod("TranslateUncToLogicalPath").Invoke(null, new object[] { path, "", "" });

            Assert.Equal(folder + @"\sub\a.txt", translate(@"\\localhost\translated\sub\a.txt"));
            // The \\?\UNC\ form resolves through twinserver's share. The result is the folder path
            // with forward slashes followed by \a.txt.
            Assert.Equal(folder + @"/twin\a.txt", translate(@"\\?\UNC\twinserver\translated\a.txt"));
            Assert.Equal(@"\\localhost\nosuch\a.txt", translate(@"\\localhost\nosuch\a.txt"));
            // A bare server with no share has nothing to resolve, so it is returned as given.
            Assert.Equal(@"\\localhost", translate(@"\\localhost"));
        }

        [Fact]
        public void LinuxShareIsTaggedOverSshAndSkippedWhenUnchanged()
        {
            string folder = Support.Share("linux");
            // Only hit.txt matches the default pattern of Support.Profile.
            Support.Write(folder + "/hit.txt", "SSN 123-45-6789");
            Support.Write(folder + "/none.txt", "nothing");
            // The files are opened to all users so that the SSH login can read them and set tags
            // on them.
            Support.Run("chmod", "-R a+rwX " + folder);
            Profile profile = Support.Profile("Linux", @"\\localhost\linux");
            // The component "linux" sends the scan over SSH instead of through the Windows path.
            profile.Dataset.Component = "linux";

            Assert.True(new DistributedClassification().StartDistributedServer(profile, 7));

            Assert.Contains("<c>1</c>", Support.Tag(folder + "/hit.txt", "lp_ddc"));
            // Risk 3 and monetary value 5 come from the defaults of Support.Regex. PCI is the one
            // template, and the count is the single match.
            Assert.Equal("<crm><cps><t>PCI</t></cps><rlt>3</rlt><mvt>5</mvt><count>1</count></crm>", Support.Tag(folder + "/hit.txt", "lp_comp"));
            // The pi tag holds the 7 passed to StartDistributedServer.
            Assert.Equal("7", Support.Tag(folder + "/hit.txt", "pi"));
            // The value 11 matches the ProfileChecksum that Support.Profile sets.
            Assert.StartsWith("<PCHK>11</PCHK>", Support.Tag(folder + "/hit.txt", "DATE_SIZE"));
            Assert.NotEqual("", Support.Tag(folder + "/hit.txt", "ct"));
            // Without a match no tag is written, so getfattr prints nothing.
            Assert.Equal("", Support.Tag(folder + "/none.txt", "lp_ddc"));
            Assert.Contains("/linux/hit.txt</fp>", Support.Records("Linux"));

            // The marker replaces the tag the scan wrote. After a second scan with a fresh profile
            // it is still there, which shows the file was skipped and not tagged again.
            Support.SetTag(folder + "/hit.txt", "lp_ddc", "marker");
            profile = Support.Profile("Linux", @"\\localhost\linux");
            profile.Dataset.Component = "linux";
            new DistributedClassification().StartDistributedServer(profile, 7);
            Assert.Equal("marker", Support.Tag(folder + "/hit.txt", "lp_ddc"));
        }

        [Fact]
        public void LinuxScanFailsTheFolderWhenSshRefusesTheLogin()
        {
            string folder = Support.Share("linuxdenied");
            Support.Write(folder + "/hit.txt", "SSN 123-45-6789");
            Profile profile = Support.Profile("LinuxDenied", @"\\localhost\linuxdenied");
            profile.Dataset.Component = "linux";
            // This password differs from the one Support.Profile sets, so the SSH login for the
            // folder fails.
            profile.Dataset.Password = "4c";
            DistributedClassification scan = new DistributedClassification();

            scan.StartDistributedServer(profile, 7);

            Assert.Equal("One or more folders failed to scan.", scan.ErrorString);
            Assert.Equal("", Support.Tag(folder + "/hit.txt", "lp_ddc"));
        }

        [Fact]
        public void ClassificationStatusComparesTheOldTagWithTheFileTag()
        {
            string folder = Support.Share("status");
            Support.Write(folder + "/tagged.txt", "x");
            Support.Write(folder + "/untagged.txt", "x");
            // tagged.txt carries PCI in SYSAZO_FSRM, and untagged.txt carries nothing.
            Support.SetTag(folder + "/tagged.txt", "SYSAZO_FSRM", "PCI");
            DistributedClassification scan = new DistributedClassification();

            // The cases: an empty old tag with a file tag gives Classify; an old tag with no file
            // tag gives Declassify; PII against PCI gives Reclassify; a null FileInfo gives None.
            Assert.Equal(EClassificationStatus.Classify, scan.GetClassificationStatus("", new FileInfo(folder + "/tagged.txt"), null));
            Assert.Equal(EClassificationStatus.Declassify, scan.GetClassificationStatus("PCI", new FileInfo(folder + "/untagged.txt"), null));
            Assert.Equal(EClassificationStatus.Reclassify, scan.GetClassificationStatus("PII", new FileInfo(folder + "/tagged.txt"), null));
            Assert.Equal(EClassificationStatus.None, scan.GetClassificationStatus("PII", null, null));
        }

        [Fact]
        public void ProfileFileLoadsAndItsMembersAreLogged()
        {
            Profile profile = (Profile)XMLParser.ParseXML(Support.Repo + "/examples/profiles/Sample.xml", typeof(Profile));
            DistributedClassification scan = new DistributedClassification { m_LogFolderpath = Support.DllFolder + "/Logs" };
            // WriteParameters writes to DCLogs_.txt, so deleting it first means the checks see
            // only this run.
            File.Delete(Support.DllFolder + "/Logs/DCLogs_.txt");

            scan.WriteParameters(profile);

            string log = File.ReadAllText(Support.DllFolder + "/Logs/DCLogs_.txt");
            Assert.Equal("<server>127.0.0.1,14330</server><database>DDC</database><user>sa</user><password>94b5</password><integrated>0</integrated>", profile.DBConnectionString);
            Assert.Equal(3, profile.Templates.TemplateList[0].Tags.TagList[0].Patterns.PatternList.Count);
            Assert.Equal(0, profile.Templates.TemplateList[0].Tags.TagList[0].Patterns.PatternList[2].supportEvidence.Enabled);
            // Each profile member is logged as "Name : value", including nested pattern fields.
            foreach (string line in new[] { "AgentHost : agent01", "Server : localhost", "FolderPath : data", "Name : Sample", "ProfileChecksum : 1001", "Regex : ^\\d{3}-\\d{2}-\\d{4}$", "String : confidential" })
                Assert.Contains(line, log);
            // A file that is not a profile parses to null instead of throwing.
            Assert.Null(XMLParser.ParseXML(Support.Repo + "/README.md", typeof(Profile)));
        }

        [Fact]
        public void FrameworkReleaseIsReadFromTheRegistry()
        {
            const string Key = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\";
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key))
                key.SetValue("Release", 528040);
            try
            {
                // The Release number comes back unchanged.
                Assert.Equal(528040, new DistributedClassification().Get45or451FromRegistry());
            }
            finally
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Key, true))
                    key.DeleteValue("Release");
            }
        }

        [Fact]
        public void PublicHelpersListFoldersCopyStreamsAndKeepPaths()
        {
            string folder = Support.Share("helpers");
            Directory.CreateDirectory(folder + "/a/b");
            Directory.CreateDirectory(folder + "/c");
            // The buffer size passed to both path calls is this capacity, 260 characters.
            StringBuilder path = new StringBuilder(260);

            // EnumerateDirectory yields full paths. Cutting off the folder and one separator
            // leaves relative names, and nested folders keep forward slashes.
            Assert.Equal(new[] { "a", "a/b", "c" }, new DistributedClassification().EnumerateDirectory(folder, "*", SearchOption.AllDirectories).Select(dir => dir.Substring(folder.Length + 1)).OrderBy(dir => dir));
            Assert.Equal(new byte[] { 1, 2, 3 }, new DistributedClassification().StreamToByteArray(new MemoryStream(new byte[] { 1, 2, 3 })));
            // Both calls return the number of characters written; for this folder the short and
            // long forms equal the folder itself.
            Assert.Equal(folder.Length, LongShotPath.GetShortPathName(folder, path, path.Capacity));
            Assert.Equal(folder, path.ToString());
            Assert.Equal(folder.Length, LongShotPath.GetLongPathName(folder, path, path.Capacity));
        }
    }
}
