/*
 * Defines the XML shape of the source document. The root mis element has identifying attributes, a
 * name and repeated cis channel entries, and each channel holds repeated range elements with low,
 * high and default values. MisDocument's file constructor reads the whole file with XmlSerializer
 * and copies the result into itself.
 */
namespace WsnBuild.XmlMis
{
    using System.Xml;
    using System.Xml.Serialization;
    using System.IO;

    public class range
    {
        [XmlAttribute]
        public string type;
        [XmlAttribute]
        public string unit;
        [XmlAttribute]
        public string id;
        public float low;
        public float high;
        /// <summary>
        /// The element is named default, which is a C# keyword, so the field has another name and
        /// the attribute maps it back.
        /// </summary>
        [XmlElement(ElementName = "default")]
        public float rangeDefault;
    }
    public class ChannelSpec
    {
        [XmlAttribute]
        public string type;
        [XmlAttribute]
        public string id;
        [XmlAttribute]
        public decimal reps;
        [XmlAttribute]
        public decimal points;
        [XmlAttribute]
        public string lvprop;
        public string name;
        public int depth;
        [XmlElement]
        public range[] range;
        public int relaxedTimeStamp;
    }
    [XmlRoot(ElementName = "mis")]
    public class MisDocument
    {
        [XmlAttribute]
        public string version;
        [XmlAttribute(AttributeName = "hotswap-id")]
        public string hotswapid;
        [XmlAttribute(AttributeName = "module-id")]
        public string moduleid;
        [XmlAttribute]
        public string architecture;
        public string name;
        [XmlElement]
        public ChannelSpec[] cis;

        /// <summary>
        /// XmlSerializer needs this parameterless constructor to create the object it fills in.
        /// </summary>
        public MisDocument() { }
        /// <summary>
        /// Deserialize builds a separate instance, so its fields are copied onto this one. A
        /// missing file or malformed XML throws out of the constructor, and Program catches that.
        /// </summary>
        public MisDocument(string filename)
        {
            XmlSerializer ser = new XmlSerializer(typeof(MisDocument));
            // The using declaration closes the reader even when Deserialize throws.
            using TextReader reader = new StreamReader(filename);
            MisDocument misObj = (MisDocument)ser.Deserialize(reader);
            reader.Close();

            this.version = misObj.version;
            this.hotswapid = misObj.hotswapid;
            this.moduleid = misObj.moduleid;
            this.architecture = misObj.architecture;
            this.name = misObj.name;
            this.cis = misObj.cis;
        }
    }
}
