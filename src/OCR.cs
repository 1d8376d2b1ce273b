/*
 * Pulls embedded images out of PDF, word-processing, presentation, spreadsheet, XPS and Note
 * documents as a list of streams, runs Tesseract OCR on images to get their text, and counts PDF
 * pages by scanning the raw file text. The constructor resolves the Tesseract folders beside the
 * running assembly and applies the Aspose licence, so it must run before any extraction or OCR
 * call. The usual flow is to call a GetImageFrom* method for the document type and then pass each
 * returned stream to an OCRTesseract overload. Most operations come in two forms: one swallows
 * every exception and returns an empty or partial result, and one also records the failure in a
 * caller-supplied ErrorDetail.
 */
namespace DistributionServer
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using Aspose.Cells;
    using Aspose.Cells.Drawing;
    using Aspose.Cells.Rendering;
    using Aspose.Note;
    using Aspose.Pdf.Facades;
    using Aspose.Slides;
    using Aspose.Words;
    using Aspose.Words.Drawing;

    /// <summary>
    /// Implementing OCR
    /// </summary>
    public class OCR : IDisposable
    {
        /// <summary>
        /// To track whether Dispose has been called.
        /// </summary>
        bool disposed = false;

        /// <summary>
        /// Folder of the executing assembly, filled in by the constructor; every tool and licence
        /// path in this class is built from it.
        /// </summary>
        public string m_DllFolderPath = "";

        public string TessDataPath = "";

        /// <summary>
        /// Image extensions with their leading dot, used only to pick image entries out of XPS
        /// packages. Lookups ignore case, so mixed-case entries such as ".TIFF" and ".tiff" match
        /// the same names.
        /// </summary>
        private List<string> ImageFileExtention = new List<string>();

        /// <summary>
        /// The only resource that Dispose(bool) releases.
        /// </summary>
        private Component component = new Component();
        /// <summary>
        /// Tesseract install folder and its tessdata folder, both beneath the assembly folder.
        /// Every OCRTesseract overload passes them to TesseractService with the "eng" language.
        /// </summary>
        private string Tesseract_OCR = "";
        private string tessdata = "";

        /// <summary>
        /// Initializes a new instance of the <see cref="OCR" /> class.
        /// </summary>
        public OCR()
        {
            // Paths are built by string concatenation with backslashes, so they assume Windows
            // path separators.
            var thisExe = System.Reflection.Assembly.GetExecutingAssembly();
            this.m_DllFolderPath = System.IO.Path.GetDirectoryName(thisExe.Location);
            this.TessDataPath = this.m_DllFolderPath + "\\tessdata";
            Tesseract_OCR = this.m_DllFolderPath + "\\Tesseract-OCR";
            tessdata = this.m_DllFolderPath + "\\Tesseract-OCR\\tessdata";

            this.FillImageExtention();
            try
            {
                // Licensing is applied only when the licence file sits beside the assembly. Any
                // exception from the five SetLicense calls is swallowed, so the constructor never
                // fails because of licensing, and a failure part way leaves the earlier libraries
                // licensed and the later ones not.
                if (File.Exists(this.m_DllFolderPath + "\\Aspose.Total.lic"))
                {
                    new Aspose.Words.License().SetLicense(this.m_DllFolderPath + "\\Aspose.Total.lic");
                    new Aspose.Pdf.License().SetLicense(this.m_DllFolderPath + "\\Aspose.Total.lic");
                    new Aspose.Cells.License().SetLicense(this.m_DllFolderPath + "\\Aspose.Total.lic");
                    new Aspose.Note.License().SetLicense(this.m_DllFolderPath + "\\Aspose.Total.lic");
                    new Aspose.Slides.License().SetLicense(this.m_DllFolderPath + "\\Aspose.Total.lic");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Convert image to string
        /// </summary>
        /// <param name="ImageBitmap">Bitmap of image</param>
        /// <param name="ObjErrorDetails">output error</param>
        /// <returns>recognized text</returns>
        public string OCRTesseract(Bitmap ImageBitmap, ref ErrorDetail ObjErrorDetails)
        {
            // Returns "" on failure; the text alone cannot tell a failure apart from an image with
            // no recognised text. The bitmap is re-encoded as BMP into a memory stream because
            // TesseractService reads streams, not bitmaps.
            string readText = "";
            try
            {
                TesseractService ocr = new TesseractService(Tesseract_OCR, "eng", tessdata);

                Stream Objstream = new MemoryStream();
                ImageBitmap.Save(Objstream, ImageFormat.Bmp);
                readText = ocr.GetText(new Stream[] { Objstream });
                ocr.Dispose();
                Objstream.Dispose();
                // The caller's bitmap is disposed here, so it must not be used after this call. If
                // an exception is thrown first, it is disposed in the catch below.
                ImageBitmap.Dispose();
                ocr = null;
                Objstream = null;
                ImageBitmap = null;
            }
            catch (Exception)
            {
                // Failure is only ever recorded here, never success, so the caller must set
                // bIsSuccess to true before the call and check it afterwards. The message is the
                // same fixed text whatever the exception was.
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = "File is failed to be classified.";
                if (ImageBitmap != null)
                    ImageBitmap.Dispose();
            }

            return readText;
        }

        /// <summary>
        /// Loads an image from a file path and OCRs it in the same way as the bitmap overload. The
        /// bitmap is created and disposed inside this method, so the caller owns nothing
        /// afterwards.
        /// </summary>
        public string OCRTesseract(string FilePath, ref ErrorDetail ObjErrorDetails)
        {
            string readText = "";
            Bitmap ImageBitmap = null;
            try
            {
                // Short paths lose the long-path UNC prefix before GDI+ opens them:
                // "\\?\UNC\server\share\a.png" becomes "\\server\share\a.png". Paths of 250
                // characters or more keep the prefix unchanged.
                if (FilePath.Length < 250)
                {
                    FilePath = FilePath.Replace("\\\\?\\UNC\\", "\\\\");
                }

                ImageBitmap = new Bitmap(FilePath);
                TesseractService ocr = new TesseractService(Tesseract_OCR, "eng", tessdata);

                Stream Objstream = new MemoryStream();
                ImageBitmap.Save(Objstream, ImageFormat.Bmp);
                readText = ocr.GetText(new Stream[] { Objstream });
                ocr.Dispose();
                Objstream.Dispose();
                ImageBitmap.Dispose();
                ocr = null;
                Objstream = null;
                ImageBitmap = null;
            }
            catch (Exception)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = "File is failed to be classified.";
                if (ImageBitmap != null)
                    ImageBitmap.Dispose();
            }

            return readText;
        }

        /// <summary>
        /// convert filestream to readtext
        /// </summary>
        /// <param name="FileStream">image file</param>
        /// <param name="ObjErrorDetails">output error</param>
        /// <returns>recognized text</returns>
        public string OCRTesseract(Stream FileStream, ref ErrorDetail ObjErrorDetails)
        {
            // Hands the stream straight to Tesseract without re-encoding, so it must already
            // contain image data that Tesseract can read, such as the streams returned by the
            // GetImageFrom* methods.
            string readText = "";
            try
            {
                TesseractService ocr = new TesseractService(Tesseract_OCR, "eng", tessdata);

                readText = ocr.GetText(new Stream[] { FileStream });
                ocr.Dispose();
                // The caller's stream is disposed only when OCR succeeds. If an exception is
                // thrown, the stream stays open and the caller still owns it.
                FileStream.Dispose();
                ocr = null;
                FileStream = null;
            }
            catch (Exception)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = "File is failed to be classified.";
            }

            return readText;
        }

        /// <summary>
        /// convert filestream to readtext
        /// </summary>
        /// <param name="FileStream">image file</param>
        /// <returns>recognized text</returns>
        public string OCRTesseract(Stream FileStream)
        {
            // Same as the overload above, except that failures leave no trace: every exception
            // yields "".
            string readText = "";
            try
            {
                TesseractService ocr = new TesseractService(Tesseract_OCR, "eng", tessdata);

                readText = ocr.GetText(new Stream[] { FileStream });
                ocr.Dispose();
                FileStream.Dispose();
                ocr = null;
                FileStream = null;
            }
            catch (Exception)
            {
            }

            return readText;
        }

        /// <summary>
        /// Gets the number of page in PDF
        /// </summary>
        /// <param name="fileName">path of file</param>
        /// <returns>number of page</returns>
        public int getNumberOfPdfPages(string fileName)
        {
            // Counts pages by regex over the whole file decoded as text, so the whole file is held
            // in memory as one string. Any exception, including a missing file, returns 0, which
            // the caller cannot tell apart from a PDF with no matches.
            var count = 0;

            try
            {
                using (StreamReader sr = new StreamReader(File.OpenRead(fileName)))
                {
                    // Matches page objects but not the page-tree nodes. "/Type /Page /Parent"
                    // matches because the character after "Page" is a space, while "/Type /Pages"
                    // fails because [^s] rejects the "s". A page dictionary whose text is
                    // compressed inside an object stream is not visible to this scan.
                    Regex regex = new Regex(@"/Type\s*/Page[^s]");
                    count = regex.Matches(sr.ReadToEnd()).Count;
                }
            }
            catch
            {
            }

            return count;
        }

        /// <summary>
        /// Gets the number of page in PDF
        /// </summary>
        /// <param name="Stream">pdf content</param>
        /// <returns>number of page</returns>
        public int getNumberOfPdfPages(MemoryStream Stream)
        {
            // Scanning starts from the stream's current position, so a stream left at its end
            // yields 0.
            int NoOfPgs = 0;
            try
            {
                // Disposing the StreamReader also closes the caller's MemoryStream, so that stream
                // cannot be reused after this call.
                using (StreamReader sr = new StreamReader(Stream))
                {
                    Regex regex = new Regex(@"/Type\s*/Page[^s]");
                    NoOfPgs = regex.Matches(sr.ReadToEnd()).Count;
                }
            }
            catch (Exception)
            {
            }

            return NoOfPgs;
        }

        /// <summary>
        /// Get image list from PDF
        /// </summary>
        /// <param name="filestream">pdf file</param>
        /// <returns>image list</returns>
        public List<Stream> GetImageFromPDF(Stream filestream)
        {
            // Images come out in the order PdfExtractor yields them, each re-encoded as BMP into
            // its own MemoryStream. Ownership of those streams passes to the caller.
            var ObjList = new List<Stream>();
            PdfExtractor pdfExtractor = null;
            try
            {
                pdfExtractor = new PdfExtractor();
                // BindPdf and ExtractImage must run in this order before HasNextImage and
                // GetNextImage can iterate the images.
                pdfExtractor.BindPdf(filestream);
                pdfExtractor.ExtractImage();
                while (pdfExtractor.HasNextImage())
                {                    
                    MemoryStream memStream = new MemoryStream();
                    pdfExtractor.GetNextImage(memStream, ImageFormat.Bmp);
                    ObjList.Add(memStream);
                }

                // On success the extractor is closed and then disposed. On failure the catch only
                // disposes it, and any images already added are still returned.
                pdfExtractor.Close();
                pdfExtractor.Dispose();
            }
            catch
            {
                if (pdfExtractor != null)
                    pdfExtractor.Dispose();
            }

            return ObjList;
        }

        /// <summary>
        /// Get image list from word
        /// </summary>
        /// <param name="stream">word file</param>
        /// <returns>image list</returns>
        public List<Stream> GetImageFromWords(Stream stream)
        {
            // Walks every Shape node in the document tree (the true argument makes the search
            // recursive) and keeps only the shapes that hold an image. The raw image bytes are
            // saved in their own format, not re-encoded.
            var ObjList = new List<Stream>();
            var imageIndex = 0;
            try
            {
                Aspose.Words.Document doc = new Aspose.Words.Document(stream);
                NodeCollection shapes = doc.GetChildNodes(Aspose.Words.NodeType.Shape, true);
                foreach (Aspose.Words.Drawing.Shape shape in shapes)
                {
                    try
                    {
                        // Each shape has its own try, so one unreadable image is skipped and the
                        // rest are still collected. imageIndex therefore counts only the images
                        // saved successfully.
                        if (shape.HasImage)
                        {
                            string imageFileName = string.Format("Image.ExportImages.{0}_out{1}", imageIndex, Aspose.Words.FileFormatUtil.ImageTypeToExtension(shape.ImageData.ImageType));
                            var ObjMemory = new MemoryStream();
                            shape.ImageData.Save(ObjMemory);
                            ObjList.Add(ObjMemory);
                            imageIndex++;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // The input stream is disposed only when the whole document loads and is walked.
                // If loading throws, it stays open and the caller keeps it. The forced collection
                // afterwards frees the loaded document promptly.
                stream.Dispose();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception)
            {
            }

            return ObjList;
        }

        /// <summary>
        /// Get image list from slides
        /// </summary>
        /// <param name="stream">ppt or pptx</param>
        /// <returns>image list</returns>
        public List<Stream> GetImageFromSlides(Stream stream)
        {
            // Reads the presentation's image collection, which holds images for the presentation
            // as a whole rather than per slide. Each image's raw bytes are wrapped unchanged in a
            // MemoryStream.
            var ObjList = new List<Stream>();
            try
            {
                Presentation presentation = new Presentation(stream);
                for (int i = 0; i < presentation.Images.Count; i++)
                {
                    ObjList.Add(new MemoryStream(presentation.Images[i].BinaryData));
                }
                // Dispose is reached only on success. If loading or reading an image throws, the
                // images collected so far are still returned.
                presentation.Dispose();
            }
            catch (Exception)
            {
            }

            return ObjList;
        }

        /// <summary>
        /// Get image from cells
        /// </summary>
        /// <param name="stream">excel</param>
        /// <returns>image list</returns>
        public List<Stream> GetImageFromCells(Stream stream)
        {
            // Walks every worksheet and renders each picture through Aspose.Cells into a GDI+
            // bitmap, then saves that bitmap as PNG. This gives one uniform format whatever the
            // picture's source format was.
            var ObjList = new List<Stream>();
            try
            {
                Workbook book = new Workbook(stream);
                foreach (Worksheet worksheet in book.Worksheets)
                {
                    foreach (Aspose.Cells.Drawing.Picture picture in worksheet.Pictures)
                    {
                        try
                        {
                            // Options are built per picture inside that picture's own try, so a
                            // picture that fails to render is skipped without stopping the other
                            // pictures or sheets.
                            ImageOrPrintOptions op = new ImageOrPrintOptions();
                            op.ImageType = Aspose.Cells.Drawing.ImageType.Png;

                            // The using disposes the rendered bitmap once its PNG bytes are copied
                            // into the stream; the MemoryStream itself outlives it and goes to the
                            // caller.
                            using (Bitmap bitimg = picture.ToImage(op))
                            {
                                Stream ObjStream = new MemoryStream();
                                bitimg.Save(ObjStream, ImageFormat.Png);
                                ObjList.Add(ObjStream);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return ObjList;
        }

        /// <summary>
        /// Get image list from XPS
        /// </summary>
        /// <param name="stream">xps</param>
        /// <returns>image list</returns>
        public List<Stream> GetImageFromXps(Stream stream)
        {
            // An XPS document is a ZIP package, so image parts are found by treating every archive
            // entry whose extension is in ImageFileExtention as an image. No XPS-specific parsing
            // is done.
            var ObjList = new List<Stream>();
            try
            {
                // The archive is opened in read mode and never closed here. The returned entry
                // streams read through it, so the caller must keep the source stream open until
                // those streams have been consumed.
                ZipArchive ObjZip = new ZipArchive(stream);

                foreach (ZipArchiveEntry strEntry in ObjZip.Entries)
                {
                    // The extension is the text after the last '.', with a dot put back in front:
                    // "Documents/1/Resources/Images/1.png" gives ".png". A name with no dot
                    // becomes "." plus the whole name, which does not match a normal extension.
                    if (ImageFileExtention.Contains("." + strEntry.FullName.Split('.').Last(), StringComparer.OrdinalIgnoreCase))
                    {                        
                        // Entries are opened here, while the loop is still enumerating, and read
                        // only later by the caller.
                        ObjList.Add(strEntry.Open());
                    }
                }
            }
            catch
            {
            }

            return ObjList;
        }

        /// <summary>
        /// get image list from a note
        /// </summary>
        /// <param name="stream">note file</param>
        /// <returns>image list</returns>
        public List<Stream> GetImageFromNote(Stream stream)
        {
            // Collects every Image node in the Note document, at any depth, and wraps each node's
            // raw bytes unchanged in a MemoryStream.
            var ObjList = new List<Stream>();
            try
            {
                Aspose.Note.Document doc = new Aspose.Note.Document(stream);
                var nodes = doc.GetChildNodes<Aspose.Note.Image>();
                foreach (Aspose.Note.Image image in nodes)
                {                    
                    ObjList.Add(new MemoryStream(image.Bytes));
                }
            }
            catch (Exception)
            {
            }

            return ObjList;
        }

        #region Error Handling Methods

        /// <summary>
        /// count number of page in pdf
        /// </summary>
        /// <param name="fileName">path of file</param>
        /// <param name="ObjErrorDetails">output error</param>
        /// <returns>count</returns>
        public int getNumberOfPdfPages(string fileName, ref ErrorDetail ObjErrorDetails)
        {
            // Same scan as the path-based overload above, but records the exception message
            // instead of only returning 0.
            var count = 0;

            try
            {
                using (StreamReader sr = new StreamReader(File.OpenRead(fileName)))
                {
                    Regex regex = new Regex(@"/Type\s*/Page[^s]");
                    count = regex.Matches(sr.ReadToEnd()).Count;
                }
            }
            catch (Exception ex)
            {
                // Unlike OCRTesseract, these error overloads store the exception's own message, so
                // the text depends on what failed, such as a missing file or access denied.
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }

            return count;
        }

        /// <summary>
        /// count number of page in pdf
        /// </summary>
        /// <param name="Stream">pdf content</param>
        /// <param name="ObjErrorDetails">output error</param>
        /// <returns>count</returns>
        public int getNumberOfPdfPages(MemoryStream Stream, ref ErrorDetail ObjErrorDetails)
        {
            // Same scan as the MemoryStream overload above: it reads from the current position and
            // closes the caller's stream through the reader.
            int NoOfPgs = 0;
            try
            {
                using (StreamReader sr = new StreamReader(Stream))
                {
                    Regex regex = new Regex(@"/Type\s*/Page[^s]");
                    NoOfPgs = regex.Matches(sr.ReadToEnd()).Count;
                }
            }
            catch (Exception ex)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }

            return NoOfPgs;
        }

        /// <summary>
        /// Get image list from PDF
        /// </summary>
        /// <param name="filestream">pdf file</param>
        /// <param name="ObjErrorDetails">output error</param>
        /// <returns>image list</returns>
        public List<Stream> GetImageFromPDF(Stream filestream, ref ErrorDetail ObjErrorDetails)
        {
            // Same extraction as the overload above. On failure, any images already gathered are
            // still returned along with the recorded error.
            var ObjList = new List<Stream>();
            PdfExtractor pdfExtractor = null;
            try
            {
                pdfExtractor = new PdfExtractor();
                pdfExtractor.BindPdf(filestream);
                pdfExtractor.ExtractImage();
                while (pdfExtractor.HasNextImage())
                {
                    MemoryStream memStream = new MemoryStream();
                    pdfExtractor.GetNextImage(memStream, ImageFormat.Bmp);
                    ObjList.Add(memStream);
                }

                pdfExtractor.Close();
                pdfExtractor.Dispose();
            }
            catch (Exception ex)
            {
                // The extractor is disposed here without Close, matching the non-error overload.
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
                if (pdfExtractor != null)
                    pdfExtractor.Dispose();
            }

            return ObjList;
        }

        /// <summary>
        /// Get image from words
        /// </summary>
        /// <param name="stream">word file</param>
        /// <param name="ObjErrorDetails">output error</param>
        /// <returns>image list</returns>
        public List<Stream> GetImageFromWords(Stream stream, ref ErrorDetail ObjErrorDetails)
        {
            // Same per-shape extraction as the overload above. Only a failure loading the document
            // reaches the outer catch; a single bad image is skipped and recorded nowhere.
            var ObjList = new List<Stream>();
            var imageIndex = 0;
            try
            {
                Aspose.Words.Document doc = new Aspose.Words.Document(stream);
                NodeCollection shapes = doc.GetChildNodes(Aspose.Words.NodeType.Shape, true);
                foreach (Aspose.Words.Drawing.Shape shape in shapes)
                {                    
                    try
                    {
                        if (shape.HasImage)
                        {
                            string imageFileName = string.Format("Image.ExportImages.{0}_out{1}", imageIndex, Aspose.Words.FileFormatUtil.ImageTypeToExtension(shape.ImageData.ImageType));
                            var ObjMemory = new MemoryStream();
                            shape.ImageData.Save(ObjMemory);
                            ObjList.Add(ObjMemory);
                            imageIndex++;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // As in the other overload, the caller's stream is disposed only on success.
                stream.Dispose();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch (Exception ex)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }

            return ObjList;
        }

        /// <summary>
        /// Image from slides
        /// </summary>
        /// <param name="stream">pp or ppt</param>
        /// <param name="ObjErrorDetails">output error</param>
        /// <returns>image list</returns>
        public List<Stream> GetImageFromSlides(Stream stream, ref ErrorDetail ObjErrorDetails)
        {
            // Same as the silent overload; a failure stops collection at the current image, and
            // the images gathered so far are still returned.
            var ObjList = new List<Stream>();
            try
            {
                Presentation presentation = new Presentation(stream);
                for (int i = 0; i < presentation.Images.Count; i++)
                {
                    ObjList.Add(new MemoryStream(presentation.Images[i].BinaryData));
                }
                presentation.Dispose();
            }
            catch (Exception ex)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }

            return ObjList;
        }

        /// <summary>
        /// image from cells
        /// </summary>
        /// <param name="stream">xls or xlsx</param>
        /// <param name="ObjErrorDetails">output error</param>
        /// <returns>image list</returns>
        public List<Stream> GetImageFromCells(Stream stream, ref ErrorDetail ObjErrorDetails)
        {
            // Per-picture rendering failures are still swallowed silently; only a failure to open
            // the workbook or walk its sheets sets the error.
            var ObjList = new List<Stream>();
            try
            {
                Workbook book = new Workbook(stream);
                foreach (Worksheet worksheet in book.Worksheets)
                {
                    foreach (Aspose.Cells.Drawing.Picture picture in worksheet.Pictures)
                    {
                        try
                        {
                            ImageOrPrintOptions op = new ImageOrPrintOptions();
                            op.ImageType = Aspose.Cells.Drawing.ImageType.Png;

                            using (Bitmap bitimg = picture.ToImage(op))
                            {
                                Stream ObjStream = new MemoryStream();
                                bitimg.Save(ObjStream, ImageFormat.Png);
                                ObjList.Add(ObjStream);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }

            return ObjList;
        }

        /// <summary>
        /// image from xps
        /// </summary>
        /// <param name="stream">xps</param>
        /// <param name="ObjErrorDetails">output error</param>
        /// <returns>image list</returns>
        public List<Stream> GetImageFromXps(Stream stream, ref ErrorDetail ObjErrorDetails)
        {
            // Same entry filtering as the silent overload, so the returned streams again depend on
            // the source stream staying open.
            var ObjList = new List<Stream>();
            try
            {
                ZipArchive ObjZip = new ZipArchive(stream);

                foreach (ZipArchiveEntry strEntry in ObjZip.Entries)
                {
                    // The comparer ignores case, so the entry name "IMAGE.PNG" also matches
                    // ".png".
                    if (ImageFileExtention.Contains("." + strEntry.FullName.Split('.').Last(), StringComparer.OrdinalIgnoreCase))
                    {
                        ObjList.Add(strEntry.Open());
                    }
                }
            }
            catch (Exception ex)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }

            return ObjList;
        }

        /// <summary>
        /// image from note
        /// </summary>
        /// <param name="stream">nones</param>
        /// <param name="ObjErrorDetails">output error</param>
        /// <returns>image list</returns>
        public List<Stream> GetImageFromNote(Stream stream, ref ErrorDetail ObjErrorDetails)
        {
            // Only a failure to load the document or read its nodes is recorded; there is no
            // per-image try here, so one failing image ends the loop.
            var ObjList = new List<Stream>();
            try
            {
                Aspose.Note.Document doc = new Aspose.Note.Document(stream);
                var nodes = doc.GetChildNodes<Aspose.Note.Image>();
                foreach (Aspose.Note.Image image in nodes)
                {                    
                    ObjList.Add(new MemoryStream(image.Bytes));
                }
            }
            catch (Exception ex)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }

            return ObjList;
        }

        /// <summary>
        /// Fill image extension
        /// </summary>
        private void FillImageExtention()
        {
            // Called once, from the constructor, before any XPS extraction can use the list.
            try
            {
                // Replaces the field's initial list, so calling this again rebuilds the list
                // instead of appending to it.
                this.ImageFileExtention = new List<string>();

                ImageFileExtention.Add(".bmp");
                ImageFileExtention.Add(".png");
                ImageFileExtention.Add(".jpg");
                ImageFileExtention.Add(".tif");
                ImageFileExtention.Add(".gif");
                ImageFileExtention.Add(".ico");
                ImageFileExtention.Add(".tga");
                ImageFileExtention.Add(".pcx");
                ImageFileExtention.Add(".wbmp");
                ImageFileExtention.Add(".wmf");
                ImageFileExtention.Add(".jp2");
                ImageFileExtention.Add(".jpc");
                ImageFileExtention.Add(".pgx");
                ImageFileExtention.Add(".pnm");
                ImageFileExtention.Add(".ras");
                ImageFileExtention.Add(".mng");
                ImageFileExtention.Add(".ska");
                ImageFileExtention.Add(".raw");
                ImageFileExtention.Add(".psd");
                ImageFileExtention.Add(".TIFF");
                ImageFileExtention.Add(".JPEG");
                ImageFileExtention.Add(".PCX");
                ImageFileExtention.Add(".SKA");

                ImageFileExtention.Add(".emf");
                ImageFileExtention.Add(".webp");
                ImageFileExtention.Add(".HEIF");
                ImageFileExtention.Add(".HEIC");
                ImageFileExtention.Add(".SVG");
                ImageFileExtention.Add(".AI");
                ImageFileExtention.Add(".EPS");
                ImageFileExtention.Add(".jpe");
                ImageFileExtention.Add(".jif");
                ImageFileExtention.Add(".dds");
                ImageFileExtention.Add(".ppm");
                ImageFileExtention.Add(".jfif");
                ImageFileExtention.Add(".jfi");
                ImageFileExtention.Add(".tiff");
                ImageFileExtention.Add(".arw");
                ImageFileExtention.Add(".cr2");
                ImageFileExtention.Add(".nrw");
                ImageFileExtention.Add(".k25");
                ImageFileExtention.Add(".dib");
                ImageFileExtention.Add(".ind");
                ImageFileExtention.Add(".indd");
                ImageFileExtention.Add(".indt");
                ImageFileExtention.Add(".j2k");
                ImageFileExtention.Add(".jpf");
                ImageFileExtention.Add(".jpx");
                ImageFileExtention.Add(".jpm");
                ImageFileExtention.Add(".mj2");
                ImageFileExtention.Add(".svgz");
                ImageFileExtention.Add(".emz");
                ImageFileExtention.Add(".fpix");
                ImageFileExtention.Add(".fpx");
                ImageFileExtention.Add(".pict");
                ImageFileExtention.Add(".pct");
                ImageFileExtention.Add(".pntg");
                ImageFileExtention.Add(".qtif");
                ImageFileExtention.Add(".sgi");
                ImageFileExtention.Add(".tpic");
                ImageFileExtention.Add(".wmf");
                ImageFileExtention.Add(".wmz");
                ImageFileExtention.Add(".apng");
                ImageFileExtention.Add(".cur");
            }
            catch (Exception)
            {
            }
        }
        #endregion

        /// <summary>
        /// Public implementation of Dispose pattern callable by consumers.
        /// </summary>
        public void Dispose()
        {
            // Runs Dispose(true) and then forces a full collection and waits for finalizers. Every
            // exception is swallowed, so calling Dispose never throws.
            try
            {
                this.Dispose(true);

                // Suppress finalization.
                GC.SuppressFinalize(this);

                // Forcing a collection right after release makes unmanaged memory held by earlier
                // OCR and document objects get reclaimed now rather than later.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Protected implementation of Dispose pattern.
        /// </summary>
        /// <param name="disposing">disposing</param>
        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls harmless: only the first one releases
            // anything.
            if (this.disposed)
            {
                return;
            }

            if (disposing)
            {
                // The component is released only when disposing is true, meaning a call from
                // Dispose(). A call with false touches no managed objects and only sets the flag.
                this.component.Dispose();
            }

            disposed = true;
        }
    }
}
