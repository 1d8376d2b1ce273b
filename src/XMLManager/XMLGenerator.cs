using System;
using System.IO;
using System.Xml.Serialization;

namespace XMLManager
{
    /// <summary>
    /// Writes an object as XML text.
    /// </summary>
    public static class XMLGenerator
    {
        /// <summary>
        /// The text starts with the utf-16 declaration of a StringWriter, which ReplaceTag strips.
        /// </summary>
        public static string CreateXMLString(object obj, Type type)
        {
            XmlSerializer serializer = new XmlSerializer(type);
            using (StringWriter writer = new StringWriter())
            {
                serializer.Serialize(writer, obj);
                return writer.ToString();
            }
        }
    }
}
