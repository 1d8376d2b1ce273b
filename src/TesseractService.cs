using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace DistributionServer
{
    /// <summary>
    /// Text recognition through the Tesseract program in tesseractFolder (tesseract.exe), run once
    /// per image with the given language and tessdata folder.
    /// </summary>
    public class TesseractService : IDisposable
    {
        private readonly string m_TesseractPath;
        private readonly string m_Language;
        private readonly string m_TessdataFolder;

        public TesseractService(string tesseractFolder, string language, string tessdataFolder)
        {
            // The program gets its paths in this system's form.
            m_TesseractPath = (tesseractFolder.TrimEnd('\\') + "\\tesseract.exe").Replace('\\', Path.DirectorySeparatorChar);
            m_Language = language;
            m_TessdataFolder = tessdataFolder.Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Returns the recognized text of the images, one after the other. Each image is read from
        /// its start; a failed run throws with Tesseract's message.
        /// </summary>
        public string GetText(Stream[] images)
        {
            StringBuilder objText = new StringBuilder();
            foreach (Stream objImage in images)
            {
                string strImagePath = Path.GetTempFileName();
                try
                {
                    if (objImage.CanSeek)
                    {
                        objImage.Position = 0;
                    }
                    using (FileStream objFile = File.Create(strImagePath))
                    {
                        objImage.CopyTo(objFile);
                    }
                    objText.Append(Recognize(strImagePath));
                }
                finally
                {
                    File.Delete(strImagePath);
                }
            }
            return objText.ToString();
        }

        private string Recognize(string imagePath)
        {
            ProcessStartInfo objStart = new ProcessStartInfo(m_TesseractPath, "\"" + imagePath + "\" stdout -l " + m_Language + " --tessdata-dir \"" + m_TessdataFolder + "\"");
            objStart.UseShellExecute = false;
            objStart.CreateNoWindow = true;
            objStart.RedirectStandardOutput = true;
            objStart.RedirectStandardError = true;
            objStart.StandardOutputEncoding = Encoding.UTF8;
            using (Process objProcess = Process.Start(objStart))
            {
                System.Threading.Tasks.Task<string> objError = objProcess.StandardError.ReadToEndAsync();
                string strText = objProcess.StandardOutput.ReadToEnd();
                objProcess.WaitForExit();
                if (objProcess.ExitCode != 0)
                {
                    throw new Exception(objError.Result);
                }
                return strText;
            }
        }

        public void Dispose()
        {
        }
    }
}
