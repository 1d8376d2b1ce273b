// Stand-in for Aspose.Pdf (the commercial PDF library), which cannot be had here. PdfExtractor
// reads the PDF with PdfPig and gives the images of every page in page order (JPEG data as
// stored, other images through PdfPig's PNG conversion; an image neither gives is skipped),
// each written in the System.Drawing format asked for. A stream that is not a readable PDF
// throws. License.SetLicense always refuses: no licence can be applied.
namespace Aspose.Pdf
{
    using System;

    public class License
    {
        public void SetLicense(string licenseName)
        {
            throw new InvalidOperationException("Aspose.Pdf stand-in: no licence can be applied.");
        }
    }
}

namespace Aspose.Pdf.Facades
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using UglyToad.PdfPig;
    using UglyToad.PdfPig.Content;

    public class PdfExtractor : IDisposable
    {
        private byte[] pdf;
        private readonly List<byte[]> images = new List<byte[]>();
        private int next;

        public void BindPdf(Stream inputStream)
        {
            using (MemoryStream copy = new MemoryStream())
            {
                inputStream.CopyTo(copy);
                pdf = copy.ToArray();
            }
        }

        public void ExtractImage()
        {
            images.Clear();
            next = 0;
            using (PdfDocument document = PdfDocument.Open(pdf))
            {
                foreach (Page page in document.GetPages())
                {
                    foreach (IPdfImage image in page.GetImages())
                    {
                        byte[] raw = image.RawBytes.ToArray();
                        byte[] png;
                        if (raw.Length > 2 && raw[0] == 0xFF && raw[1] == 0xD8)
                        {
                            images.Add(raw);
                        }
                        else if (image.TryGetPng(out png))
                        {
                            images.Add(png);
                        }
                    }
                }
            }
        }

        public bool HasNextImage()
        {
            return next < images.Count;
        }

        public void GetNextImage(Stream outputStream, ImageFormat format)
        {
            using (Bitmap bitmap = new Bitmap(new MemoryStream(images[next++])))
            {
                bitmap.Save(outputStream, format);
            }
        }

        public void Close()
        {
            images.Clear();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
