using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace DRARITEC
{
    /// <summary>
    /// XML text of an object, as shown by the web service's invoke_xml and html_method pages.
    /// </summary>
    public static class XmlUtils
    {
        public static string Serialize(object o)
        {
            var serializer = new XmlSerializer(o.GetType());
            using (var writer = new StringWriter())
            {
                using (var xml_writer = XmlWriter.Create(writer, new XmlWriterSettings { Indent = true }))
                {
                    serializer.Serialize(xml_writer, o);
                }
                return writer.ToString();
            }
        }
    }
}
