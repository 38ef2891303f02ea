/*
 * Extension helpers that serialize an object to an XML file with XmlSerializer, and parse an XML
 * string back into a typed object through an in-memory stream.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace SimsServiceHost.Installers.CustomAction.HostSettings
{
    internal static class XmlHelpers
    {
        public static void ToFile<T>(this T @object, string path)
        {
            if (path == null)
                throw new Exception("Path is null");

            var dir = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // FileMode.Create overwrites any existing file, so each call replaces the whole
            // document.
            using (var fileStream = new FileStream(path, FileMode.Create))
            {
                new XmlSerializer(typeof(T)).Serialize(fileStream, @object);
            }
        }

        public static Stream ToStream(this string @this)
        {
            var stream = new MemoryStream();
            // The writer is flushed but not disposed, because disposing it would also close the
            // stream being returned.
            var writer = new StreamWriter(stream);
            writer.Write(@this);
            writer.Flush();
            // The position is reset so that readers start at the first byte.
            stream.Position = 0;
            return stream;
        }


        public static T ParseXml<T>(this string @this) where T : class
        {
            // Trim drops leading whitespace, which is not allowed before an XML declaration in a
            // conforming document.
            var reader = XmlReader.Create(ToStream(@this.Trim()), new XmlReaderSettings() { ConformanceLevel = ConformanceLevel.Document });
            return new XmlSerializer(typeof(T)).Deserialize(reader) as T;
        }
    }
}
