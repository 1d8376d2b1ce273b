using System;
using System.Data;
using System.IO;
using System.Linq;
using DataAccessLayer;
using XMLManager;
using Xunit;

namespace DistributionServer.Tests
{
    /// <summary>
    /// The failure queue, the upload of results to the central database and its settings.
    /// </summary>
    public class DatabaseTests
    {
        [Fact]
        public void QueueHandsOutCommittedRowsOldestFirstAndDeletesTheOldestForGood()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ds-tests", "queue");
            Directory.CreateDirectory(folder);
            // The queue file is removed first so that the three rows below are the only ones and
            // the offsets asserted later are exact.
            File.Delete(folder + "/Queue.sqlite");
            SQLiteHelper queue = new SQLiteHelper();
            ErrorDetail error = new ErrorDetail();
            queue.CreateDataBase(folder, "Queue", ref error);
            queue.BeginTransaction();
            // Each value list has thirteen entries, one per column asserted below; the leading 0
            // goes into Id.
            for (int i = 1; i <= 3; i++)
                queue.InsertIntoDb("tblErrorInfo", "0,'DS','agent','f" + i + "','message','2024-01-02 03:04:05','','srv',7,0,0,'',''");

            // While the transaction is still open, GetDataFromSQLite sees none of the three rows,
            // so nothing is handed out before it is committed.
            using (System.Data.SQLite.SQLiteDataReader uncommitted = queue.GetDataFromSQLite("tblErrorInfo", 0, 1000, "limit"))
                Assert.False(uncommitted.HasRows);
            queue.CommitTransaction();
            DataTable page = new DataTable();
            // The arguments are offset and count: of the rows f1, f2 and f3, offset 1 with count 1
            // yields only f2.
            page.Load(queue.GetDataFromSQLite("tblErrorInfo", 1, 1, "limit"));
            queue.BeginTransaction();
            // A count of 2 removes the two oldest rows, f1 and f2, so the read that follows inside
            // the same transaction finds only f3.
            queue.DeleteDataFromSQLite("tblErrorInfo", 2);
            DataTable rest = new DataTable();
            rest.Load(queue.GetDataFromSQLite("tblErrorInfo", 0, 1000, "limit"));
            queue.CloseConnection();

            Assert.True(error.bIsSuccess);
            Assert.Equal("f2", page.Rows.Cast<DataRow>().Single()["FilePath"]);
            Assert.Equal(new[] { "Id", "ClassifierType", "AgentServer", "FilePath", "ErrorMessage", "ErrorTime", "Criticality", "FileServer", "ProfileId", "Reserve0", "Reserve1", "Reserve2", "Reserve3" }, page.Columns.Cast<DataColumn>().Select(column => column.ColumnName));
            Assert.Equal("f3", rest.Rows.Cast<DataRow>().Single()["FilePath"]);
        }

        [Fact]
        public void FailureMessagesAreMappedBeforeTheyAreQueued()
        {
            DistributedClassification scan = new DistributedClassification();
            // CreateColumnInFailedDataTable has to run first, since InsertRowInDataTable fills the
            // columns it creates.
            Support.Call(scan, "CreateColumnInFailedDataTable");
            // Each raw exception text stands for a case: a broken zip package, an index error and
            // an encoding error each map to a fixed message, and single quotes are stripped from a
            // message kept as it is.
            foreach (string message in new[] { "End of Central Directory record could not be found.", "Index was outside the bounds of the array.", "Invalid character in the given encoding. Line 1", "It's 'quoted'" })
                Support.Call(scan, "InsertRowInDataTable", "DS", "agent", @"\\?\UNC\srv\share\a.docx", message, DateTime.Now, "", "srv", 7, 0, 0, "", "");

            DataTable rows = (DataTable)Support.Field(scan, "m_FailedDataTable");

            Assert.Equal(new[] { "File cannot be processed.", "File type is not supported.", "File is failed to be classified.", "Its quoted" }, rows.Rows.Cast<DataRow>().Select(row => row["ErrorMessage"]));
            // The long-path prefix \\?\UNC\ is cut back to a plain UNC path before the row is
            // queued.
            Assert.Equal(@"\\srv\share\a.docx", rows.Rows[0]["FilePath"]);
        }

