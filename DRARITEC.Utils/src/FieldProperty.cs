/*
 * Reads and writes a member that may be a field or a property through one set of calls. Each
 * instance holds at most one of its two infos, and every accessor takes the field path when
 * field_info is set and the property path otherwise. Instances come from a name lookup, from
 * listing a type's members, or from FieldAttribute.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace DRARITEC
{
	/// <summary>
	/// A field or a property of a type, read and written the same way.
	/// </summary>
	public class FieldProperty
	{
		private FieldInfo field_info;
		private PropertyInfo property_info;

		/// <summary>
		/// Expects a FieldInfo or a PropertyInfo; any other kind of member leaves both infos null.
		/// </summary>
		protected FieldProperty(MemberInfo member_info)
		{
			field_info = member_info as FieldInfo;
			property_info = member_info as PropertyInfo;
		}

		/// <summary>
		/// The field is tried first, so a field wins over a property of the same name.
		/// </summary>
		public FieldProperty(Type type, string name, BindingFlags binding_flags)
			: this((MemberInfo)type.GetField(name, binding_flags) ?? type.GetProperty(name, binding_flags))
		{
			if (field_info == null && property_info == null)
			{
				throw new MissingFieldException(type.Name, name);
			}
		}

		/// <summary>
		/// Only a missing member becomes null; any other exception from the lookup passes through.
		/// </summary>
		public static FieldProperty GetFieldProperty(Type type, string name, BindingFlags binding_flags)
		{
			try
			{
				return new FieldProperty(type, name, binding_flags);
			}
			catch (MissingFieldException)
			{
				return null;
			}
		}

		/// <summary>
		/// Fields come first, then only the properties that are readable, writable and not indexed,
		/// so every entry supports both GetValue and SetValue.
		/// </summary>
		public static FieldProperty[] GetFieldPropertyArray(Type type, BindingFlags binding_flags)
		{
			List<FieldProperty> list = new List<FieldProperty>();
			foreach (FieldInfo field in type.GetFields(binding_flags))
			{
				list.Add(new FieldProperty(field));
			}
			foreach (PropertyInfo property in type.GetProperties(binding_flags))
			{
				if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
				{
					list.Add(new FieldProperty(property));
				}
			}
			return list.ToArray();
		}

		public MemberInfo MemberInfo
		{
			get { return (MemberInfo)field_info ?? property_info; }
		}

		public Type FieldType
		{
			get { return (field_info != null) ? field_info.FieldType : property_info.PropertyType; }
		}

		public string Name
		{
			get { return MemberInfo.Name; }
		}

		public object GetValue(object o)
		{
			return (field_info != null) ? field_info.GetValue(o) : property_info.GetValue(o, null);
		}

		public void SetValue(object o, object value)
		{
			if (field_info != null)
			{
				field_info.SetValue(o, value);
			}
			else
			{
				property_info.SetValue(o, value, null);
			}
		}

		public void SetValueAutoConvert(object o, string value)
		{
			SetValue(o, Utils.ChangeType(value, FieldType));
		}
	}

	/// <summary>
	/// A field or a property together with the ItemAttribute it carries.
	/// </summary>
	public class FieldAttribute : FieldProperty
	{
		public ItemAttribute Attr;

		public FieldAttribute(MemberInfo member_info, ItemAttribute attr)
			: base(member_info)
		{
			Attr = attr;
		}
	}
}
