/*
 * A feed item that describes a picture by its URL, name, description and Media RSS thumbnails.
 */
using DRARITEC.Feeds.Rss.MediaRss;

namespace DRARITEC
{
	public interface IPictureItem : IFeedItem
	{
		string PictureUrl { get; }
		string PictureName { get; }
		string PictureDescription { get; }
		MediaThumbnail [] Thumbnails { get; }		
	}
}