        [Fact]
        public void FailureRowsStayQueuedWhileTheCentralDatabaseIsDownAndAreSentOnceWhenItIsUp()
        {
            string folder = Support.Share("queueup");
            Support.ClearFailureRows("QueueUp");
            File.WriteAllBytes(folder + "/old.doc", new byte[] { 0xD0, 0xCF, 0x11, 0xE0 });
            // The profile has no reachable database here, so the failure row can only stay in the
            // local queue.
            new DistributedClassification().StartDistributedServer(Support.Profile("QueueUp", "queueup"), 7);
            Assert.Contains(Support.FailureRows("QueueUp"), row => row.EndsWith("old.doc|File type is not supported."));
            File.Delete(folder + "/old.doc");
            SQLiteHelper queue = new SQLiteHelper();
            ErrorDetail error = new ErrorDetail();
            queue.CreateDataBase(Support.DllFolder + "/SQLite", "QueueUp", ref error);
            // 1200 extra rows are more than one page of 1000, so the later transfer has to move a
            // second page without sending any row twice.
            for (int i = 0; i < 1200; i++)
                queue.InsertIntoDb("tblErrorInfo", "0,'DS','agent','queued" + i + "','message','2024-01-02 03:04:05','','srv',7,0,0,'',''");
            queue.CloseConnection();

            using (SqlServerStandIn server = new SqlServerStandIn())
            {
                new DistributedClassification().StartDistributedServer(Support.Profile("QueueUp", "queueup", Support.Database(server.Port)), 7);

                string log = server.Log;
                Assert.Contains("\"table\": \"tblErrorInfo\", \"row\": {\"ClassifierType\": \"DS\", \"AgentServer\": \"agent\", \"FilePath\": \"/?/UNC/localhost/queueup/old.doc\", \"ErrorMessage\": \"File type is not supported.\"", log);
                string[] queued = System.Text.RegularExpressions.Regex.Matches(log, "\"queued\\d+\"").Cast<System.Text.RegularExpressions.Match>().Select(match => match.Value).ToArray();
                Assert.Equal(1200, queued.Length);
                Assert.Equal(1200, queued.Distinct().Count());
            }
            // After a successful transfer, every row sent has been deleted from the queue.
            Assert.Empty(Support.FailureRows("QueueUp"));
        }

