// Stand-in for Aspose.Slides (the commercial presentation library), which cannot be had here. A
// .pptx/.pptm/.odp package gives its pictures (ppt/media, Pictures) as Images with their stored
// bytes. Any other input (binary .ppt) throws, as the library does on a format it does not know.
// License.SetLicense always refuses: no licence can be applied.
namespace Aspose.Slides
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Stubs;

    public class License
    {
        public void SetLicense(string licenseName)
        {
            throw new InvalidOperationException("Aspose.Slides stand-in: no licence can be applied.");
        }
    }

    public class Presentation : IDisposable
    {
        public Presentation(Stream stream)
        {
            Images = OfficePackage.Pictures(stream, "ppt/media/").Select(picture => new PPImage(picture.Value)).ToList();
        }

        public List<PPImage> Images { get; private set; }

        public void Dispose()
        {
        }
    }

    public class PPImage
    {
        internal PPImage(byte[] binaryData)
        {
            BinaryData = binaryData;
        }

        public byte[] BinaryData { get; private set; }
    }
}
