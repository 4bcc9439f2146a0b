/*
 * Maps an Atom feed root element for XmlSerializer and exposes it as IFeedContainer. Title and
 * Description both return the feed title, and PublishDate and LastUpdate both return the updated
 * value.
 */
using System;
using System.Xml.Serialization;

namespace DRARITEC.Feeds.Atom
{
	[XmlRoot ("feed", IsNullable = false)]
	public class Atom : IFeedContainer
	{
		[XmlElement ("title")]
		public string Label;
		[XmlElement ("updated")]
		public DateTime Updated;
		[XmlElement ("entry")]
		public Entry [] Entries;

		#region IFeedContainer Members

		[XmlIgnore]
		public string Title
		{
			get { return Label; }
		}

		[XmlIgnore]
		public string Url
		{
			get { throw new Exception("The method or operation is not implemented."); }
		}

		[XmlIgnore]
		public string Description
		{
			get { return Label; }
		}

		[XmlIgnore]
		public DateTime PublishDate
		{
			get { return Updated; }
		}
		
		[XmlIgnore]
		public DateTime LastUpdate
		{
			get { return Updated; }
		}
		
		[XmlIgnore]
		public INewsItem [] News
		{
			get
			{
				// A feed with no entry elements leaves Entries null, so an empty array is returned
				// instead.
				if (Entries == null)
					return new INewsItem[0];
				// Entry implements both item interfaces, so the Entry array itself is returned
				// through array covariance.
				return Entries;
			}
		}

		[XmlIgnore]
		public IPictureItem [] Pictures
		{
			get
			{
				if (Entries == null)
					return new IPictureItem[0];
				return Entries;
			}
		}
		#endregion
	}
}
