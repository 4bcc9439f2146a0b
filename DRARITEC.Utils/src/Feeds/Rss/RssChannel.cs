/*
 * Maps an RSS channel element; lastBuildDate stays a raw string that Rss parses field by field.
 */
using System.Xml.Serialization;

namespace DRARITEC.Feeds.Rss
{
	public class RssChannel
	{
		[XmlElement ("title")]
		public string Title;
		[XmlElement("link")]
		public string Link;        
		[XmlElement ("description")]
		public string Description;
		[XmlElement ("item")]
		public RssItem [] Items;
		[XmlElement (ElementName = "lastBuildDate", IsNullable = false)]
		public string LastBuildDate;
	}
}
