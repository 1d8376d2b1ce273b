// Stand-in for EPocalipse.IFilter (FilterReader reads a file's text through the Windows IFilter
// filter registered for its extension), which cannot be had here. As a plain replacement for
// the Windows filters: plain-text files (.txt, .csv, .tsv, .log, .ini, .json, .md) give their
// text; markup files (.xml, .html, .htm, .mht, .mhtml) give their text without markup (script
// and style content dropped, tags removed, entities decoded). Any other extension throws an
// Exception whose message is "No IFilter defined for " and the extension, as when no filter is
// registered.
namespace EPocalipse.IFilter
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text.RegularExpressions;

    /// <summary>A TextReader over the text of a file.</summary>
    public class FilterReader : StringReader
    {
        public FilterReader(string fileName)
            : base(ReadText(fileName))
        {
        }

        private static string ReadText(string fileName)
        {
            string extension = Path.GetExtension(fileName);
            switch (extension.ToLowerInvariant())
            {
                case ".txt":
                case ".csv":
                case ".tsv":
                case ".log":
                case ".ini":
                case ".json":
                case ".md":
                    return File.ReadAllText(fileName);
                case ".xml":
                case ".html":
                case ".htm":
                case ".mht":
                case ".mhtml":
                    string text = Regex.Replace(File.ReadAllText(fileName), @"<(script|style)\b.*?</\1\s*>|<!--.*?-->", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                    return WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", " "));
                default:
                    throw new Exception("No IFilter defined for " + extension);
            }
        }
    }
}
