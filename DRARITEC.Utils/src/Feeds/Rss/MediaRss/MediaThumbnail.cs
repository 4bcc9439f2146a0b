/*
 * Maps a Media RSS thumbnail element: the image URL plus pixel height and width from attributes,
 * with absent sizes left at 0.
 */
using System;
using System.Xml.Serialization;

namespace DRARITEC.Feeds.Rss.MediaRss
{
	[Serializable()]
	[XmlRoot (ElementName = "thumbnail", Namespace = "http://search.yahoo.com/mrss/", IsNullable = false)]
	public class MediaThumbnail
	{
		[XmlAttribute (AttributeName = "url")]
		public string Url;
		[XmlAttribute (AttributeName = "height")]
		public int Height;
		[XmlAttribute (AttributeName = "width")]
		public int Width;		
	}
}
