using System;
using System.Reflection;
using System.Xml.Serialization;
using System.Web;

namespace DRARITEC
{
    // Maps an indexed attribute to FMS raw data.
  public class MapAttribute : IndexAttribute
  {
    protected MapType map_type;
    protected double offset;
    protected double scale = 1.0;
    protected int num_bits;
    protected int array_size = 1; // by default, no array
    protected string array_size_member;
    protected bool array_size_must_match = true;
    protected bool optional;
    protected string condition_member;
    private Endianness endianness = Endianness.BigEndian;
    protected int version_lo;
    protected int version_hi;
    public bool Ignore;
    protected MapTransferMode transfer_mode;
    
    /// <summary>
    /// Default transfer mode and big-endian byte order apply unless set; array_size starts at 1 so
    /// a plain field is mapped as a one-element run.
    /// </summary>
    public MapAttribute(int index, MapType map_type)
      : base(index)
    {
      this.map_type = map_type;
    }
    /// <summary>
    /// Endianness is honoured by the 16, 24 and 32 bit integer types only; float32 is always
    /// written and read most significant byte first.
    /// </summary>
    public MapAttribute(int index, MapType map_type, Endianness endianness)
      : this(index, map_type)
    {
      this.endianness = endianness;
    }

    // type of data stored in raw file
    public MapType MapType
    {
      get { return map_type; }
      set { map_type = value; }
    }
    // scale = [destination] value * scale + offset
    public double Scale
    {
      get { return scale; }
      set { scale = value; }
    }
    // offset = [raw] value * scale + offset
    public double Offset
    {
      get { return offset; }
      set { offset = value; }
    }
    // indicated number of bits occupied in raw data (used if MapType == bitfield)
    public int NumBits
    {
      get { return num_bits; }
      set { num_bits = value; }
    }
    // if this field is an array, indicates its size
    public int ArraySize
    {
      get { return array_size; }
      set { array_size = value; }
    }
    // name of local attribute in parent object that contains array size.
    // overrides ArraySize
    public string ArraySizeMember
    {
      get { return array_size_member; }
      set { array_size_member = value; }
    }
    // if true, field is optional
    public bool Optional
    {
      get { return optional; }
      set { optional = value; }
    }
    // only valid if an array. defaults to true
    public bool ArraySizeMustMatch
    {
      get { return array_size_must_match; }
      set { array_size_must_match = value; }
    }
    // Field is only present if boolean field or property of that name is present in parent. Do not look at base classes.
    public string ConditionMember
    {
      get { return condition_member; }
      set { condition_member = value; }
    }
    public Endianness Endianness
    {
      get { return endianness; }
      set { endianness = value; }
    }
    // field is only present if parent version number is >= version_lo
    public int VersionLo
    {
      get { return version_lo; }
      set { version_lo = value; }
    }
    // field is only present if parent version number is <= version_hi
    public int VersionHi
    {
      get { return version_hi; }
      set { version_hi = value; }
    }
    public MapTransferMode TransferMode
    {
      get { return transfer_mode; }
      set { transfer_mode = value; }
    }

    /// <summary>
    /// The member named by ArraySizeMember must hold a boxed int: the unboxing cast throws for any
    /// other type, including short or long, and for null.
    /// </summary>
    internal int GetArraySize(object o)
    {
      if (array_size_member == null)
      {
        return array_size;
      }
      else
      {
        object value = GetFieldOrPropertyValue(o, array_size_member);
        return (int)value;
      }
    }

    // For debugging
    public int force_size = -1;
    // For debugging
    public int ForceSize
    {
      get { return force_size; }
      set { force_size = value; }
    }

