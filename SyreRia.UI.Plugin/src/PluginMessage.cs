/*
 * Describes messages that plugins raise and converts them to and from text. A message is
 * identified by its plugin name and message id joined with a dot, and DeserializeId splits that
 * form back apart. Serialize writes eight comma-separated fields ending in ';' for each message
 * and joins them together. Deserialize splits on unescaped ';' and ',', accepts shorter older
 * records by filling in defaults, and drops any record whose parsing throws.
 */
using System;
using System.Collections.Generic;
using SyreRia.Common;

namespace SyreRia.UI.Plugin
{
    /// <summary>
    /// Serialize writes the numeric value, so member order is part of the stored text: Information
    /// is 0 and Completed is 7, and reordering would change what saved messages mean.
    /// </summary>
    [Serializable]
    public enum MessageType : int
    {
        Information,
        Warning,
        Error,
        Popup,
        ImportantWarning,
        ServiceNotification,
        WindowPopup,
        Completed,
    }
    
    [Serializable]
    public class PluginMessage
    {
        public const string IconUrlInformation = "syreria://information";
        public const string IconUrlWarning = "syreria://warning";
        public const string IconUrlError = "syreria://error";

        public string PluginName { get; set; }
        public string PluginMessageId { get; set; }
        public MessageType Type { get; set; }
        public string Message { get; set; }
        public string ResolutionUrl { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string IconUrl { get; set; }

        public string SerializeId()
        {
            return SerializeId(this);
        }

        public static string SerializeId(PluginMessage plugin_message)
        {
            return SerializeId(plugin_message.PluginName, plugin_message.PluginMessageId);
        }

        /// <summary>
        /// Neither part is escaped, so a dot inside either one, as in "a.b" with "c", gives
        /// "a.b.c", which DeserializeId rejects.
        /// </summary>
        public static string SerializeId(string plugin_name, string plugin_message_id)
        {
            return string.Format("{0}.{1}", plugin_name, plugin_message_id);
        }

        /// <summary>
        /// Returns false with both outputs empty for null or empty text, or when the text does not
        /// hold exactly one dot.
        /// </summary>
        public static bool DeserializeId(string data, out string plugin_name, out string plugin_message_id)
        {
            if (string.IsNullOrEmpty(data))
            {
                plugin_name = string.Empty;
                plugin_message_id = string.Empty;
                return false;
            }
            string[] data_elements = data.Split('.');
            if (data_elements.Length != 2)
            {
                plugin_name = string.Empty;
                plugin_message_id = string.Empty;
                return false;
            }
            plugin_name = data_elements[0];
            plugin_message_id = data_elements[1];
            return true;
        }

        public static string Serialize(PluginMessage pm)
        {
            // Fields run name, id, type number, message, resolution link, width, height and icon.
            // A null link or icon becomes an empty field, and the closing ';' lets the overload
            // below simply join records together.
            return string.Format("{0},{1},{2},{3},{4},{5},{6},{7};",
                Serializers.Escape(pm.PluginName),
                pm.PluginMessageId,
                (uint)pm.Type,
                Serializers.Escape(pm.Message),
                pm.ResolutionUrl == null ? string.Empty : Serializers.Escape(pm.ResolutionUrl),
                pm.Width,
                pm.Height,
                pm.IconUrl == null ? string.Empty : Serializers.Escape(pm.IconUrl));
        }

        public static string Serialize(IEnumerable<PluginMessage> pms)
        {
            string data = string.Empty;
            foreach (PluginMessage pm in pms)
            {
                data += Serialize(pm);
            }
            return data;
        }

        public static PluginMessage[] Deserialize(string data)
        {
            List<PluginMessage> pms = new List<PluginMessage>();
            foreach (string data_str in Serializers.Split(data, ";", '\\'))
            {
                // The piece after the final ';' is empty and is skipped here.
                if (string.IsNullOrEmpty(data_str))
                    continue;
                List<string> data_elements = new List<string>();
                foreach (string element in Serializers.Split(data_str, ",", '\\'))
                {
                    data_elements.Add(element);
                }
                if (data_elements.Count == 0)
                    continue;               // In case there is an empty PluginMessage
                if (data_elements.Count == 1 && string.IsNullOrEmpty(data_elements[0]))
                    continue;               // In case there is an empty PluginMessage (variant 2)
                string[] fields = data_elements.ToArray();
                // Any exception inside, such as a missing field or a non-numeric width, drops only
                // this record, and parsing continues with the next one.
                try
                {
                    int width;
                    int height;
                    string icon_url;
                    // A five-field record has no size or icon and is given 320x240 and no icon.
                    // With one to four fields, fields[5] throws, and with six, fields[6] throws,
                    // so those records are dropped.
                    if (fields.Length == 5)
                    {
                        width = 320;
                        height = 240;
                        icon_url = string.Empty;
                    }
                    else
                    {
                        width = int.Parse(fields[5]);
                        height = int.Parse(fields[6]);
                        // A seven-field record carries a size but no icon.
                        if (fields.Length > 7)
                        {
                            // previous code used to miss the icon parameter
                            icon_url = Serializers.Unescape(fields[7]);
                        }
                        else
                        {
                            icon_url = string.Empty;
                        }
                    }
                    pms.Add(new PluginMessage
                    {
                        PluginName = Serializers.Unescape(fields[0]),
                        PluginMessageId = Serializers.Unescape(fields[1]),
                        Type = (MessageType)uint.Parse(fields[2]),
                        Message = Serializers.Unescape(fields[3]),
                        ResolutionUrl = Serializers.Unescape(fields[4]),
                        Width = width,
                        Height = height,
                        IconUrl = icon_url
                    });
                }
                catch
                {
                }
            }
            return pms.ToArray();
        }
    }
}
