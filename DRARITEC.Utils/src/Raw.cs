/*
 * Converts objects whose members carry a MapAttribute to and from packed byte buffers, and
 * computes how many bytes such an object takes. Every path takes the field list from
 * ItemAttribute.GetFieldAttributes<MapAttribute> and walks it in that order, skipping fields whose
 * IsFieldPresent check fails against the parent object. The size code (GetFieldBitSize and the
 * RawSize overloads) lets ObjectToRaw allocate its buffer up front and lets RawToObject slice the
 * bytes that belong to nested structures. Both directions keep a byte cursor and a bit cursor, so
 * consecutive bitfields share one byte, and both recurse into nested class members for
 * MapType.structure. The params overloads chain several objects through one concatenated buffer.
 */
using System;
using System.Text;
using System.Reflection;
using System.Web;
using System.Xml.Serialization;

namespace DRARITEC
{
  // Handles the mapping of RAW fields
  public class Raw
  {
        // Gets total bit size of field bases on MapAttribute information and object size (for arrays)
        internal static int GetFieldBitSize(FieldAttribute fa, object o)
        {
            int array_size;
            MapAttribute ma = fa.Attr as MapAttribute;
            // With no parent object the declared ArraySize is used, because an ArraySizeMember can
            // only be read from an instance. Otherwise GetArraySize reads the named member's value
            // from o.
            if (o == null)
            {
                array_size = ma.ArraySize;
            }
            else
            {
                array_size = ma.GetArraySize(o);
            }
            // A ForceSize of 0 or more replaces the computed size and is counted in bytes. For
            // example, ForceSize 6 gives 48 bits whatever the type or array length.
            if (ma.ForceSize >= 0)
            {
                return ma.ForceSize * 8;
            }
            switch (ma.MapType)
            {
                // Fixed-width integer types are multiplied by the array size. A uint16 array of 5
                // gives 80 bits, and a scalar uses the default ArraySize of 1.
                case MapType.uint8:
                case MapType.sint8:
                case MapType.char8:
                    return 8 * array_size;
                case MapType.uint16:
                case MapType.sint16:
                    return 16 * array_size;
                case MapType.uint24:
                    return 24 * array_size;
                case MapType.uint32:
                case MapType.sint32:
                    return 32 * array_size;
                // A bitfield adds only NumBits. Adjacent bitfields of 3 and 5 bits add up to 8
                // bits, which RawSize rounds to a single byte.
                case MapType.bitfield:
                    return ma.NumBits;
                case MapType.float32:
                    return 32;
                case MapType.structure:
                    // With a parent object, the actual nested value is measured, so a child whose
                    // layout depends on its own contents adds its real byte count. Without one,
                    // the declared member type's default layout is used.
                    if (o != null)
                    {
                        Object val = fa.GetValue(o);
                        if (val == null)
                        {
                            Log.Debug("GetFieldBitSize: MapType.structure field is null, assuming default size");
                            // A null nested value is sized from its declared type. ObjectToRaw
                            // skips the same number of bytes for it, so the two stay in step.
                            return 8 * RawSize(fa.FieldType, null);
                        }
                        int size = 0;
                        // For an array of nested objects, the RawSize of each element is summed. A
                        // null element throws, because there is no instance to measure.
                        if (val.GetType().IsArray)
                        {
                            foreach (Object o2 in (val as Object[]))
                            {
                                if (o2 == null)
                                {
                                    throw new ExceptionFmt("Map error: an element of array {0} is null", fa.Name);
                                }
                                size += RawSize(o2);
                            }
                        }
                        else
                        {
                            size = RawSize(val);
                        }
                        if (!val.GetType().IsClass)
                        {
                            throw new System.Exception("MapType.structure fields must be classes");
                        }
                        // RawSize returns bytes, so the result is multiplied back into bits.
                        return 8 * size;
                    }
                    else
                    {
                        return 8 * RawSize(fa.FieldType, null);
                    }
                // Each string takes its character count plus one terminator byte, so "AB" gives 3
                // bytes, or 24 bits. Arrays sum their elements, and a null element costs just its
                // terminator byte.
                case MapType.null_terminated_string:
                    Object val2 = fa.GetValue(o);
                    // A null value takes the terminator byte alone.
                    if (val2 == null) return 8;
                    int size2 = 0;
                    if (val2.GetType().IsArray)
                    {
                        foreach (Object o3 in (val2 as Object[]))
                        {
                            if (o3 != null)
                            {
                                size2 += o3.ToString().Length + 1;
                            }
                            else
                            {
                                size2 += 1;
                            }
                        }
                    }
                    else
                    {
                        size2 = val2.ToString().Length + 1;
                    }
                    return 8 * size2;
                default:
                    // Map types not listed here add no bits.
                    return 0;
            }
        }

        // Returns the raw size (in bytes) of a field list
        public static int RawSize(FieldAttribute[] field_attributes, object o)
        {
            // Sums the bits of every present, non-ignored field and rounds up to whole bytes: 13
            // bits gives (13 + 7) / 8 = 2 bytes. When o is null, IsFieldPresent reports every
            // field as present and each size falls back to its declared default.
            int bit_size = 0;
            foreach (FieldAttribute fa in field_attributes)
            {
                if ((fa.Attr as MapAttribute).IsFieldPresent(o) && !(fa.Attr as MapAttribute).Ignore)
                {
                    bit_size += GetFieldBitSize(fa, o);
                }
            }
            return (bit_size + 7) / 8;
        }