        [Fact]
        public void QueuedRowsWhoseBulkCopyFailedAreSentOnceByTheNextTransfer()
        {
            Support.ClearFailureRows("Resend");
            DistributedClassification scan = new DistributedClassification();
            // The scan's own helper is used so that the transfer below reads the same open queue
            // file.
            SQLiteHelper queue = (SQLiteHelper)Support.Field(scan, "ObjSQLiteHelper");
            ErrorDetail error = new ErrorDetail();
            queue.CreateDataBase(Support.DllFolder + "/SQLite", "Resend", ref error);
            queue.BeginTransaction();
            for (int i = 0; i < 1500; i++)
                queue.InsertIntoDb("tblErrorInfo", "0,'DS','agent','resend" + i + "','message','2024-01-02 03:04:05','','srv',7,0,0,'',''");
            queue.CommitTransaction();

            using (SqlServerStandIn server = new SqlServerStandIn())
            {
                Support.Call(scan, "ReadDBInfo", Support.Profile("Resend", "resend", Support.Database(server.Port)));
                Support.Call(scan, "MakeSQLConnection", Support.Field(scan, "m_DBInfo"));
                // The test runs the steps one at a time instead of through StartDistributedServer,
                // so it sets this flag itself.
                typeof(DistributedClassification).GetField("m_bIsMainSQLRunning", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(scan, true);
                // The stand-in has no tblErrorInfo yet, so the first bulk copy fails.
                Support.Call(scan, "InsertDataSQLiteToMainDB", 0, 1000);
                Support.Call(scan, "CreateDestinationDB");
                // Once CreateDestinationDB has made the table, the second transfer sends all 1500
                // rows exactly once, which shows that the failed first copy deleted none of them.
                Support.Call(scan, "InsertDataSQLiteToMainDB", 0, 1000);

                string[] sent = System.Text.RegularExpressions.Regex.Matches(server.Log, "\"resend\\d+\"").Cast<System.Text.RegularExpressions.Match>().Select(match => match.Value).ToArray();
                Assert.Equal(1500, sent.Length);
                Assert.Equal(1500, sent.Distinct().Count());
            }
            queue.CloseConnection();
            Assert.Empty(Support.FailureRows("Resend"));
        }

        [Fact]
        public void AScanThatFailsAfterItsSetupLeavesTheQueueFreeForWrites()
        {
            Support.Share("setupfails");
            Support.ClearFailureRows("SetupFails");
            Profile profile = Support.Profile("SetupFails", "setupfails");
            // An Include Selected mask with no mask list makes both entry points fail after their
            // setup has opened the queue.
            profile.FileMask = new FileMask { Mode = "Include Selected", Masks = null };
            Assert.False(new DistributedClassification().StartDistributedServer(profile, 7));
            Assert.False(new DistributedClassification().ClassifySelected(new FileInfo[0], profile, 7));

            // A new helper can still open the queue and write to it, so neither failed run left
            // its connection or a transaction holding the file.
            SQLiteHelper queue = new SQLiteHelper();
            ErrorDetail error = new ErrorDetail();
            queue.CreateDataBase(Support.DllFolder + "/SQLite", "SetupFails", ref error);
            queue.InsertIntoDb("tblErrorInfo", "0,'DS','agent','later','message','2024-01-02 03:04:05','','srv',7,0,0,'',''");
            queue.CloseConnection();
            Assert.Single(Support.FailureRows("SetupFails"));
        }

        [Fact]
        public void ChecksForATableOrColumnThatTheDatabaseDoesNotHaveSayItIsMissing()
        {
            DistributedClassification scan = new DistributedClassification();
            using (SqlServerStandIn server = new SqlServerStandIn())
            {
                Support.Call(scan, "ReadDBInfo", Support.Profile("Checks", "checks", Support.Database(server.Port)));
                Support.Call(scan, "MakeSQLConnection", Support.Field(scan, "m_DBInfo"));

                // The stand-in returns no row, as a server does for a table or column it lacks.
                Assert.False((bool)Support.Call(scan, "CheckErrorTableExistance", "tblMissing"));
                Assert.False((bool)Support.Call(scan, "CheckErrorColumnExistance", "tblErrorInfo", "Missing"));
                // The column name is sent as the parameter @ColumnName rather than placed into the
                // query text.
                Assert.Contains("\"@ColumnName\": \"Missing\"", server.Log);
            }
        }

        [Fact]
        public void UploadTurnsRecordsIntoRiskAnalysisRowsAndDeletesRecordsOfInsensitiveFiles()
        {
            string folder = Support.Share("upload");
            Support.Write(folder + "/hit.txt", "SSN 123-45-6789");
            Support.Write(folder + "/gone.txt", "no longer sensitive");
            // The old tag marks gone.txt as sensitive before; it no longer matches, so its
            // RiskAnalysis row has to be deleted.
            Support.SetTag(folder + "/gone.txt", "lp_ddc", "old");
            string cache = Support.DllFolder + "/DDCModule/cache/TempFileServer";
            using (SqlServerStandIn server = new SqlServerStandIn())
            {
                Profile profile = Support.Profile("Upload", "upload", Support.Database(server.Port));
                // The profile is written to Profiles so that the uploader can find it for the
                // cache folder of the same name.
                File.WriteAllText(Support.DllFolder + "/Profiles/Upload.xml", XMLGenerator.CreateXMLString(profile, typeof(Profile)));
                DistributedClassification scan = new DistributedClassification();
                scan.StartDistributedServer(profile, 7);
                // Of the old tags Card and SSN, only SSN stays, so the delete below targets the
                // Card row of that path alone.
                scan.GetRemovableTag("/data/a.txt", "<n>Card</n><n>SSN</n>", "<n>SSN</n>");
                scan.DeletePartialInsensitiveFile();

                // The agent's uploader takes what the scan left, with the records in its cache.
                foreach (string other in Directory.Exists(cache) ? Directory.GetDirectories(cache) : new string[0])
                    Directory.Delete(other, true);
                // Other profiles' cache folders were removed above so that the uploader sends only
                // this test's records.
                Directory.CreateDirectory(cache + "/Upload");
                foreach (string record in Support.RecordFiles("Upload"))
                    File.Move(record, cache + "/Upload/" + Path.GetFileName(record));
                // A record cut short stays for a later pass, and a folder without a profile is not sent,
                // also when the uploader goes round once more.
                File.WriteAllText(cache + "/Upload/cut.dag", "<ps><fp>/data/cut.txt</fp><lmdt>2024_01_02_03");
                Directory.CreateDirectory(cache + "/UploadOrphan");
                File.WriteAllText(cache + "/UploadOrphan/orphan.dag", "<ps><fp>/data/orphan.txt</fp><lmdt>2024_01_02_03_04_05</lmdt><lat>2024_01_02_03_04_05</lat><srv>localhost</srv><pr>7</pr></ps>");
                InsertDataInSQL upload = new InsertDataInSQL();
                // The wait ends when only the cut-off record is left, or after 60 seconds.
                bool uploaded = Support.Within(60, () => Directory.GetFiles(cache + "/Upload").All(file => file.EndsWith("/cut.dag")));
                // Twelve more seconds give the uploader another round, which must still leave the
                // cut-off record and the orphan folder alone.
                System.Threading.Thread.Sleep(12000);
                upload.StopInsertDataInSQL();
                string log = server.Log;

                Assert.True(uploaded);
                Assert.True(File.Exists(cache + "/Upload/cut.dag"));
                Assert.True(File.Exists(cache + "/UploadOrphan/orphan.dag"));
                Assert.DoesNotContain("/data/orphan.txt", log);
                Assert.Contains("CREATE DATABASE ' + QUOTENAME(@DatabaseName)", log);
                Assert.Contains("CREATE TABLE [dbo].[RiskAnalysis]", log);
                Assert.Contains("Insert INto ServerDetails ([FileServer]) Values(@FileServer)", log);
                Assert.Contains("\"@FileServer\": \"localhost\"", log);
                Assert.Contains("delete from RiskAnalysis where FilePath in ('/?/UNC/localhost/upload/gone.txt')", log);
                Assert.Contains("delete from RiskAnalysis where ((FilePath = N'/data/a.txt' and ClassificationType = N'Card'))", log);
                Assert.Contains("Insert Into [RiskAnalysis]", log);
                Assert.Contains("N'/?/UNC/localhost/upload/hit.txt', N'Social Security Number', 3, N''", log);
                Assert.Contains(", 7, N'Low', 5,1,N'PCI'", log);

                // Written after StopInsertDataInSQL, so its staying put shows that the uploader
                // has stopped.
                File.WriteAllText(cache + "/Upload/late.dag", "<ps></ps>");
                System.Threading.Thread.Sleep(12000);
                Assert.True(File.Exists(cache + "/Upload/late.dag"));
            }
        }

        [Fact]
        public void ARecordJustWrittenStaysWhereItsReturnedPathSaysWhenOlderRecordsAreHandedOn()
        {
            Type helper = typeof(DistributedClassification).Assembly.GetType("DistributionServer.SqlHelper");
            string cache = (string)helper.GetProperty("ExecutionPath").GetValue(null) + "/DDCModule/cache/";
            // Both folders are cleared so that the count of six handed-on files is exact.
            foreach (string folder in new[] { cache + "CommitSix", cache + "TempFileServer/CommitSix" })
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            Directory.CreateDirectory(cache + "CommitSix");
            for (int i = 0; i < 6; i++)
                File.WriteAllText(cache + "CommitSix/old" + i + ".dag", "<ps></ps>");

            // The six older records are moved under TempFileServer, while the new record stays at
            // the path CommitToFile returns.
            string path = (string)helper.GetMethod("CommitToFile").Invoke(null, new object[] { "<ps></ps>", ".dag", "CommitSix" });

            Assert.True(File.Exists(path));
            Assert.Equal(6, Directory.GetFiles(cache + "TempFileServer/CommitSix").Length);
        }

        [Fact]
        public void DatabaseSettingsAreReadFromTheProfileAndFromDbinfo()
        {
            DistributedClassification scan = new DistributedClassification();
            // ReadDBInfo splits this fragment into server, database, user, password and integrated
            // flag, and decrypts the password element.
            Profile profile = Support.Profile("Settings", "settings", "<server>db01,1433</server><database>DDC</database><user>sa</user><password>e1a181a1b06494b4b7</password><integrated>0</integrated>");

            Assert.True((bool)Support.Call(scan, "ReadDBInfo", profile));
            DatabaseInfo fromProfile = (DatabaseInfo)Support.Field(scan, "m_DBInfo");
            string folder = Path.Combine(Path.GetTempPath(), "ds-tests", "dbinfo");
            Directory.CreateDirectory(folder);
            // The file is written as UTF-16 lines; the server comes from the second line and the
            // database from the last, and the empty user line leaves UserName null.
            File.WriteAllLines(folder + "/dbinfo.dat", new[] { "1", "db02", "1", "", "", "Results" }, System.Text.Encoding.Unicode);
            // ReadDBInfo without a profile reads dbinfo.dat from m_DllFolderPath, so the test
            // points that field at its own folder.
            typeof(DistributedClassification).GetField("m_DllFolderPath", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(scan, folder);
            Assert.True((bool)Support.Call(scan, "ReadDBInfo"));
            DatabaseInfo fromFile = (DatabaseInfo)Support.Field(scan, "m_DBInfo");

            Assert.Equal(new object[] { "db01,1433", "DDC", "sa", "Scan#2026", false }, new object[] { fromProfile.ServerName, fromProfile.DatabaseName, fromProfile.UserName, fromProfile.Password, fromProfile.WindowsAuthentication });
            Assert.Equal(new object[] { "db02", "Results", null, true }, new object[] { fromFile.ServerName, fromFile.DatabaseName, fromFile.UserName, fromFile.WindowsAuthentication });
        }

        [Fact]
        public void PasswordsAreDecryptedFromReversedHexPairs()
        {
            // The first case is the same password the settings test reads from its profile; the
            // second shows that an input of odd length still decrypts.
            Assert.Equal("Scan#2026", SysazoEncryption.DecryptString("e1a181a1b06494b4b7"));
            Assert.Equal("sa\"", SysazoEncryption.DecryptString("a94b5"));
        }
    }
}
