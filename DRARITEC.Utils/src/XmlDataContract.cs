using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace DRARITEC
{
    public static class XmlDataContract
    {
        public static void SaveToFile<T>(T obj, string path)
        {
            using (FileStream stream = File.Open(path, FileMode.Create))
            {
                SaveToStream<T>(obj, stream);
            }            
        }

        public static void SaveToStream<T>(T obj, Stream stream)
        {
            // Every type in T's assembly is passed as a known type, so derived types from the same
            // assembly can be written.
            var serializer = new DataContractSerializer(typeof(T), typeof(T).Assembly.GetTypes(), int.MaxValue, false, false, null, null);
            var wSettings = new XmlWriterSettings();
            wSettings.Encoding = Encoding.UTF8;
            wSettings.NewLineOnAttributes = false;
            wSettings.Indent = true;
            using (XmlWriter w = XmlWriter.Create(stream, wSettings))
            {
                serializer.WriteObject(w, obj);
            }
        }

        public static T LoadFromFile<T>(string path)
        {
            using (Stream stream = File.OpenRead(path))
            {
                return LoadFromStream<T>(stream);
            }
        }

        /// <summary>
        /// Reading resolves type names through AssemblyContractResolver, limited to T's assembly and the
        /// serializer's own known types (primitives).
        /// </summary>
        public static T LoadFromStream<T>(Stream stream)
        {
            var serializer = new DataContractSerializer(typeof(T), null, int.MaxValue, false, false, null, new AssemblyContractResolver(typeof(T).Assembly));
            return (T)serializer.ReadObject(stream);
        }
    }

    public class AssemblyContractResolver : DataContractResolver
    {
        private Assembly assembly;
        private Dictionary<string, XmlDictionaryString> dictionary = new Dictionary<string, XmlDictionaryString>();

        public AssemblyContractResolver(Assembly assembly)
        {
            this.assembly = assembly;
        }

        public override bool TryResolveType(Type type, Type declaredType, DataContractResolver knownTypeResolver, out XmlDictionaryString typeName, out XmlDictionaryString typeNamespace)
        {
            // Writes the bare type name with an empty namespace and never defers to the default
            // resolver.
            typeName = new XmlDictionaryString(XmlDictionary.Empty, type.Name, 0);
            typeNamespace = new XmlDictionaryString(XmlDictionary.Empty, "", 0);
            return true;
        }

        public override Type ResolveName(string typeName, string typeNamespace, Type declaredType, DataContractResolver knownTypeResolver)
        {
            // A written type name carries its CLR namespace under the default contract namespace
            // prefix, which is taken off to build the full name; a name not found in the assembly,
            // such as a primitive's, goes to the default resolver.
            return this.assembly.GetType(typeNamespace.Replace("http://schemas.datacontract.org/2004/07/", "") + "." + typeName)
                ?? knownTypeResolver.ResolveName(typeName, typeNamespace, declaredType, null);
        }
    }    
}
