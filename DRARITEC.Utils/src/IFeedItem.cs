/*
 * Label and dates common to news and picture items.
 */
using System;

namespace DRARITEC
{
	public interface IFeedItem
	{
		string Label { get; }
		DateTime PublishDate { get; }		
		DateTime LastUpdate { get; }		
	}
}
