/*
 * Maps an RSS root element for XmlSerializer and presents its single channel as IFeedContainer.
 * Each accessor tolerates a missing channel by returning an empty string, an empty array or the
 * current time. Both dates come from lastBuildDate, split by hand on spaces and colons.
 */
using System;
using System.Xml.Serialization;
using System.Globalization;
using DRARITEC.Feeds.Rss.MediaRss;

namespace DRARITEC.Feeds.Rss
{
	[XmlRoot (ElementName = "rss")]
	public class Rss : IFeedContainer
	{
		[XmlElement (ElementName = "channel")]
		public RssChannel Channel;

		#region IFeedContainer Members

		[XmlIgnore]
		public string Title
		{
			get
			{
				if (Channel == null)
					return string.Empty;
				return Channel.Title;
			}
		}

		[XmlIgnore]
		public string Url
		{
			get
			{
				if (Channel == null)
					return string.Empty;
				return Channel.Link;
			}
		}

		[XmlIgnore]
		public string Description
		{
			get
			{
				if (Channel == null)
					return string.Empty;
				return Channel.Description;
			}
		}

		[XmlIgnore]
		public DateTime PublishDate
		{
			get
			{
				if (Channel == null)
					return DateTime.Now;
				try
				{
					// Expects "weekday, day month year hh:mm:ss zone" and uses fields 1 to 4,
					// ignoring the zone. Month names match the en-US abbreviations: "Jun" is index
					// 5, giving month 6, while an unknown name gives 0 and the DateTime
					// constructor throws.
					var date_elements = Channel.LastBuildDate.Split (new [] { ' ' });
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
					// Any parse failure, including null text or missing fields, returns the
					// current local time instead of throwing.
					return DateTime.Now;
				}
			}
		}

		[XmlIgnore]
		public DateTime LastUpdate
		{
			get
			{
				if (Channel == null)
					return DateTime.Now;
				try
				{
					// This is the same parse of lastBuildDate as PublishDate, so both properties
					// yield the same date.
					var date_elements = Channel.LastBuildDate.Split (new [] { ' ' });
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
					return DateTime.Now;
				}
			}
		}

		[XmlIgnore]
		public INewsItem[] News
		{
			get
			{
				if (Channel == null ||
				    Channel.Items == null)
					return new INewsItem[0];
				// RssItem implements both interfaces, so the items array is returned as is through
				// array covariance.
				return Channel.Items;
			}
		}

		[XmlIgnore]
		public IPictureItem[] Pictures
		{
			get
			{
				if (Channel == null ||
				    Channel.Items == null)
					return new IPictureItem[0];
				return Channel.Items;
			}
		}

		#endregion
	}
}
