/*
 * Converts arrays of plugins to and from one flat string, where each plugin writes its escaped
 * name, a ';', its item list as produced by PluginItem.Serialize, and another ';'. Serialize joins
 * the per-plugin strings in order. Deserialize splits on ';' with backslash as the escape
 * character and rebuilds plugins from consecutive name and items pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SyreRia.Common;

namespace SyreRia.UI.Plugin
{
    [Serializable]
    public class Plugin
    {
        public string Name { get; set; }
        public PluginItem[] Items { get; set; }

        public static string Serialize(Plugin plugin)
        {
            return string.Format("{0};{1};", Serializers.Escape(plugin.Name), PluginItem.Serialize(plugin.Items));
        }

        public static string Serialize(Plugin[] plugins)
        {
            string data = string.Empty;
            foreach (Plugin plugin in plugins)
            {
                data += Serialize(plugin);
            }
            return data;
        }

        public static Plugin[] Deserialize(string data)
        {
            // Each plugin gives a name and an item list, either of which may be empty, and the part
            // after the last ';' must be empty.
            string[] data_elements = Serializers.Split(data, ";", '\\').ToArray();
            // Two plugins give five pieces, the last one empty after the final ';', so any valid
            // input splits into an odd number of pieces.
            if (data_elements.Length % 2 != 1 || data_elements.Last().Length > 0)
            {
                throw new System.Exception("Cannot deserialize Plugin data: invalid syntax");
            }
            List<Plugin> plugins = new List<Plugin>();
            // Stepping by two and stopping before the last piece skips the trailing empty one.
            for (int i = 0; i < data_elements.Length - 1; i+= 2)
            {
                Plugin plugin = new Plugin();
                plugin.Name = Serializers.Unescape(data_elements[i]);
                plugin.Items = PluginItem.Deserialize(data_elements[i + 1]);
                plugins.Add(plugin);
            }
            return plugins.ToArray();
        }
    }
}
