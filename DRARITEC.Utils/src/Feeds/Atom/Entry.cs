/*
 * Maps one Atom entry for XmlSerializer and exposes it both as a news item and as a picture item.
 * Text prefers the summary over the content, the picture URL comes from the links, and no
 * thumbnails are offered.
 */
using System;
using System.Xml.Serialization;

using DRARITEC.Feeds.Rss.MediaRss;

namespace DRARITEC.Feeds.Atom
{
	[XmlRoot ("entry", IsNullable = false)]
	public class Entry : INewsItem, IPictureItem
	{
		[XmlElement ("id")]
		public string Id;
		[XmlElement ("title")]
		public string Title;
		[XmlElement ("summary")]
		public string Summary;
		[XmlElement ("content")]
		public string Content;
		[XmlElement ("link")]
		public Link [] Links;
		[XmlElement ("published")]
		public DateTime Published;
		[XmlElement ("updated")]
		public DateTime Updated;
		
		#region INewsItem Member

		public string Text
		{
			get
			{
				// An empty summary counts as missing, so the content is used; if both are absent
				// the result is null.
				if (!string.IsNullOrEmpty (Summary))
					return Summary;
				return Content;
			}
		}

		#endregion
		
		#region IFeedItem Member

		public string Label
		{
			get { return Title; }
		}

		public DateTime PublishDate
		{
			get { return Published; }
		}
		
		public DateTime LastUpdate
		{
			get { return Updated; }
		}

		#endregion

		#region IPictureItem Member

		public string PictureUrl
		{
			get
			{
				// The first link whose type contains "image" (for example image/png) wins; links
				// without a type are skipped, and no match gives an empty string.
				if (Links != null)
				foreach (var item in Links)
					if (item.Type != null && item.Type.Contains ("image"))
						return item.HRef;
				return string.Empty;
			}
		}

		public string PictureName
		{
			get { return Title; }
		}

		public string PictureDescription
		{
			get { return string.Empty; }
		}

		public MediaThumbnail [] Thumbnails
		{
			get { return new MediaThumbnail[0]; }
		}

		#endregion
	}
}
