/*
 * Maps one RSS item for XmlSerializer and exposes it as both a news item and a picture item.
 * Picture data is chosen in a fixed order: the Media RSS group first, then item-level Media RSS
 * elements, then an image enclosure. The publish date is parsed by hand from pubDate, with an
 * updated element as fallback.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Globalization;

using DRARITEC.Feeds.Rss.MediaRss;

namespace DRARITEC.Feeds.Rss
{
	public class RssItem : INewsItem, IPictureItem
	{
		#region Atom 1.0
		
		[XmlElement ("title")]
		public string Title;
		[XmlElement ("link")]
		public string Link;
		[XmlElement ("description")]
		public string Description;
		[XmlElement ("enclosure", IsNullable = true)]
		public Enclosure Enclosure;
		[XmlElement (ElementName = "pubDate", IsNullable = false)]
		public string PublishedDate;
		/// <summary>
		/// The updated element is split by namespace: an unqualified one fills Updated and an
		/// Atom-namespaced one fills AtomUpdate, and whichever is absent stays DateTime.MinValue.
		/// </summary>
		[XmlElement (ElementName = "updated", IsNullable = false)]
		public DateTime Updated;
		[XmlElement (ElementName= "updated", Form = XmlSchemaForm.Qualified, Namespace = "http://www.w3.org/2005/Atom", IsNullable=false)]
		public DateTime AtomUpdate;
		
		#endregion
		
		#region MediaRss - Yahoo
		
		[XmlElement ("group", Namespace = "http://search.yahoo.com/mrss/", IsNullable = true)]
		public MediaGroup MediaGroup;
		[XmlElement ("content", Namespace = "http://search.yahoo.com/mrss/", IsNullable = true)]
		public MediaContent MediaContent;
		[XmlElement ("thumbnail", Namespace = "http://search.yahoo.com/mrss/", IsNullable = true)]
		public MediaThumbnail [] ThumbnailsItems;
		
		/// <summary>
		/// Content inside a media group takes precedence; otherwise the item-level media content is
		/// used, and it may be null.
		/// </summary>
		public MediaContent CurrentMedia
		{
			get
			{
				if (MediaGroup == null || MediaGroup.Content == null)
					return MediaContent;
				else
					return MediaGroup.Content;
			}
		}
		
		#endregion
		
		#region INewsItem Member

		public string Text
		{
			get { return Description; }
		}

		#endregion
		
		#region IFeedItem Member

		public string Label
		{
			get { return Title; }
		}

		public DateTime PublishDate
		{
			get
			{
				try
				{
					// Uses the same field-by-field parse as Rss, so "Jun" becomes index 5 and then
					// month 6. Any failure switches to the updated fields.
					var date_elements = PublishedDate.Split (new [] { ' ' });
					var day = int.Parse (date_elements [1]);
					var month = Array.IndexOf<string> (CultureInfo.GetCultureInfo ("en-US").DateTimeFormat.AbbreviatedMonthNames, date_elements [2]) + 1;
					var year = int.Parse (date_elements [3]);
					var time_elements = date_elements [4].Split (new [] { ':' });
					var hour = int.Parse (time_elements [0]);
					var minute = int.Parse (time_elements [1]);
					var second = int.Parse (time_elements [2]);
					return new DateTime (year, month, day, hour, minute, second);
				} catch
				{
					// Updated wins unless it is DateTime.MinValue; when both are unset, MinValue
					// is returned.
					return Updated != DateTime.MinValue ? Updated : AtomUpdate;
				}
			}
		}

		public DateTime LastUpdate
		{
			get
			{
				return Updated != DateTime.MinValue ? Updated : AtomUpdate;
			}
		}

		#endregion

		#region IPictureItem Member

		public string PictureUrl
		{
			get
			{
				// Any media content wins, even when its url attribute was absent and Url is null.
				if (CurrentMedia != null)
					return CurrentMedia.Url;
				if (Enclosure != null && Enclosure.Type.Contains ("image"))
					return Enclosure.Url;
				return string.Empty;
			}
		}

		public string PictureName
		{
			get
			{
				// A group title comes first. Otherwise the item title is used only when the item
				// has its own media content or an image enclosure, so group content without a
				// title falls through to those checks.
				if (MediaGroup != null &&
				    MediaGroup.Title != null)
					return MediaGroup.Title;
				if (MediaContent != null)
					return Title;
				if (Enclosure != null && Enclosure.Type.Contains ("image"))
					return Title;
				return string.Empty;
			}
		}

		public string PictureDescription
		{
			get { return Description; }
		}

		public MediaThumbnail [] Thumbnails
		{
			get
			{
				// Group thumbnails come first, then item-level thumbnails, else a new empty array.
				if (MediaGroup != null &&
				    MediaGroup.Thumbnails != null)
					return MediaGroup.Thumbnails;
				if (ThumbnailsItems != null)
					return ThumbnailsItems;
				return new MediaThumbnail[0];
			}
		}
		
		#endregion
	}
}
