/*
 * Read-only view of a parsed feed, implemented by the Atom and RSS root models.
 */
using System;

namespace DRARITEC
{
	public interface IFeedContainer
	{
		string Title { get; }
		string Url { get; }
		string Description { get; }
		DateTime PublishDate { get; }
		DateTime LastUpdate { get; }
		INewsItem [] News { get; }
		IPictureItem [] Pictures { get; }
	}
}
