/*
 * Parses RSS 2.0 and Atom documents written to a per-test temporary folder, passing the local file
 * path where a feed URL would go. The RSS sample has one item with an enclosure and one with a
 * media group, so both picture sources are checked. The Atom sample checks entry text, link
 * pictures and the update time. A second test covers format detection and URL validation on good,
 * foreign and missing files.
 */
using System;
using System.IO;
using DRARITEC;
using DRARITEC.Feeds.Atom;
using Xunit;

namespace DRARITEC.Tests
{
	/// <summary>
	/// xUnit builds a new instance for each test and disposes it afterwards. Each test therefore
	/// gets its own empty folder, which is then removed with everything in it.
	/// </summary>
	public class FeedTests : IDisposable
	{
		/// <summary>
		/// The channel's lastBuildDate supplies PublishDate. The first item's enclosure and the
		/// second item's media:group are the two picture sources checked below.
		/// </summary>
		const string RssDoc = @"<?xml version=""1.0""?>
<rss version=""2.0"" xmlns:media=""http://search.yahoo.com/mrss/""><channel><title>News</title><link>http://news.example/</link>
<description>Daily</description><lastBuildDate>Mon, 06 Sep 2010 16:45:00 +0000</lastBuildDate>
<item><title>One</title><description>First</description><pubDate>Tue, 07 Sep 2010 08:30:15 +0000</pubDate>
<enclosure url=""http://news.example/1.jpg"" type=""image/jpeg"" length=""10""/></item>
<item><title>Two</title><description>Second</description><media:group><media:title>Pic</media:title>
<media:content url=""http://news.example/2.jpg"" width=""64""/><media:thumbnail url=""http://news.example/2s.jpg""/></media:group></item>
</channel></rss>";

		const string AtomDoc = @"<?xml version=""1.0""?>
<feed xmlns=""http://www.w3.org/2005/Atom""><title>Blog</title><updated>2011-02-03T04:05:06Z</updated>
<entry><id>1</id><title>Post</title><content>Body</content><updated>2011-02-03T04:05:06Z</updated>
<link href=""http://blog.example/a.png"" type=""image/png""/></entry></feed>";

		readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

		public FeedTests() { Directory.CreateDirectory(dir); }
		public void Dispose() { Directory.Delete(dir, true); }

		string Save(string name, string text)
		{
			string path = Path.Combine(dir, name);
			File.WriteAllText(path, text);
			return path;
		}

		[Fact]
		public void ReadsRssWithMediaAndAtom()
		{
			IFeedContainer rss = FeedParser.ReadFromUrl(Save("rss.xml", RssDoc));
			// The +0000 dates are expected back with the same clock values, 16:45:00 for the
			// channel.
			Assert.Equal(new object[] { "News", "http://news.example/", "Daily", new DateTime(2010, 9, 6, 16, 45, 0) },
				new object[] { rss.Title, rss.Url, rss.Description, rss.PublishDate });
			Assert.Equal(2, rss.News.Length);
			// The enclosure carries no name, so the picture takes the item's title, "One", as its
			// name.
			Assert.Equal(new object[] { "One", "First", new DateTime(2010, 9, 7, 8, 30, 15), "http://news.example/1.jpg", "One" },
				new object[] { rss.News[0].Label, rss.News[0].Text, rss.News[0].PublishDate, rss.Pictures[0].PictureUrl, rss.Pictures[0].PictureName });
			// For a media:group the name comes from media:title and the thumbnail list from
			// media:thumbnail.
			IPictureItem media = rss.Pictures[1];
			Assert.Equal(new object[] { "http://news.example/2.jpg", "Pic", "http://news.example/2s.jpg" },
				new object[] { media.PictureUrl, media.PictureName, media.Thumbnails[0].Url });

			// ReadFromUrl picks the parser from the content and returns the Atom type for a feed
			// element in the Atom namespace.
			IFeedContainer atom = FeedParser.ReadFromUrl(Save("atom.xml", AtomDoc));
			Assert.IsType<Atom>(atom);
			Assert.Equal(new object[] { "Blog", "Post", "Body", "http://blog.example/a.png" },
				new object[] { atom.Title, atom.News[0].Label, atom.News[0].Text, atom.Pictures[0].PictureUrl });
			// The value is compared after ToUniversalTime, so the check holds whether LastUpdate
			// comes back as UTC or converted to local time.
			Assert.Equal(new DateTime(2011, 2, 3, 4, 5, 6), atom.LastUpdate.ToUniversalTime());
			// The generic overload returns the concrete Atom type, whose Entries keep the entry
			// titles.
			Assert.Equal("Post", FeedParser.ReadFromUrl<Atom>(Save("atom2.xml", AtomDoc)).Entries[0].Title);
		}

		[Fact]
		public void FormatChecks()
		{
			Assert.True(FeedParser.ValidateFormat(Save("a.xml", AtomDoc)));
			// A document that is neither feed type fails validation, and ReadFromUrl on it throws
			// ExceptionFmt instead of returning null.
			Assert.False(FeedParser.ValidateFormat(Save("other.xml", "<html/>")));
			Assert.Throws<ExceptionFmt>(() => FeedParser.ReadFromUrl(Save("other2.xml", "<html/>")));
			Assert.True(FeedParser.ValidateUrl(new Uri(Save("b.xml", RssDoc)).AbsoluteUri));
			Assert.False(FeedParser.ValidateUrl(new Uri(Path.Combine(dir, "missing.xml")).AbsoluteUri));
		}
	}
}
