using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace DRARITEC
{
  public class HTML
  {
    public static string StripTags(string html_text)
    {           
      StringBuilder builder = new StringBuilder(html_text.Length);

      bool write_property = false;
      string write_property_prefix = string.Empty;

      for (int i = 0; i < html_text.Length; i++)
      {
        char c = html_text[i];
        bool inline = false;
        if (c == '<') 
        {
          string str = html_text.Substring(i + 1).Trim();
          string str1 = str.Substring(0, Math.Min(2, str.Length)).Trim();
          string str2 = str.Substring(0, Math.Min(3, str.Length)).Trim();

          if (str.Length > 0 && str[0] == 'p')
            write_property_prefix = string.Empty;

          if (str1.EndsWith(">"))
            str1 = str1.Substring(0, str1.Length - 1);

          if (str2.EndsWith(">"))
            str2 = str2.Substring(0, str2.Length - 1);

          if (String.Compare(str1, "p", true) == 0)
          {
            write_property_prefix = "<p>";
            inline = true;
          }
          else
            if (String.Compare(str2, "/p", true) == 0)
            {
              write_property_prefix = "</p>";
              inline = true;
            }
            else
              if ((String.Compare(str2, "br", true) == 0))
              {
                write_property_prefix = "\n";
                inline = true;
              }

          write_property = true;
        }
        else
          if (c == '>')
          {
            write_property = false;
            continue;
          }

        if (!write_property)
          builder.Append(c);
        else
          if (inline)
              builder.Append(write_property_prefix);
      }

      return builder.ToString();
    }

    public static String ConvertToText(String html_text)
    {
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
      foreach (var _line in lines)
      {
        var line = _line;
        if (line.Trim().Length == 0)
        {
          text += "\n";
          continue;
        }
        text += line + "\n";
      }
      while (text.Contains("\n\n\n"))
        text = text.Replace("\n\n\n", "\n\n");
      text = HttpUtility.HtmlDecode(text);
      return text;
    }
  }
}
