using System;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace DDEngine
{
    /// <summary>
    /// Reads the text of PDF documents.
    /// </summary>
    public class DDCRead : IDisposable
    {
        /// <summary>
        /// Puts the text of every page in text, one page a line; a PDF that cannot be read leaves
        /// its message in error. No page is read once the scan has stopped (running false).
        /// </summary>
        public void GetTextFromPDF(byte[] pdf, ref string text, ref string error, bool running)
        {
            StringBuilder objText = new StringBuilder();
            try
            {
                using (PdfDocument objDocument = PdfDocument.Open(pdf))
                {
                    foreach (Page objPage in objDocument.GetPages())
                    {
                        if (!running)
                        {
                            break;
                        }
                        objText.AppendLine(objPage.Text);
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            text = objText.ToString();
        }

        public void Dispose()
        {
        }
    }
}
