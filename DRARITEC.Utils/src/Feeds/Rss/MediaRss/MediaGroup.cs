/*
 * Maps a Media RSS group element with a title, all thumbnail children collected into one array,
 * and a single content child. RssItem checks this group before its item-level media.
 */
using System;
using System.Xml.Serialization;

namespace DRARITEC.Feeds.Rss.MediaRss
{
	[Serializable()]
	[XmlRoot (ElementName = "group", Namespace = "http://search.yahoo.com/mrss/", IsNullable = false)]
	public class MediaGroup
	{
		[XmlElement ("title")]
		public string Title;
		[XmlElement (Type = typeof(MediaThumbnail), ElementName = "thumbnail", IsNullable = true)]
		public MediaThumbnail [] Thumbnails;
		[XmlElement (Type = typeof(MediaContent), ElementName = "content", IsNullable = true)]		
		public MediaContent Content;
	}
}
