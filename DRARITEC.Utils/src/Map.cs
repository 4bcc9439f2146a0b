/*
 * Converts object graphs to and from XML by reflection, without XmlSerializer. Value-typed members
 * become attributes, while class-typed members and collections become child elements named after
 * the member or the item type. Reading back looks up element names in a static registry filled by
 * RegisterType and RegisterAssembly, so a root or collection item can only be read when its
 * element name is registered. MapItem narrows serialization to ItemAttribute members and includes
 * non-public ones.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Web;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Collections.Generic;

namespace DRARITEC
{
  public class Map
  {
    /// <summary>
    /// Decides which fields and properties both Serialize and Deserialize consider.
    /// </summary>
    public BindingFlags BindingFlags = BindingFlags.Instance | BindingFlags.Public;
    /// <summary>
    /// When false, every member, value types included, is written as a child element.
    /// </summary>
    public bool UseAttributes = true;
    public string NameSpaceURI = "";

    public Map() { }

    public Map(BindingFlags binding_flags)
    {
      BindingFlags = binding_flags;
    }

    /// <summary>
    /// Skips members marked XmlIgnore. This filter applies only to writing; Deserialize still fills
    /// any member whose name matches.
    /// </summary>
    protected virtual FieldProperty[] GetFieldPropertyArrayToSerialize(Type type)
    {
      List<FieldProperty> list = new List<FieldProperty>();
      foreach (FieldProperty field in FieldProperty.GetFieldPropertyArray(type, BindingFlags))
        if (!field.MemberInfo.IsDefined(typeof(System.Xml.Serialization.XmlIgnoreAttribute), true))
          list.Add(field);
      return list.ToArray();
    }

    /// <summary>
    /// Types written as element text: string, DateTime, enums, primitives and every struct, since
    /// !IsClass also covers Guid, decimal and user structs.
    /// </summary>
    protected virtual bool IsXmlInLine(Type type)
    {
      return type == typeof(string) || type == typeof(DateTime) || type.IsEnum ||
        type.IsPrimitive || !type.IsClass;
    }

    /// <summary>
    /// Maps element names to types. Keys are case-sensitive, and registering the same name again
    /// replaces the earlier type.
    /// </summary>
    private static System.Collections.Hashtable registered_types;

    static Map()
    {
      registered_types = new System.Collections.Hashtable();
      // Lowercase "string" matches Serialize renaming "String" elements. int, short and byte are
      // keyed by their CLR names Int32, Int16 and Byte, which is how collection items of those
      // types are named.
      RegisterType(typeof(string), "string");
      RegisterType(typeof(int));
      RegisterType(typeof(short));
      RegisterType(typeof(byte));
      RegisterType(typeof(Guid), "guid");
    }

    /// <summary>
    /// Keys each type by its short Name and skips generated code. If two types share a short name,
    /// the one registered later wins.
    /// </summary>
    public static void RegisterAssembly(Assembly assembly)
    {
      foreach (Type type in assembly.GetTypes())
        if (type.GetCustomAttributes(typeof(System.CodeDom.Compiler.GeneratedCodeAttribute), false).Length == 0)
          registered_types[type.Name] = type;
    }

    public static void RegisterType(Type type, string type_name)
    {
      registered_types[type_name] = type;
    }

    public static void RegisterType(Type type)
    {
      RegisterType(type, type.Name);
    }

    public static Type GetRegisteredType(string name)
    {
        return registered_types[name] as Type;
    }

    /// <summary>
    /// Builds one element. Non-string collections get one child per item, named by the item's type.
    /// Inline types get text, Type objects get their assembly-qualified name, and other objects get
    /// their members. A null o throws, while null members are left out and so keep their
    /// constructor value when read back.
    /// </summary>
    public XmlNode Serialize(XmlDocument xml_doc, string name, object o, string format)
    {
      if (name == "String")
        name = "string";
      var result = xml_doc.CreateElement(name, NameSpaceURI);
      if (o == null)
        throw new ExceptionFmt("DRARITEC.Map.Serialize error: o cannot be null for element {0}", name);
      var type = o.GetType();
      if (o is System.Collections.IEnumerable && !(o is string))
      {
        foreach (var e in o as System.Collections.IEnumerable)
        {
          var e_type = e.GetType();
          // A nested int array inside a collection becomes ArrayOfInt32, the same naming
          // SerializeToXmlDocument uses for the root.
          var e_name = e_type.IsArray ? "ArrayOf" + e_type.GetElementType().Name : e_type.Name;
          result.AppendChild(Serialize(xml_doc, e_name, e, format));
        }
        return result;
      }
      if (IsXmlInLine(type))
      {
        // bool becomes lowercase "true"/"false", DateTime uses a round-trip format with its
        // offset, and char becomes its numeric code (for example 'A' → "65"), which Deserialize
        // parses back.
        if (type == typeof(bool))
          o = System.Xml.XmlConvert.ToString((bool)o);
        else if (type == typeof(DateTime))
          o = ((DateTime)o).ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz");
        else if (type == typeof(char))
          o = (int)(char)o;
        result.InnerText = (format != null) ? String.Format(format, o) : o.ToString();
        return result;
      }
      if (o is Type)
      {
        result.InnerText = (o as Type).AssemblyQualifiedName;
        return result;
      }
      foreach (var field in GetFieldPropertyArrayToSerialize(type))
      {
        try
        {
          var value = field.GetValue(o);
          if (value == null)
            continue;
          // A per-member format string comes only from a FieldAttribute and is applied with the
          // value as {0}.
          var attr_format = (field is FieldAttribute) ? ((field as FieldAttribute).Attr.Format) : null;
          // Strings are classes, so string members become child elements too. Only value-typed
          // members become attributes, and only while UseAttributes is on.
          if (field.FieldType.IsClass || !UseAttributes)
            result.AppendChild(Serialize(xml_doc, field.Name, value, attr_format));
          else
          {
            if (field.FieldType == typeof(bool))
              value = System.Xml.XmlConvert.ToString((bool)value);
            else if (field.FieldType == typeof(DateTime))
              value = ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz");
            var s = (attr_format == null) ? value.ToString() : String.Format(attr_format, value);
            result.Attributes.Append(xml_doc.CreateAttribute(field.Name)).Value = s;
          }
        }
        catch (Exception x)
        {
          throw new ExceptionFmt("Map.Serialize failed for {0}: {1}", field.Name, Log.GetExceptionMessage(x));
        }
      }
      return result;
    }

    public XmlDocument SerializeToXmlDocument(object o)
    {
      var xml_doc = new XmlDocument();
      var type = o.GetType();
      string name;
      if (type.IsArray)
        name = "ArrayOf" + type.GetElementType().Name;
      else
        name = type.Name;
      xml_doc.AppendChild(Serialize(xml_doc, name, o, null));
      return xml_doc;
    }

    /// <summary>
    /// Creates an instance of type, or of the type registered under the element's local name when
    /// type is null. It fills members from attributes and child elements, recursing for each child.
    /// A child whose name matches no member is treated as a collection item: it is stored by
    /// position in an array or added to an IList, and otherwise it throws.
    /// </summary>
    public object Deserialize(XmlNode node, Type type)
    {
      if (type == null)
        type = registered_types[node.LocalName] as Type;
      if (type == null)
        throw new ExceptionFmt("Deserialize error: type {0} not found", node.LocalName);
      if (node == null)
        return null;
      // For members typed object, an attribute whose name contains ":type" picks the concrete
      // type, with the value's prefix dropped ("xsd:int" → int). XML Schema byte is signed, hence
      // sbyte. Unknown names fall back to the registry.
      if (type == typeof(object))
        foreach (XmlAttribute attr in node.Attributes)
          if (attr.Name.Contains(":type"))
          {
            var xsi_type = attr.Value.ToString();
            xsi_type = xsi_type.Substring(xsi_type.IndexOf(':') + 1);
            if (xsi_type == "int") { type = typeof(int); break; }
            else if (xsi_type == "boolean") { type = typeof(bool); break; }
            else if (xsi_type == "long") { type = typeof(long); break; }
            else if (xsi_type == "short") { type = typeof(short); break; }
            else if (xsi_type == "long") { type = typeof(long); break; }
            else if (xsi_type == "byte") { type = typeof(sbyte); break; }
            else if (xsi_type == "float") { type = typeof(float); break; }
            else if (xsi_type == "double") { type = typeof(double); break; }
            else if (xsi_type == "unsignedLong") { type = typeof(UInt64); break; }
            else if (xsi_type == "unsignedInt") { type = typeof(UInt32); break; }
            else if (xsi_type == "unsignedShort") { type = typeof(UInt16); break; }
            else if (xsi_type == "unsignedByte") { type = typeof(byte); break; }
            else
            {
              type = GetRegisteredType(xsi_type);
              if (type != null)
                break;
              throw new ExceptionFmt("Unsupported xsi_type for unclassified System.Object: {0}", xsi_type);
            }
          }
      // Reads back the numeric code that Serialize writes for a char.
      if (type == typeof(char))
        return (char)int.Parse(node.InnerText);
      if (IsXmlInLine(type))
        return DRARITEC.Utils.ChangeType(node.InnerText, type);
      if (type == typeof(Type))
        return Type.GetType(node.InnerText, true);
      object o;
      try
      {
        // Arrays get one slot per child node, so the child count fixes the length.
        if (type.IsArray)
          o = Activator.CreateInstance(type, node.ChildNodes.Count);
        else
          o = System.Activator.CreateInstance(type);
      }
      catch (Exception x)
      {
        throw new ExceptionFmt("Error creating class {0}: {1}", type.Name, x);
      }
      foreach (XmlAttribute attr in node.Attributes)
      {
        // Namespace declarations are skipped, and other attributes with no matching member are
        // silently ignored.
        if (attr.Name == "xmlns:xsi" || attr.Name == "xmlns:xsd")
          continue;
        FieldProperty field;
        try { field = new FieldProperty(type, attr.Name, BindingFlags); }
        catch (MissingFieldException) { continue; }
        try { field.SetValueAutoConvert(o, attr.Value); }
        catch (Exception x)
        {
          throw new ExceptionFmt("Unable to convert attribute {0} with value {1}: {2}", attr.Name, attr.Value, x);
        }
      }
      int array_index = 0;
      foreach (XmlNode child_node in node.ChildNodes)
      {
        FieldProperty field = null;
        try
        {
          // Byte and Int32 elements never bind to a member. They always take the collection-item
          // path and are read through their registered types.
          if (child_node.LocalName == "Byte" || child_node.LocalName == "Int32")
            throw new MissingFieldException();
          field = new FieldProperty(type, child_node.LocalName, BindingFlags);
        }
        catch (MissingFieldException)
        {
        }
        if (field != null)
        {
          object child_object = Deserialize(child_node, field.FieldType);
          field.SetValue(o, child_object);
        }
        else
        {
          // With no member to bind to, the element name alone, looked up in the registry, decides
          // the item's type.
          object child_object = Deserialize(child_node, null);
          if (type.IsArray)
            (o as Array).SetValue(child_object, array_index++);
          else if (o is System.Collections.IList)
            (o as System.Collections.IList).Add(child_object);
          else
            throw new ExceptionFmt("No such field: {0}", child_node.LocalName);
        }
      }
      return o;
    }

    public object DeserializeFromXmlDocument(XmlDocument xml_doc)
    {
      return Deserialize(xml_doc.DocumentElement, null);
    }

    /// <summary>
    /// Produces indented XML. On failure, the exception includes whatever XML had been written so
    /// far.
    /// </summary>
    public string Serialize(object o)
    {
      using (StringWriter string_writer = new StringWriter())
      {
        try
        {
          XmlWriterSettings settings = new XmlWriterSettings();
          settings.NewLineOnAttributes = false;
          settings.Indent = true;
          XmlWriter xml_writer = XmlWriter.Create(string_writer, settings);
          try
          {
            XmlDocument xml_doc = SerializeToXmlDocument(o);
            xml_doc.Save(xml_writer);
          }
          finally
          {
            xml_writer.Flush();
            xml_writer.Close();
            string_writer.Flush();
          }
          return string_writer.ToString();
        }
        catch (Exception e)
        {
          throw new ExceptionFmt("Serialize failed: {0}, current xml = {1}", e, string_writer.ToString());
        }
      }
    }

    /// <summary>
    /// The root element's name must be registered, because the top-level type comes only from the
    /// registry.
    /// </summary>
    public object Deserialize(string xml)
    {
      XmlDocument xml_doc = new XmlDocument();
      xml_doc.LoadXml(xml);
      return DeserializeFromXmlDocument(xml_doc);
    }
  }

  /// <summary>
  /// Writes only ItemAttribute-marked members, including non-public ones. Reading uses the wider
  /// binding flags, so any matching public or non-public member name is filled.
  /// </summary>
  public class MapItem : Map
  {
    public MapItem() : base(BindingFlags.Instance |BindingFlags.Public |BindingFlags.NonPublic) { }

    protected override FieldProperty[] GetFieldPropertyArrayToSerialize(Type type)
    {
      return ItemAttribute.GetFieldAttributes<ItemAttribute>(type);
    }
  }
}