        // Returns the raw size (in bytes) of an object
        public static int RawSize(Type t, object o)
        {
            // Gets the mapped field list for t. Passing a null o gives the default layout of the
            // type.
            return RawSize(ItemAttribute.GetFieldAttributes<MapAttribute>(t), o);
        }
        // Returns the raw size (in bytes) of an object
        public static int RawSize(object o)
        {
            // For an array, every element is assumed to be as large as the first one, so the total
            // is the length times the first element's size. An empty array is 0 bytes. o must not
            // be null, since GetType is called on it.
            if (o.GetType().IsArray)
            {
                Array array_o = o as Array;
                if (array_o.Length == 0) return 0;
                o = array_o.GetValue(0);
                return array_o.Length * RawSize(o.GetType(), o);
            }
            else
            {
                return RawSize(o.GetType(), o);
            }
        }

        // Float to raw
        unsafe private static void FloatToRaw(float val, ref byte[] raw, ref int raw_pos)
        {
            // Reinterprets the float's IEEE 754 bit pattern as a uint without any numeric
            // conversion. The pattern is written through the big-endian overload, so float32
            // fields do not use the attribute's Endianness.
            UInt32ToRaw(*((uint*)&val), ref raw, ref raw_pos);
        }

        // Raw to float
        unsafe private static float RawToFloat(ref byte[] raw, ref int raw_pos)
        {
            // Reads four big-endian bytes, advances raw_pos by 4, and reinterprets the bits as a
            // float.
            uint i = RawToUint32(ref raw, ref raw_pos);
            return *((float*)&i);
        }

        // Converts a UInt32 to raw (assumed MSB first)
        private static void UInt32ToRaw(UInt32 val, ref byte[] raw, ref int raw_pos)
        {
            UInt32ToRaw(val, ref raw, ref raw_pos, Endianness.BigEndian);
        }

        // Converts a UInt32 to raw (MSB first or LSB first)
        private static void UInt32ToRaw(UInt32 val, ref byte[] raw, ref int raw_pos, Endianness endianness)
        {
            // Writes four bytes at raw_pos and advances it by 4. For example, 0x11223344 is
            // written as 11 22 33 44 big-endian or as 44 33 22 11 little-endian. The caller must
            // leave room for all four bytes.
            if (endianness == Endianness.BigEndian)
            {
                raw[raw_pos++] = (byte)(val >> 24);
                raw[raw_pos++] = (byte)(val >> 16);
                raw[raw_pos++] = (byte)(val >> 8);
                raw[raw_pos++] = (byte)val;
            }
            else
            {
                raw[raw_pos++] = (byte)val;
                raw[raw_pos++] = (byte)(val >> 8);
                raw[raw_pos++] = (byte)(val >> 16);
                raw[raw_pos++] = (byte)(val >> 24);
            }
        }

  
        // Converts a UInt32 from raw (assumed MSB first)
        private static uint RawToUint32(ref byte[] raw, ref int raw_pos)
        {
            return RawToUint32(ref raw, ref raw_pos, Endianness.BigEndian);
        }

        // Converts a UInt32 from raw (as per specified Endianness)
        private static uint RawToUint32(ref byte[] raw, ref int raw_pos, Endianness endianness)
        {
            uint val;
            if (endianness == Endianness.BigEndian)
            {
                // Builds the value without moving raw_pos; the cursor advances by 4 once, after
                // either branch.
                val = (uint)raw[raw_pos] << 24 | (uint)raw[raw_pos + 1] << 16 | (uint)raw[raw_pos + 2] << 8 | (uint)raw[raw_pos + 3];
            }
            else
            {
                val = (uint)raw[raw_pos + 3] << 24 | (uint)raw[raw_pos + 2] << 16 | (uint)raw[raw_pos + 1] << 8 | (uint)raw[raw_pos];
            }
            raw_pos += 4;
            return val;
        }

        // Gets string from OEM850 encoded bytes
        public static string OEMToString(byte[] raw)
        {
            // Decodes with code page 850. The returned string always has raw.Length characters,
            // since this single-byte code page gives one char per byte. Empty input returns at
            // once, without loading the encoding.
            int length = raw.Length;
            if (length == 0) return string.Empty;
            int bytesUsed;
            int charsUsed;
            bool completed;
            char[] chars = new char[length];
            Encoding.GetEncoding("ibm850").GetDecoder().Convert(raw, 0, length, chars, 0, length, true, out bytesUsed, out charsUsed, out completed);
            return new string(chars, 0, length);
        }
 
        // Gets OEM850 bytes encoding from string
        public static byte[] StringToOEM(string str, bool include_null_char)
        {
            char[] chars = str.ToCharArray();
            // When include_null_char is set, the buffer gets one extra byte that is left at zero
            // and acts as the terminator. For example, "AB" becomes three bytes, the last one 0.
            byte[] bytes = new byte[chars.Length + (include_null_char ? 1 : 0)];
            int bytesUsed;
            int charsUsed;
            bool completed;
            Encoding.GetEncoding("ibm850").GetEncoder().Convert(chars, 0, chars.Length, bytes, 0, chars.Length, true, out charsUsed, out bytesUsed, out completed);
            return bytes;
        }
  
