// Stand-in for Aspose.Cells (the commercial spreadsheet library), which cannot be had here. An
// .xlsx/.xlsm/.ods package gives its pictures (xl/media, Pictures); sheets are not read, so the
// workbook has one worksheet holding all of them, and Picture.ToImage decodes a picture with
// System.Drawing. Any other input (binary .xls) throws, as the library does on a format it does
// not know. License.SetLicense always refuses: no licence can be applied.
namespace Aspose.Cells
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Aspose.Cells.Drawing;
    using Stubs;

    public class License
    {
        public void SetLicense(string licenseName)
        {
            throw new InvalidOperationException("Aspose.Cells stand-in: no licence can be applied.");
        }
    }

    public class Workbook
    {
        public Workbook(Stream stream)
        {
            Worksheets = new List<Worksheet> { new Worksheet(OfficePackage.Pictures(stream, "xl/media/").Select(picture => new Picture(picture.Value)).ToList()) };
        }

        public List<Worksheet> Worksheets { get; private set; }
    }

    public class Worksheet
    {
        internal Worksheet(List<Picture> pictures)
        {
            Pictures = pictures;
        }

        public List<Picture> Pictures { get; private set; }
    }
}

namespace Aspose.Cells.Drawing
{
    using System.Drawing;
    using System.IO;
    using Aspose.Cells.Rendering;

    public enum ImageType
    {
        Png
    }

    public class Picture
    {
        private readonly byte[] bytes;

        internal Picture(byte[] bytes)
        {
            this.bytes = bytes;
        }

        public Bitmap ToImage(ImageOrPrintOptions options)
        {
            return new Bitmap(new MemoryStream(bytes));
        }
    }
}

namespace Aspose.Cells.Rendering
{
    using Aspose.Cells.Drawing;

    public class ImageOrPrintOptions
    {
        public ImageType ImageType { get; set; }
    }
}
