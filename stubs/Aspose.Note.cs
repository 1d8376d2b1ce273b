// Stand-in for Aspose.Note (the commercial OneNote library), which cannot be had here. No reader
// of OneNote's file format is at hand, so Document(Stream) always throws, as the library does on
// a file it cannot read, and callers get no images. License.SetLicense always refuses: no
// licence can be applied.
namespace Aspose.Note
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public class License
    {
        public void SetLicense(string licenseName)
        {
            throw new InvalidOperationException("Aspose.Note stand-in: no licence can be applied.");
        }
    }

    public class Document
    {
        public Document(Stream stream)
        {
            throw new NotSupportedException("Aspose.Note stand-in: OneNote documents cannot be read here.");
        }

        public List<T> GetChildNodes<T>()
        {
            return new List<T>();
        }
    }

    public class Image
    {
        public byte[] Bytes { get; private set; }
    }
}