        // Maps an object to raw data
        public static byte[] ObjectToRaw(object o)
        {
            // The buffer is sized once by RawSize over the same field list and object. Every
            // layout decision below must match GetFieldBitSize, otherwise the writes will not fit
            // the allocated length.
            FieldAttribute[] field_attributes = ItemAttribute.GetFieldAttributes<MapAttribute>(o.GetType());
            byte[] raw = new byte[RawSize(field_attributes, o)];

            // raw_pos counts whole bytes, and bit_pos counts the bits of raw[raw_pos] already
            // taken by bitfields. Byte-aligned types reset bit_pos to 0 after writing.
            int raw_pos = 0;  // byte position
            int bit_pos = 0;  // bit position within byte
            foreach (FieldAttribute fa in field_attributes)
            {
                MapAttribute map_attr = fa.Attr as MapAttribute;
                try
                {
                    // Absent and ignored fields write nothing, in the same way that RawSize leaves
                    // them out of the total.
                    if (!map_attr.IsFieldPresent(o) || map_attr.Ignore)
                    {
                        continue;
                    }

                    object val = fa.GetValue(o);
                    // A null value in a value-type member is written as 0, a null string as an
                    // empty one.
                    if (val == null && fa.FieldType.IsValueType)
                    {
                        val = 0;
                    }
                    else if (val == null && fa.FieldType == typeof(string))
                    {
                        val = "";
                    }

                    // Saved so that ForceSize can place the cursor relative to the start of this
                    // field.
                    int start_raw_pos = raw_pos;
                    // Push array values into an array
                    int array_size = map_attr.GetArraySize(o);
                    Array val_array;
                    // An array value must have array_size elements unless ArraySizeMustMatch is
                    // false. In that case it is cut short or padded; a 3-element int array with
                    // size 5 becomes [a, b, c, 0, 0].
                    if (val != null && val.GetType().IsArray)
                    {
                        val_array = (Array)val;
                        int count = val_array.Length;
                        // Resize destination if the array does not match the defined size
                        if (count != array_size)
                        {
                            // Fail if array_size_must_match is set
                            if (map_attr.ArraySizeMustMatch)
                            {
                                throw new Exception("Array source does not match destination size");
                            }
                            // Copy into destination array, padding with default values
                            Type array_el_type = val_array.GetType().GetElementType();
                            Array dest_array = Array.CreateInstance(array_el_type, array_size);
                            Array.Copy(val_array, dest_array, Math.Min(count, array_size));
                            if (count < array_size)
                            {
                                // Padding uses null for class element types and zero, converted to
                                // the element type, for value types.
                                object default_val = val_array.GetType().GetElementType().IsClass ? null : Convert.ChangeType(0, array_el_type);
                                for (int i = count; i < array_size; i++)
                                {
                                    dest_array.SetValue(default_val, i);
                                }
                            }
                            // Now map the destination array
                            val_array = dest_array;
                        }
                    }
                    else
                    {
                        // A scalar is wrapped in a one-element array, so one loop handles both
                        // scalars and arrays.
                        val_array = new object[] { val };
                    }
                    for (int aindex = 0; aindex < val_array.Length; aindex++)
                    {
                        object sval = val_array.GetValue(aindex);
                        // Applies the inverse of the read-side transform: stored = (value -
                        // Offset) / Scale. With Scale 0.5 and Offset 10, the value 25 is stored as
                        // 30. The result is a double, which the Convert calls below round to the
                        // target integer type.
                        if (map_attr.Offset != 0 || map_attr.Scale != 1)
                        {
                            sval = (Convert.ToDouble(sval) - map_attr.Offset) / map_attr.Scale;
                        }
                        switch (map_attr.MapType)
                        {
                            case MapType.uint8:
                                // Convert.ToByte throws OverflowException for values outside
                                // 0..255 rather than wrapping them.
                                raw[raw_pos++] = Convert.ToByte(sval);
                                bit_pos = 0;
                                break;
                            case MapType.char8:
                                // A string written as char8 is copied as OEM bytes, and the cursor
                                // then advances by the full array_size, so a shorter string is
                                // left zero-padded. With size 8, "AB" fills bytes 1 and 2, and the
                                // remaining six stay 0. A non-string value writes a single byte.
                                if (sval.GetType() == typeof(string))
                                {
                                    string str = sval as string;
                                    if ((sval as string).Length > array_size)
                                    {
                                        throw new Exception("RAW.ObjectToRaw: String source is too large");
                                    }
                                    byte[] bytes = StringToOEM(str, false);
                                    Array.Copy(bytes, 0, raw, raw_pos, bytes.Length);
                                    raw_pos += array_size;
                                }
                                else
                                {
                                    raw[raw_pos++] = Convert.ToByte(sval);
                                }
                                bit_pos = 0;
                                break;
                            case MapType.sint8:
                                // Stored as two's complement, so -1 becomes 0xFF.
                                raw[raw_pos++] = (byte)Convert.ToSByte(sval);
                                bit_pos = 0;
                                break;
                            case MapType.uint16:
                                {
                                    ushort int16 = Convert.ToUInt16(sval);  // we need to store a copy because of endianness
                                    // Big-endian puts the high byte first: 0x1234 is written 12
                                    // 34, and little-endian writes 34 12.
                                    if (map_attr.Endianness == Endianness.BigEndian)
                                    {
                                        raw[raw_pos++] = (byte)(int16 >> 8);
                                        raw[raw_pos++] = (byte)int16;
                                    }
                                    else
                                    {
                                        raw[raw_pos++] = (byte)(int16);
                                        raw[raw_pos++] = (byte)(int16 >> 8);
                                    }
                                    bit_pos = 0;
                                }
                                break;
                            case MapType.sint16:
                                {
                                    // The signed value is reinterpreted as a ushort so that the
                                    // shifts give two's-complement bytes. For example, -2 becomes
                                    // FF FE big-endian.
                                    ushort int16 = (ushort)Convert.ToInt16(sval);  // we need to store a copy because of endianness
                                    if (map_attr.Endianness == Endianness.BigEndian)
                                    {
                                        raw[raw_pos++] = (byte)(int16 >> 8);
                                        raw[raw_pos++] = (byte)int16;
                                    }
                                    else
                                    {
                                        raw[raw_pos++] = (byte)(int16);
                                        raw[raw_pos++] = (byte)(int16 >> 8);
                                    }
                                    bit_pos = 0;
                                }
                                break;
                            case MapType.uint24:
                                {
                                    // Only the low 24 bits are written, because the byte casts
                                    // drop anything above 0xFFFFFF.
                                    uint uint24 = Convert.ToUInt32(sval);  // we need to store a copy because of endianness
                                    if (map_attr.Endianness == Endianness.BigEndian)
                                    {
                                        raw[raw_pos++] = (byte)(uint24 >> 16);
                                        raw[raw_pos++] = (byte)(uint24 >> 8);
                                        raw[raw_pos++] = (byte)uint24;
                                    }
                                    else
                                    {
                                        raw[raw_pos++] = (byte)(uint24);
                                        raw[raw_pos++] = (byte)(uint24 >> 8);
                                        raw[raw_pos++] = (byte)(uint24 >> 16);
                                    }
                                    bit_pos = 0;
                                }
                                break;
                            case MapType.uint32:
                                UInt32ToRaw(Convert.ToUInt32(sval), ref raw, ref raw_pos, map_attr.Endianness);
                                bit_pos = 0;
                                break;
                            case MapType.sint32:
                                // The int is reinterpreted as unsigned before writing, so -1
                                // writes FF FF FF FF.
                                UInt32ToRaw((UInt32)Convert.ToInt32(sval), ref raw, ref raw_pos, map_attr.Endianness);
                                bit_pos = 0;
                                break;
                            case MapType.bitfield:
                                if (map_attr.NumBits == 0)
                                {
                                    throw new Exception("NumBit must be specified for MapAttribute when using MapType.Bitfield");
                                }
                                // Masks the value to NumBits bits and places it just after the
                                // bits already used, filling from the most significant bit down.
                                // With bit_pos 0 and NumBits 3, the value 5 becomes 5 << 5 = 0xA0.
                                // The OR relies on the freshly allocated buffer starting at zero.
                                raw[raw_pos] |= (byte)((Convert.ToByte(sval) & (0xff >> (8 - map_attr.NumBits))) << (8 - bit_pos - map_attr.NumBits));
                                bit_pos += map_attr.NumBits;
                                // Once the used bits reach 8, the cursor moves to the next byte.
                                // For example, bit_pos 3 plus a 5-bit field gives 8, so raw_pos
                                // advances by 1 and bit_pos returns to 0.
                                raw_pos += bit_pos / 8;
                                bit_pos %= 8;
                                break;
                            case MapType.float32:
                                FloatToRaw((float)Convert.ToDouble(sval), ref raw, ref raw_pos);
                                break;
                            case MapType.structure:
                                // A null nested object writes nothing, leaving the bytes of its
                                // default size zero.
                                if (sval != null) // we do not treat null (e.g. empty packet fields) as errors
                                {
                                    if (!sval.GetType().IsClass)
                                    {
                                        throw new System.Exception("MapType.structure fields must be classes");
                                    }
                                    // The nested object is serialized recursively with its own
                                    // field list and copied in place. Its length must equal what
                                    // GetFieldBitSize counted for this member.
                                    byte[] buf = ObjectToRaw(sval);
                                    Array.Copy(buf, 0, raw, raw_pos, buf.Length);
                                    raw_pos += buf.Length;
                                }
                                else
                                {
                                    raw_pos += RawSize(fa.FieldType, null);
                                }
                                break;
                            case MapType.null_terminated_string:
                                byte[] buf2 = StringToOEM(sval as string, true);
                                for (int i = 0; i < buf2.Length; i++)
                                {
                                    raw[raw_pos++] = buf2[i];
                                }
                                break;
                            default:
                                break;
                        }

                    }
                    // Handle option to force field size
                    if (map_attr.ForceSize >= 0)
                    {
                        // Whatever the field wrote, the next field starts ForceSize bytes after
                        // this field's start, which matches the ForceSize * 8 bits counted in
                        // GetFieldBitSize. bit_pos is left as it is.
                        raw_pos = start_raw_pos + map_attr.ForceSize;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is thrown again with the member name, so the field that failed
                    // can be identified.
                    throw new ExceptionFmt("ObjectToRaw: Unable to convert field {0} : {1}", fa.MemberInfo.Name, ex);
                }
            }
            return raw;
        }
      
        // Concatenates raw and raw of specified object (used when an object is an array).
        static byte[] ObjectToRaw(byte[] raw, object o)
        {
            // Array arguments are flattened: each element is serialized and appended in order.
            if (o.GetType().IsArray)
            {
                foreach (object o2 in (o as object[]))
                {
                    raw = ObjectToRaw(raw, o2);
                }
            }
            else
            {
                byte[] raw2 = ObjectToRaw(o);
                // raw is null for the first object, whose bytes become the result. Each later
                // object is appended by allocating a combined array and copying both parts; a
                // 3-byte result followed by 2 bytes gives 5 bytes.
                if (raw == null)
                {
                    raw = raw2;
                }
                else
                {
                    byte[] raw3 = new byte[raw.Length + raw2.Length];
                    Array.Copy(raw, raw3, raw.Length);
                    Array.Copy(raw2, 0, raw3, raw.Length, raw2.Length);
                    raw = raw3;
                }
            }
            return raw;
        }
        /// <summary>
        /// Serializes each argument in turn and concatenates the results. With no arguments, null
        /// is returned.
        /// </summary>
        public static byte[] ObjectToRaw(params object[] objects)
        {
            byte[] raw = null;
            foreach (object o in objects)
            {
                raw = ObjectToRaw(raw, o);
            }
            return raw;
        }

        // Applies MapAttribute scale and offset to value and sets it according
        static void SetValue(FieldAttribute fa, object o, object val)
        {
            MapAttribute attr = fa.Attr as MapAttribute;
            // Fields marked ToRaw are only written, so reading leaves their current value
            // untouched.
            if(attr.TransferMode == MapTransferMode.ToRaw)
            { return; }

            // Read-side transform: value = raw * Scale + Offset, the inverse of the one in
            // ObjectToRaw. With Scale 0.5 and Offset 10, a raw 30 gives 25.0, which is then
            // converted to the member type.
            if (attr.Offset != 0 || attr.Scale != 1)
            {
                val = Convert.ToDouble(val) * attr.Scale + attr.Offset;
            }
            // For array members, each element is converted to the member's element type when the
            // two differ. For example, the byte[] built by ConvertArray can fill an int[] member.
            if (fa.FieldType.IsArray)
            {
                Type array_el_type = fa.FieldType.GetElementType();
                Array val_array = val as Array;
                if(val_array == null)
                {
                  throw new Exception("Raw.SetValue: val parameter should be an array");
                }
                if (array_el_type != val.GetType().GetElementType())
                {
                    Array dest_array = Array.CreateInstance(array_el_type, val_array.Length);
                    for (int i = 0; i < val_array.Length; i++)
                    {
                        dest_array.SetValue(Utils.ChangeType(val_array.GetValue(i), array_el_type), i);
                    }
                    val = dest_array;
                }
            }
            else if(!fa.FieldType.IsEnum)
            {
                // Non-enum scalars are converted to the member type, so an int read from a uint8
                // field can fill a byte, long or double member. Enum members skip this step and
                // get the value unchanged.
                val = Convert.ChangeType(val, fa.FieldType);
            }
            fa.SetValue(o, val);
        }

        // Gets an object from raw (defaults to assuming that data is MSB)
        public static void RawToObject(object o, byte[] raw)
        {
            // Strict mode: bytes left over after the last field cause an exception.
            RawToObject(o, raw, true);
        }
  
        // Gets an object from raw and returns the position pointer after parsing
        public static int RawToObject(object o, byte[] raw, bool check_buffer_underflow)
        {
            // Parsing starts at offset 0.
            return RawToObject(o, raw, 0, check_buffer_underflow);
        }

        public static int RawToObject(object o, byte[] raw, int raw_pos, bool check_buffer_underflow)
        {
            // Looks up the mapped field list of the object's runtime type and hands it to the main
            // parser. The position after the last field is returned.
            return RawToObject(o, ItemAttribute.GetFieldAttributes<MapAttribute>(o.GetType()), raw, raw_pos, check_buffer_underflow);
        }

        static Array ConvertArray(byte[] raw, int raw_pos, int size, Type target_element_type)
        {
            // Copies size bytes starting at raw_pos into a new array of the target element type.
            // raw_pos is a local copy here, so the caller advances its own cursor afterwards.
            Array converted_array = Array.CreateInstance(target_element_type, size);
            for (int i = 0; i < size; i++)
            {
                converted_array.SetValue(Convert.ChangeType(raw[raw_pos++], target_element_type), i);
            }
            return converted_array;
        }

        // Gets an object from raw fields, returns the position pointer after parsing
        #region RawToObject
        public static int RawToObject(object o, FieldAttribute[] fas, byte[] raw, int raw_pos, bool check_buffer_underflow)
        {
            // Tracks the bits of raw[raw_pos] consumed by consecutive bitfields. Byte-aligned
            // types reset it to 0.
            int bit_pos = 0; // bit position within byte
            foreach (FieldAttribute fa in fas)
            {
                MapAttribute map_attr = fa.Attr as MapAttribute;
                try
                {
                    // Absent fields consume no bytes. Ignored fields are still parsed here, and
                    // the cursor is rewound afterwards.
                    if (map_attr.IsFieldPresent(o))
                    {
                        int start_raw_pos = raw_pos;
                        int array_size = map_attr.GetArraySize(o);
                        // An array member whose size resolves to 0 is skipped, and its current
                        // value is kept.
                        if (fa.FieldType.IsArray && array_size == 0)
                        {
                            continue;
                        }
                        // Running out of data is an error unless the field is Optional, in which
                        // case the field is skipped. Structures are exempt, so a nested object at
                        // the end of the buffer can still be created.
                        if (raw_pos >= raw.Length && map_attr.MapType != MapType.structure) // structure object are allowed to be filled at the end of a raw field
                        {
                            if (map_attr.Optional) continue;
                            throw new Exception("Raw data too short");                            
                        }
                        switch (map_attr.MapType)
                        {
                            case MapType.uint8:
                            case MapType.sint8:
                                int array_size2;
                                // With ArraySizeMustMatch false, the count is clipped to the bytes
                                // left: size 10 with only 4 bytes remaining reads 4.
                                if (map_attr.ArraySizeMustMatch)
                                    array_size2 = array_size;
                                else
                                    array_size2 = Math.Min(array_size, raw.Length - raw_pos);

                                if (fa.FieldType.IsArray)
                                {
                                    // Unfortunately C# is not covariant enough to convert directly byte[] or sbyte[] as an object array
                                    Array uint8_array = ConvertArray(raw, raw_pos, array_size2, map_attr.MapType == MapType.uint8 ? typeof(byte) : typeof(sbyte));
                                    SetValue(fa, o, uint8_array);
                                }
                                else if(fa.FieldType.IsClass)
                                { // raw value shall be mapped in a custom class object
                                  // A class member with a public RawToObject(byte[]) method is
                                  // handed the bytes as a byte or sbyte array. If the member is
                                  // null or has no such method, nothing is set, but the bytes are
                                  // still consumed.
                                  MethodInfo mi = fa.FieldType.GetMethod("RawToObject", new Type[] { typeof(byte[]) });
                                  if(mi != null)
                                  {
                                    object cust_o = fa.GetValue(o);
                                    if(cust_o != null)
                                    {
                                      Array uint8_array = ConvertArray(raw, raw_pos, array_size2, map_attr.MapType == MapType.uint8 ? typeof(byte) : typeof(sbyte));
                                      mi.Invoke(cust_o, new object[] { uint8_array });
                                    }
                                  }
                                }
                                else
                                {
                                    // A scalar reads one byte. sint8 sign-extends it, so 0xFF
                                    // becomes -1, while uint8 gives 255.
                                    if (map_attr.MapType == MapType.uint8)
                                        SetValue(fa, o, (int)raw[raw_pos]);
                                    else
                                        SetValue(fa, o, (int)(sbyte)raw[raw_pos]);
                                }
                                raw_pos += array_size2;
                                bit_pos = 0;
                                break;
                            case MapType.char8:
                                if (fa.FieldType == typeof(string))
                                {
                                    // Reads up to count bytes and ends the string at the first
                                    // zero, but always advances by the full count. With size 8 and
                                    // bytes "AB\0…", the string is "AB" and 8 bytes are consumed.
                                    int count = map_attr.ArraySizeMustMatch ? array_size : Math.Min(array_size, raw.Length - raw_pos);
                                    int strlen = 0;
                                    for (int i = 0; i < count; i++)
                                    {
                                        if (raw[raw_pos + i] == 0)
                                        {
                                            break;
                                        }
                                        strlen++;
                                    }
                                    byte[] bytes = new byte[strlen];
                                    Array.Copy(raw, raw_pos, bytes, 0, strlen);
                                    raw_pos += count;
                                    SetValue(fa, o, OEMToString(bytes));
                                }
                                else
                                {
                                    // A non-string char8 member gets the single byte value.
                                    SetValue(fa, o, raw[raw_pos++]);
                                }
                                bit_pos = 0;
                                break;
                            case MapType.uint16:
                                {
                                    UInt16 int16;
                                    // Big-endian bytes 12 34 give 0x1234; little-endian reads the
                                    // same bytes as 0x3412.
                                    if (map_attr.Endianness == Endianness.BigEndian)
                                        int16 = (ushort)((raw[raw_pos] << 8) + raw[raw_pos + 1]); // must promote to int before shift otherwise we get an overflow
                                    else
                                        int16 = (ushort)((raw[raw_pos + 1] << 8) + raw[raw_pos]);
                                    SetValue(fa, o, int16);
                                }
                                raw_pos += 2;
                                bit_pos = 0;
                                break;
                            case MapType.sint16:
                                {
                                    Int16 int16;
                                    // The sum is cast to short, so bytes FF FE give -2.
                                    if (map_attr.Endianness == Endianness.BigEndian)
                                        int16 = (short)((raw[raw_pos] << 8) + raw[raw_pos + 1]); // must promote to int before shift otherwise we get an overflow
                                    else
                                        int16 = (short)((raw[raw_pos + 1] << 8) + raw[raw_pos]);
                                    SetValue(fa, o, int16);
                                }
                                raw_pos += 2;
                                bit_pos = 0;
                                break;
                            case MapType.uint24:
                                {
                                    Int32 int32;
                                    // Three bytes form a non-negative value up to 0xFFFFFF.
                                    // Big-endian 01 02 03 gives 0x010203, which is 66051.
                                    if (map_attr.Endianness == Endianness.BigEndian)
                                        int32 = (raw[raw_pos] << 16) + (raw[raw_pos + 1] << 8) + raw[raw_pos + 2]; // must promote to int before shift otherwise we get an overflow
                                    else
                                        int32 = (raw[raw_pos + 2] << 16) + (raw[raw_pos + 1] << 8) + raw[raw_pos];
                                    SetValue(fa, o, int32);
                                }
                                raw_pos += 3;
                                bit_pos = 0;
                                break;
                            case MapType.uint32:
                                SetValue(fa, o, RawToUint32(ref raw, ref raw_pos, map_attr.Endianness));
                                bit_pos = 0;
                                break;
                            case MapType.sint32:
                                // The unsigned value is reinterpreted as signed, so FF FF FF FF
                                // gives -1.
                                SetValue(fa, o, (Int32)RawToUint32(ref raw, ref raw_pos, map_attr.Endianness));
                                bit_pos = 0;
                                break;
                            case MapType.bitfield:
                                if (map_attr.NumBits == 0)
                                {
                                    throw new Exception(string.Format("NumBit must be specified for MapAttribute when using MapType.Bitfield {0}", fa.MemberInfo.DeclaringType.Name + "." + fa.MemberInfo.Name));
                                }
                                // Reading allows at most 8 bits, because each bitfield is taken
                                // from a single byte.
                                if (map_attr.NumBits > 8)
                                {
                                    throw new Exception(string.Format("NumBit must be <= 8 for MapAttribute when using MapType.Bitfield {0}", fa.MemberInfo.DeclaringType.Name + "." + fa.MemberInfo.Name));
                                }
                                // Shifts the wanted bits down and masks them. Byte 0xA0 with
                                // bit_pos 0 and NumBits 3 gives (0xA0 >> 5) & 7 = 5, and bit_pos
                                // becomes 3 for the next field.
                                int bit_val = (raw[raw_pos] >> (8 - bit_pos - map_attr.NumBits)) & (0xff >> (8 - map_attr.NumBits));
                                SetValue(fa, o, bit_val);
                                bit_pos += map_attr.NumBits;
                                raw_pos += bit_pos / 8;
                                bit_pos %= 8;
                                break;
                            case MapType.float32:
                                SetValue(fa, o, RawToFloat(ref raw, ref raw_pos));
                                break;
                            case MapType.structure:
                                {
                                    if (!fa.FieldType.IsClass)
                                    {
                                        throw new System.Exception("MapType.structure fields must be classes");
                                    }
                                    object cur_o = fa.GetValue(o);
                                    int size;
                                    // A null nested member is created here, with non-public
                                    // constructors allowed, and stored on the parent before its
                                    // bytes are parsed.
                                    if (cur_o == null) // ok, we have to create it for you
                                    {
                                        if (fa.FieldType.IsArray)
                                        {
                                            Type t = fa.FieldType.GetElementType();
                                            // Each element's size comes from the element type's
                                            // default layout. With ArraySizeMustMatch false, the
                                            // count is limited to the whole elements that fit: 25
                                            // bytes left with 8-byte elements gives at most 3.
                                            size = RawSize(t, null);
                                            // We rarely know the exact size of an array of structure objects so we try to fit as much as possible into the raw data
                                            int array_size3;
                                            if (map_attr.ArraySizeMustMatch)
                                                array_size3 = array_size;
                                            else
                                                array_size3 = Math.Min(array_size, (raw.Length - raw_pos) / size);
                                            cur_o = Activator.CreateInstance(fa.FieldType, array_size3);
                                            for (int i = 0; i < array_size3; i++)
                                            {
                                                (cur_o as Array).SetValue(Activator.CreateInstance(t, true), i);
                                            }
                                        }
                                        else
                                        {
                                            cur_o = Activator.CreateInstance(fa.FieldType, true);
                                            size = RawSize(fa.FieldType, null);
                                        }
                                        fa.SetValue(o, cur_o);
                                    }
                                    else
                                    {
                                        if (fa.FieldType.IsArray)
                                        {
                                            // Existing instances are measured as they are; for an
                                            // array, the first element stands for all of them.
                                            size = RawSize(cur_o.GetType().GetElementType(), (cur_o as Array).GetValue(0));
                                        }
                                        else
                                        {
                                            size = RawSize(cur_o.GetType(), cur_o);
                                        }
                                    }
                                    if (fa.FieldType.IsArray)
                                    {
                                        Array a = (cur_o as Array);
                                        for (int i = 0; i < a.Length; i++)
                                        {
                                            // Each element parses a copy of at most size bytes in
                                            // strict mode. The cursor then moves by that element's
                                            // recomputed RawSize, which can differ from the
                                            // default when the element's contents change its
                                            // layout.
                                            byte[] bytes = new byte[Math.Min(size, raw.Length - raw_pos)];
                                            Array.Copy(raw, raw_pos, bytes, 0, bytes.Length);
                                            object o2 = a.GetValue(i);
                                            RawToObject(o2, bytes);
                                            raw_pos += RawSize(o2);
                                            bit_pos = 0;
                                        }
                                    }
                                    else
                                    {
                                        // A single nested object gets a slice capped at its
                                        // expected size in strict mode, or all the remaining bytes
                                        // otherwise. The cursor then advances by RawSize of the
                                        // filled object, so a variable-length child consumes
                                        // exactly what it occupies.
                                        byte[] bytes = new byte[check_buffer_underflow ? Math.Min(size, raw.Length - raw_pos) : raw.Length - raw_pos];
                                        Array.Copy(raw, raw_pos, bytes, 0, bytes.Length);
                                        RawToObject(cur_o, bytes, check_buffer_underflow);
                                        raw_pos += RawSize(cur_o);
                                        bit_pos = 0;
                                    }
                                }
                                break;
                            case MapType.null_terminated_string:
                                {
                                    int start_raw_pos2 = raw_pos;
                                    // Scans forward to the zero terminator. The bytes before it
                                    // become the string, and the cursor ends just past the
                                    // terminator, so "AB\0" yields "AB" and moves 3 bytes.
                                    while (raw[raw_pos++] != 0) { }
                                    byte[] bytes = new byte[raw_pos - start_raw_pos2 - 1];
                                    Array.Copy(raw, start_raw_pos2, bytes, 0, bytes.Length);
                                    SetValue(fa, o, OEMToString(bytes));
                                    bit_pos = 0;
                                }
                                break;
                            default:
                                break;
                        }

                        // Handle option to force field size
                        if (map_attr.ForceSize >= 0)
                        {
                            // The next field starts exactly ForceSize bytes after this field's
                            // start, however many bytes were read.
                            raw_pos = start_raw_pos + map_attr.ForceSize;
                        }

                        // Ignore packet field handling
                        if (map_attr.Ignore)
                        {
                            // Rewinding means an ignored field is read for its value but takes no
                            // room. This matches RawSize and ObjectToRaw, which both leave it out.
                            raw_pos = start_raw_pos;
                        }

                    }
                }
                catch (Exception ex)
                {
                    // Wraps the error with the member name and map type of the failing field.
                    throw new ExceptionFmt("MapType.RawToObject parsing field {0} {1} : {2}", fa.MemberInfo.Name, map_attr.MapType, Log.GetExceptionMessage(ex));
                }
            }

            // In strict mode, unread trailing bytes are an error. A buffer that is too short is
            // caught earlier by the per-field length check.
            if (check_buffer_underflow && raw_pos < raw.Length)
            {
                throw new ExceptionFmt("{0}: raw data size does not match object size", o.GetType().Name);
            }
            return raw_pos;
        }
 
        /// <summary>
        /// Fills each object, or each element of an array, from the front of raw, then replaces raw
        /// with the unread tail so the next object starts where this one stopped. Strict mode is
        /// off because the leftover bytes belong to later objects.
        /// </summary>
        static void RawToObject(ref byte[] raw, object o)
        {
            if (o.GetType().IsArray)
            {
                foreach (object o2 in (o as object[]))
                {
                    RawToObject(ref raw, o2);
                }
            }
            else
            {
                int raw_pos = RawToObject(o, raw, false);
                {
                    byte[] raw2 = new byte[raw.Length - raw_pos];
                    Array.Copy(raw, raw_pos, raw2, 0, raw2.Length);
                    raw = raw2;
                }
            }
        }

        /// <summary>
        /// Reverse of the params ObjectToRaw: fills each object in order from consecutive parts of
        /// raw. raw is taken by value at this level, so the caller's array reference is not
        /// replaced.
        /// </summary>
        public static void RawToObject(byte[] raw, params object[] objects)
        {
            foreach (object o in objects)
            {
                RawToObject(ref raw, o);
            }
        }
        #endregion

        #region CastFromRaw
        // The reverse of RawToObject
        public static T CreateObjectFromRaw<T>(byte[] raw, bool check_buffer_underflow)
        {
            // Creates an instance through its parameterless constructor and fills it from raw.
            T o = (T)Activator.CreateInstance(typeof(T));
            RawToObject(o, raw, check_buffer_underflow);
            return o;
        }
        public static T CreateObjectFromRaw<T>(byte[] raw)
        {
            // Defaults to strict mode, so leftover bytes throw.
            return CreateObjectFromRaw<T>(raw, true);
        }
        public static object CreateObjectFromRaw(Type type, byte[] raw, bool check_buffer_underflow)
        {
            // Non-generic form for a type known only at run time; the parameterless constructor
            // and the parsing rules are the same.
            object o = Activator.CreateInstance(type);
            RawToObject(o, raw, check_buffer_underflow);
            return o;
        }
        #endregion
    }

    /// <summary>
    /// Generic shortcut that creates a GenericType instance and fills it in strict mode through
    /// Raw.RawToObject.
    /// </summary>
    public class RawMap<GenericType>
    {
        // Creates an object from a raw bytes array
        public static GenericType Create(byte[] raw)
        {
            GenericType o = (GenericType)Activator.CreateInstance(typeof(GenericType));
            Raw.RawToObject(o, raw);
            return o;
        }

    }
}
