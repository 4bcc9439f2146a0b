/*
 * Checks TemplateParser tag replacement with [ and ] as delimiters, MySqlEscapeString and the
 * HTML-to-text helpers.
 */
using System;
using System.IO;
using DRARITEC;
using Xunit;

namespace DRARITEC.Tests
{
	public class TemplateHtmlTests
	{
		[Fact]
		public void TemplateTagsFoundInTheFileAreReplaced()
		{
			string template = Path.GetTempFileName(), target = Path.GetTempFileName();
			try
			{
				File.WriteAllText(template, "Hello [name], [name]! Today is [day].");
				var parser = new TemplateParser(template, "[", "]");
				parser.FindTagsInTemplateFile(template);
				// [name] appears twice but counts as one tag, so 2 tags are found.
				Assert.Equal(2, parser.TemplateTags.Count);
				parser.SetValue("name", "Bob");
				// A tag with no value stays as written, and the unknown name set next is ignored.
				Assert.Equal("Hello Bob, Bob! Today is [day].", parser.Create(target));
				parser.SetValue("day", "Monday");
				parser.SetValue("unknown", "x");
				Assert.Equal("Hello Bob, Bob! Today is Monday.", parser.Create(target));
				Assert.Equal("Hello Bob, Bob! Today is Monday.", File.ReadAllText(target));

				parser.ClearTags();
				parser.AddTag("day", 3);
				// After ClearTags only day is known, so [name] is left as is.
				Assert.Equal("Hello [name], [name]! Today is 3.", parser.Create(target));
				Assert.Throws<ArgumentNullException>(() => parser.Load(template + ".missing"));
				Assert.Throws<Exception>(() => new TemplateParser(template, "[", "]").Save(target));
			}
			finally
			{
				File.Delete(template);
				File.Delete(target);
			}
		}

		[Fact]
		public void SqlEscapeKeepsPercentAndUnderscore()
		{
			// Backslash and both kinds of quote get a backslash, while % and _ pass through
			// unchanged.
			Assert.Equal("50%_off \\\\ it\\'s \\\"x\\\"", Utils.MySqlEscapeString("50%_off \\ it's \"x\""));
		}

		[Fact]
		public void HtmlToText()
		{
			string html = "<html><head><style>p{}</style><script>var a;</script></head><body><!-- note -->" +
				"<b>Hi</b> &amp; bye<br>next<p>para</p>\r\n\r\n\r\n\r\n<i>end</i> </body></html>";
			// Style, script and comments vanish, &amp; decodes and <br> becomes a newline. <p>
			// tags stay, and the four CRLF pairs collapse to two newlines.
			Assert.Equal("Hi & bye\nnext<p>para</p>\n\nend \n", HTML.ConvertToText(html));
			Assert.Equal("", HTML.ConvertToText(null));
			Assert.Equal("a\nb", HTML.StripTags("<div>a<br>b</div>"));
			Assert.Equal("a", HTML.StripTags("a<b>"));
		}
	}
}
