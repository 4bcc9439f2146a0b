/*
 * Stores a configuration object, including subclass properties, as XML through XmlSerializer. It
 * remembers the file path so that a later Save() writes back to the same place. Load<T> returns a
 * new default instance when reading fails, with FileExists left false, so callers can tell whether
 * the settings came from disk.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace DRARITEC
{
    [Serializable]
    [Obsolete]
    public class Config
    {
        [NonSerialized]
        string filename = "config.xml";

        [NonSerialized]
        bool file_exists;
        public bool FileExists
        {
            get { return file_exists; }
        }

        public Config()
        {
        }

        public static Config Load(Type type, string configfile)
        {
            // A name such as "settings" becomes "settings.xml"; a different extension is kept and
            // .xml is added after it.
            if (Path.GetExtension(configfile) != ".xml")
            {
                configfile += ".xml";
            }

            using (FileStream stream = new FileStream(configfile, FileMode.Open))
            {
                XmlSerializer serializer = new XmlSerializer(type);
                Config config = serializer.Deserialize(stream) as Config;
                config.filename = configfile;
                config.file_exists = true;
                return config;
            }
        }

        public static T Load<T>(string configfile) where T : Config,new()
        {
            try
            {
                return Load(typeof(T), configfile) as T;
            }
            catch (Exception e)
            {
                Log.Debug("Could not open configuration file {0}: {1}", configfile, e);
                Log.Debug("Creating default configuration");
                // The default instance keeps the requested path exactly as given, so Save()
                // creates the file there.
                T config = new T();
                config.filename = configfile;
                return config;
            }
        }

        public void Save(string filename)
        {
            this.filename = filename;
            using (FileStream stream = new FileStream(filename, FileMode.Create))
            {
                XmlSerializer srl = new XmlSerializer(GetType());
                srl.Serialize(stream, this);
            }
            file_exists = true;
        }

        public void Save()
        {
            Save(filename);
        }
    }
}
