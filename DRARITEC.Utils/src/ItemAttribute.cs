using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DRARITEC
{
	/// <summary>
	/// Marks a field or a property as an item of a mapping (raw data, xml).
	/// </summary>
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
	public class ItemAttribute : Attribute
	{
		public string Format;

		private const BindingFlags binding_flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		/// <summary>
		/// Returns the fields and properties of the type that carry an attribute of type T, in index order.
		/// </summary>
		public static FieldAttribute[] GetFieldAttributes<T>(Type type) where T : ItemAttribute
		{
			List<FieldAttribute> list = new List<FieldAttribute>();
			foreach (MemberInfo member in type.GetFields(binding_flags).Cast<MemberInfo>().Concat(type.GetProperties(binding_flags)))
			{
				T attr = (T)member.GetCustomAttributes(typeof(T), true).FirstOrDefault();
				if (attr != null)
				{
					list.Add(new FieldAttribute(member, attr));
				}
			}
			FieldAttribute[] result = list.OrderBy(fa => (fa.Attr is IndexAttribute) ? (fa.Attr as IndexAttribute).Index : 0).ToArray();
			for (int index = 0; index < result.Length; index++)
			{
				result[index].Attr.CheckConsistency(type, result[index], index);
			}
			return result;
		}

		internal virtual void CheckConsistency(Type base_class, FieldAttribute fa, int index)
		{
		}

		/// <summary>
		/// Returns the value of the named field or property of the object, null when there is none.
		/// </summary>
		public static object GetFieldOrPropertyValue(object o, string name)
		{
			FieldProperty fp = FieldProperty.GetFieldProperty(o.GetType(), name, binding_flags | BindingFlags.FlattenHierarchy);
			return (fp == null) ? null : fp.GetValue(o);
		}
	}

	/// <summary>
	/// An item with its position in the mapping.
	/// </summary>
	public class IndexAttribute : ItemAttribute
	{
		public int Index;

		public IndexAttribute(int index)
		{
			Index = index;
		}
	}

	/// <summary>
	/// A value attached to an enumeration member.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class ValueAttribute : Attribute
	{
		public object Obj;

		public delegate int Match<T>(T a, T b);

		public ValueAttribute(object obj)
		{
			Obj = obj;
		}
	}
}
