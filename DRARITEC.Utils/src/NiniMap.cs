/*
 * Loads and saves configuration classes to INI files through the Nini library, by reflecting over
 * fields tagged with NiniFieldAttribute. The section name is derived from the class's type name.
 * When the target is a Type, only its static fields are read and written. Load reads the section;
 * when the file or any key is missing, it writes the whole class back so the file gains the
 * current values. It then runs the class's public static parameterless ConfigLoaded method if one
 * exists. Initialize can redirect the default file from the command line.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Nini;
using Nini.Config;
using System.Reflection;
using System.IO;
using System.Xml.Serialization;

namespace DRARITEC
{
	/// <summary>
	/// Helper class converting a class to a Nini configuration section.
	/// All fields of the config class marked with NiniFieldAttribute are serialized and deserialized automatically.
	/// </summary>
	public static class NiniMap
	{	        
        /// <summary>
        /// Intialise Nini mapping
        /// </summary>
        public static void Initialize(string[] args)
        {            
            // An argument such as --INI=other.ini replaces ConfigFile; an empty result keeps the
            // default built from Utils.AppBase with a .ini extension.
            string strArg = Utils.GetParameterArgument(args, "--INI=");
            if (strArg != "")
            {
                ConfigFile = strArg;
                Log.Warning("Using alternate ini file: {0}", strArg);
            }            
        }

        public static IConfig GetOrCreateSection(string file_name, string section)
        {
            IniConfigSource source;
            try 
            {
                source = new IniConfigSource(file_name);
            }
            catch (FileNotFoundException)
            {
                // No file at all
                source = new IniConfigSource();
                // A missing file is first created empty on disk, then the section is looked up in
                // the empty source.
                source.Save(file_name);
            }

			IConfig config = source.Configs[section];
			// Adding the section only changes the in-memory source; callers set values and save
			// afterwards.
			if (config==null)
				config = source.AddConfig(section);
            return config;
        }
		
		public static bool LoadSection(string file_name, string section, object o)
		{
            // Unlike GetOrCreateSection, this lets FileNotFoundException escape, which Load
            // catches in order to write the defaults.
            IniConfigSource source = new IniConfigSource(file_name);
			
			IConfig config = source.Configs[section];
			if (config==null)
				return false;
					
			return LoadConfig(o,config);			
		}
		
		public static bool LoadConfig(object o, IConfig config)
		{			
			Type type;
			// Passing a Type makes o null, so only static fields can be set; an instance field
			// would make SetValue throw.
			if (o is Type) { type = o as Type; o = null; }
			else { type = o.GetType(); }
			
            bool ret = true;
			Type map_class = typeof(NiniFieldAttribute);
            FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
			for (int i=0; i<fields.Length; i++)
			{
				object[] display = fields[i].GetCustomAttributes(map_class,true);
				if (display.Length==0) continue;
				// The attribute's Key overrides the field name; a null Key falls back to the field
				// name as written.
				string key = (display[0] as NiniFieldAttribute).Key ?? fields[i].Name;
								
				if (config.Contains(key)==false)
				{
					// A missing key makes the result false, but loading goes on so the other
					// fields still receive their file values.
					ret = false;
					continue;
				}
				
				// Enums are parsed by member name and throw on an unknown name. Fields whose type
				// is not enum, bool, string, int or double are left unchanged even when their key
				// is present.
				if (fields[i].FieldType.IsEnum)
					fields[i].SetValue(o, Enum.Parse(fields[i].FieldType,config.GetString(key)));
				else if (fields[i].FieldType==typeof(bool))
					fields[i].SetValue(o, config.GetBoolean(key));
				else if (fields[i].FieldType==typeof(string))
					fields[i].SetValue(o, config.GetString(key));
				else if (fields[i].FieldType==typeof(int))
					fields[i].SetValue(o, config.GetInt(key));
                else if (fields[i].FieldType == typeof(double))
                    fields[i].SetValue(o, config.GetDouble(key));
			}			
            return ret;
		}
		
		public static void SaveSection(string file_name, string section, object o)
		{
			IConfig config = GetOrCreateSection(file_name,section);
			
			Type type;
			if (o is Type) { type = o as Type; o = null; }
			else { type = o.GetType(); }
			
			Type map_class = typeof(NiniFieldAttribute);
            FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
			for (int i=0; i<fields.Length; i++)
			{
				object[] display = fields[i].GetCustomAttributes(map_class,true);
				if (display.Length==0) continue;
				string key = (display[0] as NiniFieldAttribute).Key ?? fields[i].Name;				
				// Every mapped field is written with its current value whatever its type. After a
				// partial Load, this stores the untouched fields' defaults.
				config.Set(key,fields[i].GetValue(o));
			}	
			// The whole source, including other sections, is saved back to the file.
			config.ConfigSource.Save();
		}
		
		private static string GetConfigSection(Type type)
		{
			string section = type.Name;
			// Type names ending in Config lose that six-letter suffix, so NetworkConfig maps to
			// section Network. A class named Settings maps to its namespace instead.
			if (!section.EndsWith("Config"))
				return type.Namespace;
			else
				return section.Substring(0,section.Length-6);
		}

        static string config_file = Path.ChangeExtension(Utils.AppBase, ".ini");
        public static string ConfigFile { get { return config_file; } set { config_file = value; } }

        /// <summary>
        /// Redefine config file and load it. Create the default config file if it doesn't exist
        /// </summary>
        public static void Load(Type config_class, string config_file)
        {            
            try
            {
				// False means the section or a key is missing, so the class is saved back to fill
				// in defaults.
				if (!LoadSection(config_file,GetConfigSection(config_class), config_class))
					Save(config_class, config_file);					
            }
            catch (FileNotFoundException) { Log.Warning("No config file found at location {0}. Using default settings...", config_file); Save(config_class, config_file); }

            // Call the ConfigLoaded static method defined in the section
            var config_loaded = config_class.GetMethod("ConfigLoaded", Type.EmptyTypes);
            // GetMethod with Type.EmptyTypes only finds a public parameterless ConfigLoaded, and
            // an instance method of that name is skipped. It runs after loading, even when
            // defaults were just written.
            if (config_loaded!=null && config_loaded.IsStatic)
                config_loaded.Invoke(null,null);
        }

        /// <summary>
        /// using ConfigFile as config file name, load the config section
        /// </summary>
        public static void Load(Type config_class)
        {
            string config_file = ConfigFile;
            if (String.IsNullOrEmpty(config_file)) throw new Exception("ConfigFile property is not initialized");
            Load(config_class, config_file);
        }

        public static void Save(Type config_class, string config_file)
        {
			SaveSection(config_file, GetConfigSection(config_class), config_class);
        }

        public static void Save(Type config_class)
        {
            Save(config_class, ConfigFile);
        }
		
		public static void ConfigureParameter(string file_name, string section, string key, string value)
		{
			IConfig config = GetOrCreateSection(file_name, section);
			// The value is stored as given and the file is saved immediately, rereading the file
			// on every call.
			config.Set(key, value);
			config.ConfigSource.Save();
		}
		
		public static void ConfigureParameters(string file_name, string section, Dictionary<string,string> parameters)
		{
			IConfig config = GetOrCreateSection(file_name, section);
			// All parameters are set first and then saved once.
			foreach(string key in parameters.Keys)
				config.Set(key, parameters[key]);				
			config.ConfigSource.Save();
		}
		
		
	}
}
