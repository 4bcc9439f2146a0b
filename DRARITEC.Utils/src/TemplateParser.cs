/*
 * Fills a text template by replacing tags, each made of a prefix, a key and a suffix, with the
 * values held in a key table, then writes the result to a file. Load reads the template.
 * FindTagsInTemplate can seed the table with every tag found by the match pattern, and AddTag or
 * SetValue supply values. Create performs the replacement and saves.
 */
using System;
using System.IO;
using System.Web;
using System.Text.RegularExpressions;
using System.Collections;

namespace DRARITEC
{
    /// <summary>
    /// Text template parser replacing prefixed and suffixed tags with values.
    /// </summary>
    public class TemplateParser
    {
        public string MatchPattern
        {
            set { pattern = value; }
            get { return pattern; }
        }

        public Hashtable TemplateTags
        {
            get { return template_tags; }
        }

        public string TagPrefix
        {
            set { tagprefix = value; }
            get { return tagprefix; }
        }
        public string TagSuffix
        {
            set { tagsuffix = value; }
            get { return tagsuffix; }
        }

        private String template = String.Empty;
        private String target = String.Empty;
        /// <summary>
        /// The default pattern matches bracketed word tags such as [Name]; the constructor replaces
        /// it.
        /// </summary>
        private String pattern = "(\\[\\w+\\])";
        private Hashtable template_tags = new Hashtable();
        private string tagprefix = String.Empty;
        private string tagsuffix = String.Empty;

        public TemplateParser(string Filename, string Prefix, string Suffix) {

            tagprefix = Prefix;
            tagsuffix = Suffix;
            // A backslash is placed before the prefix and before the suffix: "[" and "]" give the
            // default pattern again.
            MatchPattern = String.Format("(\\{0}\\w+\\{1})", Prefix, Suffix);

            Load(Filename);
        }

        // Populates the template data
        public void AddTag(string key, object val) {
            // Hashtable.Add throws on a key already present; SetValue changes only keys that
            // already exist.
            template_tags.Add(key, val);
        }
        public void SetValue(string key, object val) {
            if(template_tags.ContainsKey(key))
                template_tags[key] = val;
        }

        public void RemoveTag(string key) {
            template_tags.Remove(key);
        }

        public void ClearTags() {
            template_tags.Clear();
        }

        // Creates a target file by replacing tags with data
        public string Create(string Filename) {
            // Starts again from the loaded template on every call. Example: prefix "[", suffix "]"
            // and tag Name = "Bob" turn "Hi [Name]" into "Hi Bob". Tags with null values, as
            // FindTagsInTemplate leaves them, stay in the text.
            target = template;

            foreach(string current_key in template_tags.Keys) {
                if(template_tags[current_key] != null)
                    target = target.Replace(String.Format("{0}{1}{2}",
                          tagprefix,
                          current_key,
                          tagsuffix),
                          template_tags[current_key].ToString());
            }

            Save(Filename);
            return target;
        }

        public void FindTagsInTemplate() {
            foreach(Match m in Regex.Matches(template, pattern)) {
                // Strips the prefix and suffix lengths from each match to get the key, and resets
                // any existing value for that key to null.
                template_tags[m.Value.Substring(tagprefix.Length, m.Value.Length - tagprefix.Length - tagsuffix.Length)] = null;
            }
        }


        public void FindTagsInTemplateFile(string TemplateFilename) {
            target = String.Empty;
            ClearTags();
            Load(TemplateFilename);
            FindTagsInTemplate();
        }

        public void Load(string Filename) {
            // A missing file is reported with ArgumentNullException, with the file name given as
            // the parameter name.
            if(!File.Exists(Filename))
                throw new ArgumentNullException(Filename, "Template file does not exist");
            StreamReader r = new StreamReader(Filename);
            template = r.ReadToEnd();
            r.Close();

        }

        public void Save(string Filename) {
            // Save called before Create, or when the filled text is empty, throws.
            if(target == String.Empty)
                throw new Exception("Template not yet parsed");
            StreamWriter r = new StreamWriter(Filename);
            r.Write(target);
            r.Close();
        }
    }
}
