using System;
using System.IO;
using System.Xml.Serialization;

namespace XMLManager
{
    /// <summary>
    /// Reads an object back from its XML file.
    /// </summary>
    public static class XMLParser
    {
        /// <summary>
        /// Returns the object of the given type held in the file, or null when the file cannot be
        /// read as one.
        /// </summary>
        public static object ParseXML(string path, Type type)
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(type);
                using (StreamReader reader = new StreamReader(path))
                {
                    return serializer.Deserialize(reader);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
