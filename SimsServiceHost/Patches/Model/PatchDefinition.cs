/*
 * Maps a patch's XML definition file, rooted at a FILE element, onto properties through one shared
 * XmlSerializer, with RunOnce carried as a "Yes" or "No" string.
 */
using System.IO;
using System.Xml.Serialization;

namespace SimsServiceHost.Patches.Model
{
    [XmlRoot("FILE")]
    public sealed class PatchDefinition
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(PatchDefinition));

        [XmlElement("PRODUCTLINE")]
        public string ProductLine { get; set; }

        [XmlElement("NAME")]
        public string Name { get; set; }

        [XmlElement("PATCHID")]
        public int PatchId { get; set; }

        [XmlElement("RUNONCE")]
        public string RunOnceSerialise
        {
            get { return (RunOnce ? "Yes" : "No"); }
            // Only the exact string "Yes" sets RunOnce; "yes", "No" or a missing element leave it
            // false.
            set { RunOnce = value == "Yes"; }
        }

        [XmlIgnore]
        public bool RunOnce { get; set; }

        /// <summary>
        /// Stays null when the element is absent; PatchInstaller rejects any patch where it is set.
        /// </summary>
        [XmlElement("SCHOOLCODE")]
        public string SchoolCode { get; set; }

        [XmlElement("SIZE")]
        public int Size { get; set; }

        public static PatchDefinition Parse(string filename)
        {
            using (var file = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                return (PatchDefinition)Serializer.Deserialize(file);
            }
        }
    }
}
