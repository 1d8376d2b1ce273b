using System.IO;
using System.Linq;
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
            string folder = Support.Share("scanshare");
            Directory.CreateDirectory(folder + "/sub");
            Support.Write(folder + "/hit.txt", "SSN 123-45-6789 and 987-65-4321");
            Support.Write(folder + "/sub/deep.txt", "SSN 111-22-3333");
            Support.Write(folder + "/none.txt", "nothing here");
            File.WriteAllBytes(folder + "/old.doc", new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0, 0, 0 });
            DistributedClassification scan = new DistributedClassification();

            Assert.True(scan.StartDistributedServer(Support.Profile("Scan", "scanshare"), 7));

            Assert.Equal("<ps><p><n>Social Security Number</n><rl>3</rl><c>2</c><cn>Low</cn><mv>5</mv></p></ps>", Support.Tag(folder + "/hit.txt", "lp_ddc"));
            Assert.Equal("<crm><cps><t>PCI</t></cps><rlt>6</rlt><mvt>10</mvt><count>2</count></crm>", Support.Tag(folder + "/hit.txt", "lp_comp"));
            Assert.Equal("7", Support.Tag(folder + "/hit.txt", "pi"));
            Assert.StartsWith("<PCHK>11</PCHK><DATE>", Support.Tag(folder + "/hit.txt", "DATE_SIZE"));
            Assert.NotEqual("", Support.Tag(folder + "/hit.txt", "ct"));
            Assert.Contains("<c>1</c>", Support.Tag(folder + "/sub/deep.txt", "lp_ddc"));
            Assert.Equal("", Support.Tag(folder + "/none.txt", "lp_ddc"));
            string records = Support.Records("Scan");
            Assert.Contains("<fp>/?/UNC/localhost/scanshare/hit.txt</fp>", records);
            Assert.Contains("<srv>localhost</srv><pr>7</pr><p><n>Social Security Number</n><rl>3</rl><c>2</c><cn>Low</cn><mv>5</mv><t>PCI</t></p></ps>", records);
            Assert.Contains("/sub/deep.txt</fp>", records);
            Assert.Contains(Support.FailureRows("Scan"), row => row.EndsWith("old.doc|File type is not supported."));
            Assert.True(File.Exists(Support.DllFolder + "/Logs/DCLogs_Scan.txt"));
        }
    }
}
