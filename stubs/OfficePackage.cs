// Shared by the Aspose.Words, Aspose.Cells and Aspose.Slides stand-ins (not a stand-in itself):
// the pictures an Office Open XML or OpenDocument package (a zip) stores.
namespace Stubs
{
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;

    internal static class OfficePackage
    {
        /// <summary>
        /// Returns name and bytes of every file under mediaFolder (Office Open XML) or Pictures/
        /// (OpenDocument); a stream that is not a zip package throws.
        /// </summary>
        internal static List<KeyValuePair<string, byte[]>> Pictures(Stream stream, string mediaFolder)
        {
            List<KeyValuePair<string, byte[]>> pictures = new List<KeyValuePair<string, byte[]>>();
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read, true))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if (entry.Name.Length > 0 && (entry.FullName.StartsWith(mediaFolder) || entry.FullName.StartsWith("Pictures/")))
                    {
                        using (Stream content = entry.Open())
                        using (MemoryStream bytes = new MemoryStream())
                        {
                            content.CopyTo(bytes);
                            pictures.Add(new KeyValuePair<string, byte[]>(entry.Name, bytes.ToArray()));
                        }
                    }
                }
            }
            return pictures;
        }
    }
}
