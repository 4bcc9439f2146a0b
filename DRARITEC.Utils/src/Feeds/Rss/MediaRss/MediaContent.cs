/*
 * Maps a Media RSS content element, reading the URL, pixel size and MIME type from attributes;
 * absent sizes stay 0.
 */
using System;
using System.Xml.Serialization;

namespace DRARITEC.Feeds.Rss.MediaRss
{
	[Serializable()]
	[XmlRoot (ElementName = "content", Namespace = "http://search.yahoo.com/mrss/", IsNullable = false)]
	public class MediaContent
	{
		[XmlAttribute (AttributeName = "url")]
		public string Url;
		[XmlAttribute (AttributeName = "height")]
		public int Height;
		[XmlAttribute (AttributeName = "width")]
		public int Width;
		[XmlAttribute (AttributeName = "type")]
		public string Type;
	}
}