    // Returns true if field is valid (i.e has desired member and version requirement)
    internal bool IsFieldPresent(object o)
    {
      // A null object counts as present so that size queries on a type alone (RawSize(type, null))
      // include every field whatever its condition or version.
      if (o == null) { return true; }
      if (ConditionMember != null)
      {
        MemberInfo mi = GetConditionMemberInfo(o.GetType());
        bool condition = true;
        // A condition method is invoked with no arguments, so it must take none; its result goes
        // through Convert.ToBoolean, whereas fields and properties must already be bool.
        if (mi is MethodInfo)
        {
          condition = Convert.ToBoolean((mi as MethodInfo).Invoke(o, null));
        }
        else if (mi is FieldInfo)
        {
          condition = (bool)(mi as FieldInfo).GetValue(o);
        }
        else if (mi is PropertyInfo)
        {
          condition = (bool)(mi as PropertyInfo).GetValue(o, null);
        }

        if (!condition) return false;
      }
      // Zero in either bound means no limit on that side, so a field limited to version 0 can't be
      // expressed. Example: VersionLo 3, VersionHi 5 keeps the field for versions 3, 4 and 5.
      if (version_lo > 0 || version_hi > 0)
      {
        int version = GetVersion(o);
        if (version_lo > 0 && version < version_lo) return false;
        if (version_hi > 0 && version > version_hi) return false;
      }
      return true;
    }

    /// <summary>
    /// The Version member must be a boxed int; any other type makes the unboxing cast throw.
    /// </summary>
    int GetVersion(object o)
    {
      object version_object = GetFieldOrPropertyValue(o, "Version");
      if (version_object == null)
      {
        throw new ExceptionFmt("A version_lo or version_hi attribute is specified but the object does not contain any version property or field (class = {0})", o.GetType().Name);
      }
      return (int)version_object;
    }

    /// <summary>
    /// Methods are looked up before fields and properties, so a method wins over a field or
    /// property of the same name.
    /// </summary>
    MemberInfo GetConditionMemberInfo(Type type)
    {
      MemberInfo mi;
      mi = type.GetMethod(condition_member, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
      if (mi == null)
      {
        FieldProperty fp = FieldProperty.GetFieldProperty(type, condition_member, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy);
        if (fp != null)
        {
          mi = fp.MemberInfo;
          if (fp.FieldType != typeof(bool))
          {
            throw new ExceptionFmt("Condition field or property for {0}.{1} is not boolean", type.Name, condition_member);
          }
        }
      }
      if (mi == null)
      {
        throw new ExceptionFmt("MapAttribute: Object class {0} is missing boolean method or member {1}", type.Name, condition_member);
      }
      return mi;
    }
    /// <summary>
    /// Public fields pass without checks; any other member must carry a renaming exclusion, because
    /// the condition, version and array size members are found by name at run time.
    /// </summary>
    void CheckObfuscationAttribute(MemberInfo mi, Type base_class)
    {
      if (mi is FieldInfo && (mi as FieldInfo).IsPublic) return;
      foreach (ObfuscationAttribute oa in mi.GetCustomAttributes(typeof(ObfuscationAttribute), true))
      {
        if (oa.Feature == "renaming" && oa.Exclude) return;
      }
      throw new ExceptionFmt("MapAttribute check failed: Object class {0} does not define the Obfuscation attribute for {1}", base_class.FullName, mi.Name);
    }
    /// <summary>
    /// Runs the name lookups once ahead of use so that a missing or non-boolean member shows up
    /// here rather than in the middle of a conversion.
    /// </summary>
    internal override void CheckConsistency(Type base_class, FieldAttribute fa, int index)
    {
      base.CheckConsistency(base_class, fa, index);
      bool use_obfuscation = (Attribute.GetCustomAttributes(Assembly.GetAssembly(base_class), typeof(ObfuscationAttribute))).Length > 0;
      
      if (ConditionMember != null)
      {
        // check that member exists
        MemberInfo mi = GetConditionMemberInfo(base_class);
        if (use_obfuscation) CheckObfuscationAttribute(mi, base_class);
      }
      if ((version_lo > 0 || version_hi > 0))
      {
        // Unlike the runtime lookup, this check uses no FlattenHierarchy flag and leaves out
        // static members.
        FieldProperty fpv = new FieldProperty(base_class, "Version", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (use_obfuscation) CheckObfuscationAttribute(fpv.MemberInfo, base_class);
      }
      if (array_size_member != null)
      {
        FieldProperty fp = new FieldProperty(base_class, array_size_member, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (use_obfuscation) CheckObfuscationAttribute(fp.MemberInfo, base_class);
      }
    }
  }
}
