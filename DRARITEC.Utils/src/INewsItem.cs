/*
 * A feed item that also carries body text, as Atom entries and RSS items do.
 */
namespace DRARITEC
{
	public interface INewsItem : IFeedItem
	{
		string Text { get; }
	}
}
