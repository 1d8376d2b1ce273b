using System;
using System.IO;
using System.Linq;
using System.Threading;
using DistributionServer;
using XMLManager;

namespace Example
{
    /// <summary>
    /// Plays the agent's part: loads a profile, keeps it in Profiles\&lt;name&gt;.xml beside the
    /// library, scans its shares (or reclassifies the files named after it), then uploads what the
    /// scan left in the cache, as the agent's own InsertDataInSQL does, for up to a minute.
    /// Usage: Example.exe PROFILE.xml [FILE ...]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: Example.exe PROFILE.xml [FILE ...]");
                return 2;
            }
            Profile profile = (Profile)XMLParser.ParseXML(args[0], typeof(Profile));
            if (profile == null)
            {
                Console.WriteLine("Cannot read the profile " + args[0]);
                return 2;
            }
            string dllFolder = Path.GetDirectoryName(typeof(DistributedClassification).Assembly.Location);
            Directory.CreateDirectory(dllFolder + "\\Profiles");
            File.Copy(args[0], dllFolder + "\\Profiles\\" + profile.Name + ".xml", true);

            DistributedClassification classification = new DistributedClassification();
            bool result = args.Length > 1
                ? classification.ClassifySelected(args.Skip(1).Select(file => new FileInfo(file)).ToList(), profile, profile.ProfileID)
                : classification.StartDistributedServer(profile, profile.ProfileID);
            Console.WriteLine("Result      : " + result);
            Console.WriteLine("ErrorString : " + classification.ErrorString);

            string cacheFolder = dllFolder + "\\DDCModule\\cache\\TempFileServer\\" + profile.Name;
            InsertDataInSQL upload = new InsertDataInSQL();
            DateTime until = DateTime.Now.AddMinutes(1);
            while (DateTime.Now < until && Directory.Exists(cacheFolder) && Directory.GetFiles(cacheFolder, "*.dag").Length > 0)
            {
                Thread.Sleep(1000);
            }
            upload.StopInsertDataInSQL();

            Console.WriteLine("Cache (.dag): " + cacheFolder + (Directory.Exists(cacheFolder) ? ", " + Directory.GetFiles(cacheFolder, "*.dag").Length + " file(s) left" : ""));
            Console.WriteLine("SQLite      : " + dllFolder + "\\SQLite\\" + profile.Name + ".sqlite");
            Console.WriteLine("Log         : " + dllFolder + "\\Logs\\DCLogs_" + profile.Name + ".txt");
            return result ? 0 : 1;
        }
    }
}
