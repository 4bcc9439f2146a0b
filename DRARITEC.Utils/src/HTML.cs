/*
 * Turns HTML into plain text. ConvertToText first removes comments, script blocks and style blocks
 * with regular expressions. StripTags then drops tags, keeping only paragraph markers and line
 * breaks. After that, newlines are normalized, runs of blank lines are collapsed and entities are
 * decoded.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace DRARITEC
{
  public class HTML
  {
    /// <summary>
    /// Copies nothing between '&lt;' and the next '&gt;', except that an opening or closing p tag
    /// is kept as bare &lt;p&gt; or &lt;/p&gt; and br becomes a newline. The replacement is
    /// appended only on the '&lt;' itself, because inline resets on every character.
    /// </summary>
    public static string StripTags(string html_text)
    {           
      StringBuilder builder = new StringBuilder(html_text.Length);

      bool in_tag = false;
      string tag_replacement = string.Empty;

      for (int i = 0; i < html_text.Length; i++)
      {
        char c = html_text[i];
        bool inline = false;
        if (c == '<') 
        {
          string rest = html_text.Substring(i + 1).Trim();
          // The tag name is judged by its first two or three characters, minus a trailing '>'. So
          // '<p class=x>' gives "p" and matches, while '<pre>' gives "pr" and "pre" and does not.
          string first_two = rest.Substring(0, Math.Min(2, rest.Length)).Trim();
          string first_three = rest.Substring(0, Math.Min(3, rest.Length)).Trim();

          if (rest.Length > 0 && rest[0] == 'p')
            tag_replacement = string.Empty;

          if (first_two.EndsWith(">"))
            first_two = first_two.Substring(0, first_two.Length - 1);

          if (first_three.EndsWith(">"))
            first_three = first_three.Substring(0, first_three.Length - 1);

          if (String.Compare(first_two, "p", true) == 0)
          {
            tag_replacement = "<p>";
            inline = true;
          }
          else
            if (String.Compare(first_three, "/p", true) == 0)
            {
              tag_replacement = "</p>";
              inline = true;
            }
            else
              if ((String.Compare(first_three, "br", true) == 0))
              {
                tag_replacement = "\n";
                inline = true;
              }

          in_tag = true;
        }
        else
          if (c == '>')
          {
            in_tag = false;
            // Every '>' is dropped, including one that appears in text outside a tag.
            continue;
          }

        if (!in_tag)
          builder.Append(c);
        else
          if (inline)
              builder.Append(tag_replacement);
      }

      return builder.ToString();
    }

    public static String ConvertToText(String html_text)
    {
      // Null input yields an empty string instead of an exception.
      if (html_text == null)
        return String.Empty;
      var text = html_text;
      text = Regex.Replace(text, "<!--.*?-->", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
      text = Regex.Replace(text, "<script.*?</script>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
      text = Regex.Replace(text, "<style.*?</style>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
      text = StripTags(text);
      text = text.Replace("\r\n", "\n");
      var lines = Regex.Split(text, "\n");
      text = "";
      foreach (var line in lines)
      {
        // Whitespace-only lines become empty, and every line gets a trailing newline, so the
        // result ends with "\n".
        if (line.Trim().Length == 0)
        {
          text += "\n";
          continue;
        }
        text += line + "\n";
      }
      // Example: "a\n\n\n\nb" becomes "a\n\n\nb" and then "a\n\nb", leaving at most one blank line
      // between blocks.
      while (text.Contains("\n\n\n"))
        text = text.Replace("\n\n\n", "\n\n");
      // Decoding comes last, so an encoded "&lt;" in the text is never mistaken for a tag by
      // StripTags.
      text = HttpUtility.HtmlDecode(text);
      return text;
    }
  }
}
