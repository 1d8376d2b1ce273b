// Stand-in for Aspose.Words (the commercial word-processing library), which cannot be had here.
// A .docx/.docm/.odt/.ott package gives its pictures (word/media, Pictures): each becomes a
// Shape whose ImageData saves the stored bytes; the image type follows the file extension. Any
// other input (binary .doc, .rtf) throws, as the library does on a format it does not know.
// License.SetLicense always refuses: no licence can be applied.
namespace Aspose.Words
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Aspose.Words.Drawing;
    using Stubs;

    public class License
    {
        public void SetLicense(string licenseName)
        {
            throw new InvalidOperationException("Aspose.Words stand-in: no licence can be applied.");
        }
    }

    public enum NodeType
    {
        Shape
    }

    public class Document
    {
        private readonly NodeCollection shapes = new NodeCollection();

        public Document(Stream stream)
        {
            foreach (KeyValuePair<string, byte[]> picture in OfficePackage.Pictures(stream, "word/media/"))
            {
                shapes.Add(new Shape(new ImageData(picture.Value, FileFormatUtil.ExtensionToImageType(Path.GetExtension(picture.Key)))));
            }
        }

        public NodeCollection GetChildNodes(NodeType nodeType, bool isDeep)
        {
            return shapes;
        }
    }

    public class NodeCollection : List<Shape>
    {
    }

    public static class FileFormatUtil
    {
        public static string ImageTypeToExtension(ImageType imageType)
        {
            if (imageType == ImageType.NoImage)
            {
                throw new ArgumentException("The image type has no extension.");
            }
            return "." + imageType.ToString().ToLowerInvariant();
        }

        internal static ImageType ExtensionToImageType(string extension)
        {
            switch (extension.ToLowerInvariant())
            {
                case ".png": return ImageType.Png;
                case ".jpg":
                case ".jpeg": return ImageType.Jpeg;
                case ".gif": return ImageType.Gif;
                case ".bmp": return ImageType.Bmp;
                case ".tif":
                case ".tiff": return ImageType.Tiff;
                case ".emf": return ImageType.Emf;
                case ".wmf": return ImageType.Wmf;
                default: return ImageType.NoImage;
            }
        }
    }
}

namespace Aspose.Words.Drawing
{
    using System.IO;

    public enum ImageType
    {
        NoImage,
        Png,
        Jpeg,
        Gif,
        Bmp,
        Tiff,
        Emf,
        Wmf
    }

    public class Shape
    {
        internal Shape(ImageData imageData)
        {
            ImageData = imageData;
        }

        public bool HasImage
        {
            get { return ImageData.ImageType != ImageType.NoImage; }
        }

        public ImageData ImageData { get; private set; }
    }

    public class ImageData
    {
        private readonly byte[] bytes;

        internal ImageData(byte[] bytes, ImageType imageType)
        {
            this.bytes = bytes;
            ImageType = imageType;
        }

        public ImageType ImageType { get; private set; }

        public void Save(Stream stream)
        {
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
