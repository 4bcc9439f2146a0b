/*
 * Encodes trees of plugin items as comma-separated text and reads them back. A list is written as
 * its count and a comma, then for each item its escaped name, label and URI-escaped panel link,
 * its width and height, its own child list, and a closing comma. The private Deserialize reads one
 * list from the front of the text and recurses for each child list. It returns the unread rest so
 * the caller can carry on from there, and IndexOfSeparator picks out the commas that are not
 * escaped.
 */
using System;
using SyreRia.Common;

namespace SyreRia.UI.Plugin
{
    [Serializable]
    public class PluginItem
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string PanelUrl { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        
        public PluginItem[] Items { get; set; }

        public static string Serialize(PluginItem plugin_item)
        {
            return string.Format("{0},{1},{2},{3},{4},{5}", 
                Serializers.Escape(plugin_item.Name), 
                Serializers.Escape(plugin_item.Label), 
                plugin_item.PanelUrl == null ? string.Empty : Serializers.Escape(Uri.EscapeDataString(plugin_item.PanelUrl)),
                plugin_item.Width, 
                plugin_item.Height, 
                Serialize(plugin_item.Items));
        }

        public static string Serialize(PluginItem[] plugin_items)
        {
            // An item whose children were never set has none
            if (plugin_items == null)
                plugin_items = new PluginItem[0];
            string data = string.Empty;
            foreach (PluginItem plugin_item in plugin_items)
            {
                // For one childless item named n with label l, link u and size 10x20, the item
                // text is "n,l,u,10,20,0," and the whole list becomes "1,n,l,u,10,20,0,,".
                data = data + Serialize(plugin_item) + ",";
            }
            return string.Format("{0},{1}", plugin_items.Length, data);
        }

        /// <summary>
        /// Returns the text after the list and one more comma, which is the closing comma of the
        /// item that owns this list; at top level nothing follows, so the rest is empty.
        /// </summary>
        private static string Deserialize(string data, out PluginItem[] plugin_items)
        {
            int idx = data.IndexOf(',');
            if (idx < 0)
            {
                throw new Exception("Cannot deserialize PluginItem data: invalid syntax");
            }
            int count;
            if (!int.TryParse(data.Substring(0, idx), out count))
            {
                throw new Exception("Cannot deserialize PluginItem data: invalid count value");
            }
            plugin_items = new PluginItem[count];
            data = data.Substring(idx + 1);
            for (int i = 0; i < count; ++i)
            {
                // The five commas that end name, label, link, width and height are the next ones
                // that Serializers.Escape did not escape.
                int[] indexes = new int[5];
                indexes[0] = IndexOfSeparator(data, 0);
                for (int j = 1; j < 5; ++j)
                {
                    indexes[j] = IndexOfSeparator(data, indexes[j - 1] + 1);
                }
                if (indexes[0] == -1 || 
                    indexes[1] == -1 ||
                    indexes[2] == -1 ||
                    indexes[3] == -1 ||
                    indexes[4] == -1)
                {
                    throw new Exception("Cannot deserialize PluginItem data: invalid syntax");
                }
                plugin_items[i] = new PluginItem();
                plugin_items[i].Name = Serializers.Unescape(data.Substring(0, indexes[0]));
                plugin_items[i].Label = Serializers.Unescape(data.Substring(indexes[0] + 1, indexes[1] - indexes[0] - 1));
                // Undoes the two escapes of Serialize in reverse order; a null link was written as
                // an empty field, so it comes back as a string rather than null.
                plugin_items[i].PanelUrl = Uri.UnescapeDataString(Serializers.Unescape(data.Substring(indexes[1] + 1, indexes[2] - indexes[1] - 1)));
                int int_value;
                if (!int.TryParse(data.Substring(indexes[2] + 1, indexes[3] - indexes[2] - 1), out int_value))
                {
                    throw new Exception("Cannot deserialize PluginItem data: invalid width value");
                }
                plugin_items[i].Width = int_value;
                if (!int.TryParse(data.Substring(indexes[3] + 1, indexes[4] - indexes[3] - 1), out int_value))
                {
                    throw new Exception("Cannot deserialize PluginItem data: invalid height value");
                }
                plugin_items[i].Height = int_value;
                PluginItem[] items;
                // The child list starts right after the height comma, and the recursion consumes
                // it together with this item's closing comma.
                data = Deserialize(data.Substring(indexes[4] + 1), out items);
                plugin_items[i].Items = items;
            }
            if (string.IsNullOrEmpty(data))
                return string.Empty;
            return data.Substring(1);
        }

        /// <summary>
        /// Finds the first comma at or after start that has an even number of backslashes directly
        /// before it, or returns -1. In a\,b the single backslash escapes the comma and the search
        /// moves on; in a\\,b the pair is an escaped backslash, so that comma counts as a
        /// separator.
        /// </summary>
        private static int IndexOfSeparator(string data, int start)
        {
            int idx = data.IndexOf(',', start);
            // A comma at position 0 has nothing before it and is returned as is.
            while (idx > 0)
            {
                int escapes = 0;
                while (idx - escapes > 0 && data[idx - escapes - 1] == '\\')
                    ++escapes;
                if (escapes % 2 == 0)
                    break;
                idx = data.IndexOf(',', idx + 1);
            }
            return idx;
        }

        public static PluginItem[] Deserialize(string data)
        {
            PluginItem[] plugin_items;
            Deserialize(data, out plugin_items);
            return plugin_items;
        }
    }
}
