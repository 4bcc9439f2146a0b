/*
 * Static helpers cover hex and binary text for byte arrays, array comparison and slicing,
 * text-to-type conversion, command-line option parsing, enum attribute lookups, file and directory
 * checks, and several serialization routes (NetDataContract, DataContract with a custom resolver,
 * XmlSerializer reached through reflection, BinaryFormatter, and BitConverter for primitives). The
 * second half is a bounded executor. Execute hands an array of nodes to either the threaded or the
 * inline runner. Each runner builds one MultiThreadCommonData and shares it, wrapped per node in
 * MultiThreadData, with every MultiThreadExecSingleNode call. Concurrency is limited by a per-call
 * semaphore of 5 and a process-wide semaphore of 10. The worker releases both in its finally
 * block, and the threaded runner waits by taking back all of its own slots.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using System.Xml;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Linq;
using System.Collections;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Globalization;
using System.Management;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using DRARITEC.Interfaces;

namespace DRARITEC
{
    public static class Utils
    {
        /// <summary>
        /// Process-wide throttle shared by every Execute call; created on first use by
        /// MultiThreadThreadPoolSemaphore, while workers release it through this field directly.
        /// </summary>
        static Semaphore multi_thread_thread_pool_semaphore;

        // Utility function to convert a byte array to a HEX string
        public static string BufToHexStr(byte[] data, string separator)
        {
            // Each byte becomes two uppercase hex digits followed by the separator, and the
            // trailing separator is then cut off; {0x0A, 0xFF} with "." builds "0A.FF." and
            // returns "0A.FF".
            StringBuilder hex_string = new StringBuilder();
            if (data == null)
            {
                // A null buffer yields the literal text "null" rather than an exception.
                return "null";
            }

            foreach (Byte b in data)
            {
                hex_string.AppendFormat("{0:X2}{1}", b, separator);
            }

            // The length check keeps an empty buffer from shrinking below zero, so empty input
            // returns "".
            if (hex_string.Length > separator.Length)
            {
                hex_string.Length -= separator.Length;
            }

            return hex_string.ToString();
        }

        public static string BufToHexStr(byte[] data)
        {
            // Defaults to a dot between bytes.
            return BufToHexStr(data, ".");
        }

        public static int CompareArrays(byte[] a, byte[] b)
        {
            // Arrays of different lengths return -1 whichever one is longer, so the result only
            // orders equal-length arrays.
            if (a.Length != b.Length)
            {
                return -1;
            }

            for (int i = 0; i < a.Length; ++i)
            {
                // The first differing position decides, and its CompareTo result is returned as
                // is; identical arrays return 0.
                int result = a[i].CompareTo(b[i]);
                if (result != 0)
                    return result;
            }

            return 0;
        }

        public static int CompareArrays(Array a, Array b)
        {
            if (a.Length != b.Length)
            {
                return -1;
            }

            for (int i = 0; i < a.Length; ++i)
            {
                // Every element must implement IComparable; otherwise the cast throws
                // InvalidCastException, and a null element in a throws NullReferenceException.
                int result = ((IComparable)a.GetValue(i)).CompareTo(b.GetValue(i));
                if (result != 0)
                    return result;
            }

            return 0;
        }

        public static object ChangeType(object value, Type field_type)
        {
            // A Nullable<X> target is unwrapped so every later step and the final conversion work
            // on X itself.
            if (field_type.IsGenericType && field_type.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
            {
                field_type = Nullable.GetUnderlyingType(field_type);
            }

            if (field_type.IsEnum)
            {
                // Enum targets are parsed from the value's text, so both member names and numeric
                // strings are accepted.
                value = Enum.Parse(field_type, value.ToString());
            }

            if (field_type == typeof(int) || field_type == typeof(short) || field_type == typeof(byte))
            {
                // Only a lowercase "0x" prefix is treated as hex; "0x1F" becomes 31, and the final
                // conversion then narrows it, throwing OverflowException if it does not fit a
                // short or byte.
                if ((value as string) != null && (value as string).StartsWith("0x"))
                {
                    value = Int32.Parse((value as string).Substring(2), NumberStyles.HexNumber);
                }
            }

            if (field_type == typeof(Guid) && value is string)
            {
                value = new Guid(value as string);
            }

            if (field_type.IsArray && value is string)
            {
                // A comma-separated string becomes a string[] before the final conversion.
                value = (value as string).Split(',');
            }

            // Invariant culture keeps decimal points and similar formats independent of the
            // machine's regional settings.
            return Convert.ChangeType(value, field_type, CultureInfo.InvariantCulture);
        }

        // Convert IP Address to IntG
        public static uint AddressToInt(IPAddress address)
        {
            // Null and IPv6 addresses both return 0, so 0 cannot tell a missing address from
            // 0.0.0.0.
            if (address == null || address.AddressFamily == AddressFamily.InterNetworkV6)
                return 0;

            Byte[] bytesAddress = address.GetAddressBytes();
            if (bytesAddress.Length != 4)
            {
                throw new Exception("Address is not IPv4");
            }

            uint ret = 0;
            for (int i = 3; i >= 0; --i)
            {
                ret <<= 8;
                ret |= bytesAddress[i];
            }
            return ret;
        }

        public static uint GetHashSha256(string value)
        {
            var hash = SHA256.Create();
            var bytes = Encoding.UTF8.GetBytes(value);
            var hashed = hash.ComputeHash(bytes);
            // Only the first four bytes of the digest are kept, read in the machine's byte order.
            return BitConverter.ToUInt32(hashed, 0);
        }


        public static string HexStringFromBytes(byte[] bytes)
        {
            // Lowercase hex with no separator, unlike BufToHexStr; {0x0A, 0xFF} gives "0aff".
            var sb = new StringBuilder();
            foreach (var b in bytes)
            {
                var hex = b.ToString("x2");
                sb.Append(hex);
            }
            return sb.ToString();
        }


        public static string CleanFileName(string fileName)
        {
            // Each invalid file-name character is removed in turn from the running result, so on
            // Windows "a:b?.txt" becomes "ab.txt".
            return Enumerable.Aggregate(
               Path.GetInvalidFileNameChars(),
               fileName,
               (current, c) => current.Replace(c.ToString(), string.Empty));
        }

        public static byte[] NetContractObjectToBytes(object objectInstance)
        {
            // NetDataContractSerializer writes CLR type information into the output, which is why
            // NetContractBytesToObject can rebuild the object without being told its type.
            MemoryStream stream = new MemoryStream();
            // Make a generic DataContractSerializer
            NetDataContractSerializer dataContractSerializer = new NetDataContractSerializer();
            // Serialize the object to a stream
            dataContractSerializer.Serialize(stream, objectInstance);
            stream.Flush();
            return stream.ToArray();
        }

        public static object NetContractBytesToObject(byte[] objectData)
        {
            MemoryStream stream = new MemoryStream(objectData);
            NetDataContractSerializer dataContractSerializer = new NetDataContractSerializer();
            return dataContractSerializer.Deserialize(stream);
        }


        public static byte[] ContractObjectToBytes(object objectInstance, Type expectedType)
        {
            MemoryStream stream = new MemoryStream();
            // Make a generic DataContractSerializer
            DataContractSerializer dataContractSerializer = new DataContractSerializer(expectedType);
            // The serializer is given ContractResolver, so runtime types that were never declared
            // as known types are still written, under their CLR names.
            XmlDictionaryWriter writer = XmlDictionaryWriter.CreateDictionaryWriter(XmlWriter.Create(stream));
            // Serialize the object to a stream
            dataContractSerializer.WriteObject(writer, objectInstance, new ContractResolver());
            // The writer buffers its output; without this flush ToArray could return truncated or
            // empty XML.
            writer.Flush();
            stream.Flush();
            return stream.ToArray();
        }

        /// <summary>
        /// expectedType must match the type used when serializing, and the same resolver maps the
        /// recorded names back to CLR types.
        /// </summary>
        public static object ContractBytesToObject(byte[] objectData, Type expectedType)
        {
            MemoryStream stream = new MemoryStream(objectData);
            DataContractSerializer dataContractSerializer = new DataContractSerializer(expectedType);
            XmlDictionaryReader reader = XmlDictionaryReader.CreateDictionaryReader(XmlReader.Create(stream));
            stream.Flush();
            // Passing false skips the check of the root element name against the expected
            // contract.
            return dataContractSerializer.ReadObject(reader, false, new ContractResolver());
        }

        public static byte[] XmlObjectToBytes(object objectInstance)
        {
            // The generic method is found by its name string, so renaming XmlObjectToBytesGeneric
            // breaks this call at run time. T is the instance's runtime type, and a null instance
            // throws at GetType.
            return (byte[])(typeof(Utils).GetMethod("XmlObjectToBytesGeneric").MakeGenericMethod(new Type[] { objectInstance.GetType() })).Invoke(null, new object[] { objectInstance, Type.EmptyTypes });
        }

        public static object XmlBytesToObject(byte[] objectData, Type objectType)
        {
            // The output is the UTF-16 byte form made by XmlObjectToBytes, so only bytes from that
            // path decode correctly here.
            return (typeof(Utils).GetMethod("XmlBytesToObjectGeneric").MakeGenericMethod(new Type[] { objectType })).Invoke(null, new object[] { objectData, Type.EmptyTypes });
        }

        public static byte[] XmlObjectToBytesGeneric<T>(T objectInstance, Type[] otherType)
        {
            // The extra types let XmlSerializer handle members whose runtime types are derived
            // from their declared types.
            XmlSerializer objSer = new XmlSerializer(typeof(T), otherType);

            StringBuilder sb = new StringBuilder();

            using (TextWriter writer = new StringWriter(sb))
            {
                objSer.Serialize(writer, objectInstance);
            }

            // The XML text becomes its raw UTF-16 code units, two bytes per character, rather than
            // an encoded byte form.
            return StringToByteArray(sb.ToString());
        }

        public static T XmlBytesToObjectGeneric<T>(byte[] objectData, Type[] otherType)
        {
            XmlSerializer objSer = new XmlSerializer(typeof(T), otherType);

            T result;
            // This is the inverse of XmlObjectToBytesGeneric: the bytes are turned back into
            // characters before parsing.
            using (TextReader reader = new StringReader(ByteArrayToString(objectData)))
            {
                result = (T)objSer.Deserialize(reader);
            }
            return result;
        }

        public static string XmlObjectToStringGeneric<T>(T objectInstance, Type[] otherType)
        {
            XmlSerializer objSer = new XmlSerializer(typeof(T), otherType);

            StringBuilder sb = new StringBuilder();

            using (TextWriter writer = new StringWriter(sb))
            {
                objSer.Serialize(writer, objectInstance);
            }

            return sb.ToString();
        }

        public static T XmlStringToObjectGeneric<T>(string objectData, Type[] otherType)
        {
            XmlSerializer objSer = new XmlSerializer(typeof(T), otherType);

            T result;
            using (TextReader reader = new StringReader(objectData))
            {
                result = (T)objSer.Deserialize(reader);
            }
            return result;
        }

        public static T BytesToObject<T>(byte[] bytes)
        {
            try
            {
                // Primitive types are read from offset 0 in the machine's byte order; a byte takes
                // only the first element.
                if (typeof(T) == typeof(byte))
                    return (T)(object)bytes[0];
                if (typeof(T) == typeof(Boolean))
                    return (T)(object)BitConverter.ToBoolean(bytes, 0);
                if (typeof(T) == typeof(Char))
                    return (T)(object)BitConverter.ToChar(bytes, 0);
                if (typeof(T) == typeof(Double))
                    return (T)(object)BitConverter.ToDouble(bytes, 0);
                if (typeof(T) == typeof(Single))
                    return (T)(object)BitConverter.ToSingle(bytes, 0);
                if (typeof(T) == typeof(Int32))
                    return (T)(object)BitConverter.ToInt32(bytes, 0);
                if (typeof(T) == typeof(Int64))
                    return (T)(object)BitConverter.ToInt64(bytes, 0);
                if (typeof(T) == typeof(Int16))
                    return (T)(object)BitConverter.ToInt16(bytes, 0);
                if (typeof(T) == typeof(UInt32))
                    return (T)(object)BitConverter.ToUInt32(bytes, 0);
                if (typeof(T) == typeof(UInt64))
                    return (T)(object)BitConverter.ToUInt64(bytes, 0);
                if (typeof(T) == typeof(UInt16))
                    return (T)(object)BitConverter.ToUInt16(bytes, 0);
                // Any other type is treated as BinaryFormatter output.
                return (T)BinaryBytesToObject(bytes);
            }
            catch (Exception)
            {
                // Every failure, including a too-short array or a wrong payload type, is logged
                // and turned into default(T), so callers cannot tell a real zero from a failure.
                Log.Error("Impossible to deserialize [" + typeof(T).Name + "] object");
                return default(T);
            }
        }

        public static byte[] ObjectToBytes<T>(object obj)
        {
            try
            {
                // obj must be a boxed value of exactly type T because each branch unboxes it. A
                // byte is widened to Int16 and so produces two bytes, while BytesToObject<byte>
                // reads back only the first.
                if (typeof(T) == typeof(byte))
                    return BitConverter.GetBytes((Int16)(byte)obj);
                if (typeof(T) == typeof(Boolean))
                    return BitConverter.GetBytes((Boolean)obj);
                if (typeof(T) == typeof(Char))
                    return BitConverter.GetBytes((Char)obj);
                if (typeof(T) == typeof(Double))
                    return BitConverter.GetBytes((Double)obj);
                if (typeof(T) == typeof(Single))
                    return BitConverter.GetBytes((Single)obj);
                if (typeof(T) == typeof(Int32))
                    return BitConverter.GetBytes((Int32)obj);
                if (typeof(T) == typeof(Int64))
                    return BitConverter.GetBytes((Int64)obj);
                if (typeof(T) == typeof(Int16))
                    return BitConverter.GetBytes((Int16)obj);
                if (typeof(T) == typeof(UInt32))
                    return BitConverter.GetBytes((UInt32)obj);
                if (typeof(T) == typeof(UInt64))
                    return BitConverter.GetBytes((UInt64)obj);
                if (typeof(T) == typeof(UInt16))
                    return BitConverter.GetBytes((UInt16)obj);
                // Non-primitive types go through BinaryFormatter, which needs the type to be
                // serializable; otherwise the catch below returns null.
                return BinaryObjectToBytes(obj);
            }
            catch (Exception)
            {
                Log.Error("Impossible to serialize [" + obj.GetType().Name + "] object");
                return null;
            }
        }

        public static object BinaryBytesToObject(byte[] arrBytes)
        {
            MemoryStream stream = new MemoryStream();
            // Convert ByteArray to stream
            BinaryFormatter serializer_object = new BinaryFormatter();

            // Writing leaves the stream positioned at its end, so the Seek back to 0 is needed
            // before Deserialize can read from the start.
            stream.Write(arrBytes, 0, arrBytes.Length);

            stream.Seek(0, SeekOrigin.Begin);
            return serializer_object.Deserialize(stream);
        }

        public static byte[] BinaryObjectToBytes(object obj)
        {
            // A null object yields null instead of a serialized null.
            if (obj == null)
                return null;

            BinaryFormatter bf = new BinaryFormatter();
            MemoryStream ms = new MemoryStream();
            bf.Serialize(ms, obj);
            return ms.ToArray();
        }

        public static T BinaryBytesToObjectGeneric<T>(byte[] arrBytes)
        {
            MemoryStream stream = new MemoryStream();
            // Convert ByteArray to stream
            BinaryFormatter serializer_object = new BinaryFormatter();

            // Same rewind requirement as BinaryBytesToObject; the result is cast to T and throws
            // InvalidCastException if the payload is another type.
            stream.Write(arrBytes, 0, arrBytes.Length);

            stream.Seek(0, SeekOrigin.Begin);
            return (T)serializer_object.Deserialize(stream);
        }

        public static byte[] BinaryObjectToBytesGeneric<T>(T obj)
        {
            if (obj == null)
                return null;

            BinaryFormatter bf = new BinaryFormatter();
            MemoryStream ms = new MemoryStream();
            bf.Serialize(ms, obj);
            return ms.ToArray();
        }

        static string ConvertByteToBinaryString(byte[] bytes)
        {
            string string_bytes = "";
            // Each byte becomes eight binary digits followed by a space, including after the last
            // one: {5, 200} gives "00000101 11001000 ".
            foreach (var x in bytes.Select(x => Convert.ToString(x, 2).PadLeft(8, '0')).ToArray())
            {
                string_bytes += x + " ";
            }
            return string_bytes;
        }

        static byte[] StringToByteArray(string str)
        {
            // Copies the string's UTF-16 code units as they sit in memory, with no byte-order
            // mark; "AB" becomes four bytes.
            byte[] bytes = new byte[str.Length * 2];
            Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }


        static string ByteArrayToString(byte[] bytes)
        {
            char[] chars = new char[bytes.Length / 2];
            // An odd byte count makes BlockCopy throw ArgumentException, because the char buffer
            // holds one byte fewer than the source.
            Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);
            return new string(chars);
        }


        public static byte[] Concat(params byte[][] arrays)
        {
            // The total size is computed first so that one allocation suffices; a null entry
            // throws, and no arguments give an empty array.
            byte[] dest = new byte[arrays.Sum(a => a.Length)];
            int index = 0;

            foreach (byte[] arr in arrays)
            {
                // index is the running write offset, so each array lands directly after the
                // previous one.
                Buffer.BlockCopy(arr, 0, dest, index, arr.Length);
                index += arr.Length;
            }
            return dest;
        }

        public static byte[] Subset(byte[] set, int start, int end)
        {
            // end is inclusive: Subset(buf, 2, 5) returns the four bytes buf[2] through buf[5].
            byte[] extract = new byte[end - start + 1];
            Array.Copy(set, start, extract, 0, end - start + 1);
            return extract;
        }

        public static IPEndPoint IPEndPointParse(string ip_endpoint)
        {
            try
            {
                // Exactly one colon is required, so IPv6 literals, which contain several colons,
                // are rejected.
                string[] tmp = ip_endpoint.Split(':');
                if (tmp.Length != 2)
                {
                    throw new Exception();
                }
                return new IPEndPoint(IPAddress.Parse(tmp[0]), int.Parse(tmp[1]));
            }
            catch
            {
                // Any failure, whether a bad address, a bad port, an out-of-range port or a null
                // input, is replaced by this single message, and the original exception is
                // dropped.
                throw new Exception("ip endpoint parameter mismatch: must be <ip address>:<port>");
            }
        }

        /// <summary>
        /// Copy the value of the compatible fields of an object to another one
        /// </summary>
        /// <param name="dest"></param>
        /// <param name="src"></param>
        public static void ShallowCopy(object dest, object src)
        {
            // GetFields on the runtime type returns private fields declared on that type but not
            // private fields of its base classes, so those are not copied. Reference-type fields
            // are copied as references.
            foreach (FieldInfo info in src.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                object val = info.GetValue(src);
                FieldInfo tmp = dest.GetType().GetField(info.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // A field is copied only when dest has a field of the same name whose type can
                // hold the source field's type; all others are skipped silently.
                if (tmp != null && tmp.FieldType.IsAssignableFrom(info.FieldType))
                {
                    tmp.SetValue(dest, val);
                }
            }
        }

        public static bool ShallowEquality(object obj1, object obj2)
        {
            // Objects of different runtime types are never equal here, even if one derives from
            // the other.
            if (obj1.GetType() != obj2.GetType())
            {
                return false;
            }

            foreach (FieldInfo info in obj1.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // object.Equals is used per field, so reference-type fields match only when their
                // own Equals says so, which by default means the same instance.
                if (!object.Equals(info.GetValue(obj1), info.GetValue(obj2)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Extract a list of element from an iterator
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="enumerator"></param>
        /// <returns></returns>
        public static T[] MakeArray<T>(IEnumerator enumerator)
        {
            List<T> list = new List<T>();

            // Reset is called first so enumeration always starts from the beginning; enumerators
            // built with yield throw NotSupportedException here.
            enumerator.Reset();

            while (enumerator.MoveNext())
            {
                list.Add((T)enumerator.Current);
            }
            return list.ToArray();
        }

        public static T[] ExtractArray<T>(T[] org, int offset, int length)
        {
            // Only overrun past the end is checked here; a negative offset or length is left for
            // Array.Copy or the allocation to reject.
            if (offset + length > org.Length)
            {
                throw new Exception("ExtractArray: out of array bound");
            }

            T[] result = new T[length];

            Array.Copy(org, offset, result, 0, length);

            return result;
        }

        public static string GetParameterArgument(string[] args, string param)
        {
            // A missing option falls back to an empty string.
            return GetParameterArgument(args, param, String.Empty);
        }

        public static string GetParameterArgument(string[] args, string param, string default_value)
        {
            return GetParameterArgumentObject<string>(args, param, default_value);
        }

        public static T GetParameterArgumentObject<T>(string[] args, string param, T default_value)
        {
            T[] array = GetParameterArgumentObjectList<T>(args, param, default_value);

            // The first occurrence wins; an option given without a value returns null in the list,
            // and then default_value is used instead.
            T result = (array == null) ? default_value : array[0];

            return (result == null) ? default_value : result;
        }

        public static T[] GetParameterArgumentObjectList<T>(string[] args, string param, T default_value = default(T))
        {
            // The option name is normalised by dropping leading dashes and a trailing '=' and
            // upper-casing, so "--Port=" and "port" look for the same option.
            param = param.TrimStart('-').TrimEnd('=').ToUpper();

            List<T> result = new List<T>();

            // Every occurrence is collected. With args {"-port","80","--PORT=81","-v"} and "port",
            // the result is {"80","81"}.
            for (int i = 0; i < args.Length; ++i)
            {
                string arg = args[i];
                if (arg.StartsWith("-"))
                {
                    arg = arg.TrimStart('-');
                    // Only the name part is upper-cased for matching; arg keeps its original case
                    // so that values keep theirs.
                    string narg = arg.TrimStart('-').ToUpper();
                    string val;
                    if (narg == param)
                    {
                        // In the separated form a following argument that starts with "-" is taken
                        // to be the next option, so the value is null; negative numbers therefore
                        // need the "name=value" form.
                        val = (i + 1 >= args.Length || args[i + 1].StartsWith("-")) ? null : args[i + 1];
                    }
                    else if (narg.StartsWith(param + "="))
                    {
                        // arg has already lost its dashes, so cutting at the name length plus one
                        // returns exactly the text after '='.
                        val = arg.Substring(param.Length + 1);
                    }
                    else
                    {
                        continue;
                    }

                    // A null value converts to null for string or object, but throws for value
                    // types.
                    result.Add((T)Convert.ChangeType(val, typeof(T)));
                }
            }

            if (result.Count == 0)
            {
                // When nothing matched, a non-null default gives a one-element result, while a
                // null default makes the method return null. ParameterPresent relies on that null.
                if (default_value != null)
                {
                    result.Add(default_value);
                }
                else
                {
                    return null;
                }
            }

            return result.ToArray();
        }

        public static bool ParameterPresent(string[] args, string param)
        {
            // With T as object the default is null, so an absent option returns null, while a
            // present one returns an array even when it has no value.
            return GetParameterArgumentObjectList<object>(args, param) != null;
        }

        /// <summary>
        /// Get custom attribute for the value of an enum
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="value"></param>
        /// <returns></returns>
        public static T[] GetEnumCustomAttribute<T>(Enum value)
        {
            // The member is looked up by the value's name, so an undefined value such as a cast
            // number, or a combination of flags, finds no field and throws.
            FieldInfo field = value.GetType().GetField(value.ToString());

            if (field == null)
            {
                throw new ExceptionFmt("Enumeration {0} has no valid value for {1}", value.GetType().Name, value);
            }

            // Returns an empty array when the member carries no attribute of type T.
            return field.GetCustomAttributes(typeof(T), true) as T[];
        }

        public static string GetEnumDescription(Enum value)
        {
            DescriptionAttribute[] array = GetEnumCustomAttribute<DescriptionAttribute>(value);
            // Falls back to the member name when there is no DescriptionAttribute.
            if (array.Length == 0) return value.ToString();
            return array[0].Description;
        }

        public static object GetEnumValueObject(Enum value)
        {
            ValueAttribute[] array = GetEnumCustomAttribute<ValueAttribute>(value);
            // null means the member carries no ValueAttribute.
            if (array.Length == 0) return null;
            return array[0].Obj;
        }

        /// <summary>
        /// Tells GetEnumForValue whether to accept only equal values or the nearest value on one
        /// side.
        /// </summary>
        public enum EnumForValueMode : int
        {
            ExactMatch = 0,
            JustAbove = 1,
            JustBelow = 2
        }

        public static E GetEnumForValue<E, T>(T obj, ValueAttribute.Match<T> match, EnumForValueMode mode)
        {
            Enum result = null;
            T value = default(T);

            // Every member of E must carry a ValueAttribute holding a T; a missing one yields
            // null, and unboxing that to a value-type T throws.
            foreach (Enum v in Enum.GetValues(typeof(E)))
            {
                T cmp = (T)GetEnumValueObject(v);
                int m = match(cmp, obj);
                // An exact match returns at once in every mode.
                if (m == 0)
                {
                    return (E)(object)v;
                }
                // The result == null guard accepts the first candidate without comparing it
                // against the placeholder default value. Later candidates replace it only when
                // closer: with values 10, 20 and 30 and obj 25, JustBelow keeps 20 and JustAbove
                // keeps 30.
                if ((mode == EnumForValueMode.JustBelow && m < 0) && ((result == null) || (match(cmp, value) > 0)))
                {
                    value = cmp;
                    result = v;
                }
                else if ((mode == EnumForValueMode.JustAbove && m > 0) && ((result == null) || (match(cmp, value) < 0)))
                {
                    value = cmp;
                    result = v;
                }
            }

            if (mode != EnumForValueMode.ExactMatch && result != null)
            {
                return (E)(object)result;
            }

            // ExactMatch with no equal value, or no candidate on the requested side, returns
            // default(E), the enum's zero value.
            return default(E);
        }

        public static string MySqlEscapeString(string str)
        {
            if (str != null)
            {
                // Backslashes are doubled first so the backslashes added for quotes below are not
                // doubled again: O'Re\x becomes O\'Re\\x.
                str = str.Replace("\\", "\\\\");
                str = str.Replace("'", "\\'");
                str = str.Replace("\"", "\\\"");
            }

            // null is returned unchanged.
            return str;
        }

        public static FileInfo[] GetFiles(DirectoryInfo directory, string filter)
        {
            List<FileInfo> result = new List<FileInfo>();

            // A null or empty filter lists every file in the directory.
            if (String.IsNullOrEmpty(filter))
            {
                return directory.GetFiles();
            }

            // Patterns are separated by '|' and searched one at a time, so "*.txt|*.log" works,
            // and a file matching two patterns appears twice.
            foreach (string tmp in filter.Split('|'))
            {
                result.AddRange(directory.GetFiles(tmp));
            }

            return result.ToArray();
        }

        public static bool IsFileInUse(string filename)
        {
            try
            {
                // An exclusive read/write open fails if any other handle has the file open.
                using (FileStream inputStream = File.Open(filename, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    inputStream.Close();
                }
                return false;
            }
            catch (IOException)
            {
                // Any IOException counts as in use; a missing file raises FileNotFoundException,
                // which is an IOException, so it also returns true.
                return true;
            }
            catch (Exception)
            {
                // Other errors, such as access being denied, propagate to the caller.
                throw;
            }
        }

        public static bool IsDirectoryInUse(string directory)
        {
            string[] files;
            try
            {
                // Scans every file in every subdirectory; listing errors propagate.
                files = Directory.GetFiles(directory, "*.*", SearchOption.AllDirectories);
            }
            catch (Exception)
            {
                throw;
            }
            foreach (string file in files)
            {
                // Stops at the first file that is in use.
                if (IsFileInUse(file))
                {
                    return true;
                }
            }
            return false;
        }

        public static string DirectoryFromString(string s)
        {
            // Each reserved path character is mapped to a visible substitute instead of being
            // dropped, so "a/b:c?" becomes "a-b c.".
            s = s.Trim().Replace("\\", "_");
            s = s.Trim().Replace("/", "-");
            s = s.Trim().Replace(":", " ");
            s = s.Trim().Replace("*", "x");
            s = s.Trim().Replace("?", ".");
            s = s.Trim().Replace("\"", "\'");
            s = s.Trim().Replace("<", "[");
            s = s.Trim().Replace(">", "]");
            s = s.Trim().Replace("|", "^");
            return s;
        }

        public static bool IsRootSubDirectory(string root_path, string path)
        {
            DirectoryInfo root = new DirectoryInfo(root_path);
            DirectoryInfo dir = new DirectoryInfo(path);

            // FullName values are compared as exact, case-sensitive strings.
            if (root.FullName == dir.FullName)
                return true;

            bool result = false;

            // Climbs from path towards the drive root and succeeds as soon as a parent's full name
            // equals the root's.
            for (; dir.Parent != null; dir = dir.Parent)
            {
                if (dir.Parent.FullName == root.FullName)
                {
                    result = true;
                    break;
                }
            }

            return result;
        }

        public static string MD5Sum(byte[] source)
        {
            // Returns 32 lowercase hex characters with the dashes from BitConverter removed.
            return BitConverter.ToString(new MD5CryptoServiceProvider().ComputeHash(source)).Replace("-", "").ToLower();
        }

        public static string MD5Sum(string source)
        {
            // ASCII encoding turns every non-ASCII character into '?' before hashing.
            return MD5Sum(Encoding.ASCII.GetBytes(source));
        }

        public static string RemoveAcute(string str)
        {
            if (String.IsNullOrEmpty(str))
            {
                return String.Empty;
            }

            // Decomposition splits an accented letter into its base letter plus a combining mark,
            // so "é" becomes "e" plus a mark.
            str = str.Normalize(NormalizationForm.FormD);

            StringBuilder sb = new StringBuilder();
            foreach (char c in str.ToCharArray())
            {
                // Keeping only code points up to 127 drops the marks; letters with no ASCII base,
                // such as "ß", are dropped entirely.
                if (c <= 127)
                {
                    sb.Append(c);
                }
            }

            return sb.ToString();
        }

        public static bool IsSubDirectory(string path, string root_path)
        {
            root_path = Path.GetFullPath(root_path);
            path = Path.GetFullPath(path);

            // Appending the separator after the trimmed root keeps "C:\data2" from counting as
            // inside "C:\data"; the comparison is ordinal and case-sensitive.
            return path == root_path || path.StartsWith(root_path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Read only when the shared semaphore is first created; changing it later has no effect.
        /// </summary>
        static int multi_thread_max_threads = 10;

        /// <summary>
        /// Both runners acquire their slot through this property, which creates the semaphore on
        /// first access.
        /// </summary>
        static Semaphore MultiThreadThreadPoolSemaphore
        {
            get
            {
                if (multi_thread_thread_pool_semaphore == null)
                {
                    multi_thread_thread_pool_semaphore = new Semaphore(multi_thread_max_threads, multi_thread_max_threads);
                }
                return multi_thread_thread_pool_semaphore;
            }
        }

        /// <summary>
        /// Pairs a node that failed with the exception its Process call threw.
        /// </summary>
        [Serializable]
        public class MultiThreadFailedNodes<T>
        {
            public T Node;
            public Exception Exception;

            public MultiThreadFailedNodes(T node, Exception ex)
            {
                Node = node;
                Exception = ex;
            }

            public static string GetSummary(MultiThreadFailedNodes<T>[] failed_nodes)
            {
                string result = "";

                foreach (var fail in failed_nodes)
                {
                    Log.Error("Error for device {0}", fail.Node.ToString());
                    // Each failure adds a "\n\tnode:message" entry; an empty array gives "".
                    result += String.Format("\n\t{0}:{1}", fail.Node.ToString(), Log.GetExceptionMessage(fail.Exception));
                }

                return result;
            }
        }

        /// <summary>
        /// An exception thrown from Process is recorded as a failure rather than passed to the
        /// caller.
        /// </summary>
        public interface IMultiThreadProcess<T>
        {
            void Process(T node);
        }

        public interface IMultiThreadProgress<T>
        {
            /// <summary>
            /// Receives the nodes currently in progress and a whole-number percent; returning false
            /// asks the runner to stop launching nodes.
            /// </summary>
            bool ProgressUpdate(T[] current_objects, int percent);
        }

        public static MultiThreadFailedNodes<T>[] Execute<T>(bool multi_thread, T[] nodes, IMultiThreadProcess<T> MultiThreadProcess, IMultiThreadProgress<T> MultiThreadProgress) where T : IBaseObj
        {
            // Both paths collect per-node failures and return them instead of throwing.
            if (multi_thread)
            {
                return MultiThreadExecute(nodes, MultiThreadProcess, MultiThreadProgress);
            }
            return SingleThreadExecute(nodes, MultiThreadProcess, MultiThreadProgress);
        }


        /// <summary>
        /// State shared between a runner and all of its workers. Count and TotalCount feed the
        /// percent, CurrentObjects and FailedObjects are guarded by locking the lists themselves,
        /// and ThreadPoolSemaphore is null in inline mode.
        /// </summary>
        internal class MultiThreadCommonData<T>
        {
            internal bool AbortRequest;
            internal bool WaitingForFinalization;
            internal int TotalCount;
            internal int Count;
            internal IMultiThreadProcess<T> MultiThreadProcess;
            internal IMultiThreadProgress<T> MultiThreadProgress;
            internal List<T> CurrentObjects;
            internal List<MultiThreadFailedNodes<T>> FailedObjects;
            internal Semaphore ThreadPoolSemaphore;   

            internal bool CallProgress()
            {
                if (MultiThreadProgress != null)
                {
                    T[] nodes;
                    // A snapshot taken under the lock gives the callback a stable array while
                    // workers keep removing entries.
                    lock (CurrentObjects)
                    {
                        nodes = CurrentObjects.ToArray();
                    }
                    // Integer percent of nodes started, not finished: 3 of 8 gives 37, and an
                    // empty run reports 100.
                    int percent = (TotalCount == 0) ? 100 : (Count * 100 / TotalCount);

                    Log.Debug("MultiThreadExecute: progress callback {0} %", percent);

                    if (MultiThreadProgress.ProgressUpdate(nodes, percent))
                    {
                        return true;
                    }
                    else
                    {
                        // A declining callback sets AbortRequest, which the launch loop checks
                        // before each node.
                        AbortRequest = true;
                        return false;
                    }
                }
                else
                {
                    // With no callback registered the run always continues.
                    return true;
                }
            }
        }

        public static MultiThreadFailedNodes<T>[] MultiThreadExecute<T>(T[] nodes, IMultiThreadProcess<T> MultiThreadProcess, IMultiThreadProgress<T> MultiThreadProgress) where T : IBaseObj
        {
            // Per-call limit; the shared semaphore also caps all concurrent runs together at 10.
            int MAX_THREADS = 5;

            List<T> current_objects = new List<T>();
            List<MultiThreadFailedNodes<T>> failed_objects = new List<MultiThreadFailedNodes<T>>();

            Semaphore ThreadPoolSemaphore = new Semaphore(MAX_THREADS, MAX_THREADS);

            Log.Info("MultiThreadExecute on {0} nodes", nodes.Length);

            MultiThreadCommonData<T> common = new MultiThreadCommonData<T>();

            common.TotalCount = nodes.Length;
            common.MultiThreadProcess = MultiThreadProcess;
            common.MultiThreadProgress = MultiThreadProgress;
            common.CurrentObjects = current_objects;
            common.FailedObjects = failed_objects;
            common.ThreadPoolSemaphore = ThreadPoolSemaphore;

            foreach (T node in nodes)
            {
                if (common.AbortRequest)
                    break;

                // The per-call slot is taken first and then the shared one; each exit path below
                // releases both.
                ThreadPoolSemaphore.WaitOne();
                MultiThreadThreadPoolSemaphore.WaitOne();
                
                try
                {
                    // Counted at launch, so progress reaches 100 once the last node starts, before
                    // it finishes.
                    common.Count++;

                    lock (current_objects)
                    {
                        current_objects.Add(node);
                    }

                    if (!common.CallProgress())
                    {
                        // When stopping, this loop releases both slots, because no worker will be
                        // queued to release them.
                        MultiThreadThreadPoolSemaphore.Release();
                        ThreadPoolSemaphore.Release();
                        break;
                    }

                    MultiThreadData<T> data = new MultiThreadData<T>();
                    data.Node = node;
                    data.MultiThreadCommonData = common;

                    Log.Debug("Starting execution on {0}", node.Name);

                    // From here the worker owns both slots and releases them in its finally block.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(MultiThreadExecSingleNode<T>), data);                        
                }
                catch
                {
                    // If anything before queuing throws, the slots are returned so the final wait
                    // cannot hang; that node is then neither processed nor listed as failed.
                    MultiThreadThreadPoolSemaphore.Release();
                    ThreadPoolSemaphore.Release();
                }
            }

            // From now on, each worker that finishes reports progress itself, so the callback sees
            // the in-flight nodes drain.
            common.WaitingForFinalization = true;

            // Taking back all five per-call slots blocks until every queued worker has released
            // its slot, that is, until all have finished.
            for (int i = 0; i < MAX_THREADS; ++i)
            {
                ThreadPoolSemaphore.WaitOne();
            }

            return failed_objects.ToArray();
        }

        public static MultiThreadFailedNodes<T>[] SingleThreadExecute<T>(T[] nodes, IMultiThreadProcess<T> MultiThreadProcess, IMultiThreadProgress<T> MultiThreadProgress) where T : IBaseObj
        {
            List<MultiThreadFailedNodes<T>> failed_objects = new List<MultiThreadFailedNodes<T>>();
            List<T> current_objects = new List<T>();

            MultiThreadCommonData<T> common = new MultiThreadCommonData<T>();

            common.TotalCount = nodes.Length;
            common.MultiThreadProcess = MultiThreadProcess;
            common.MultiThreadProgress = MultiThreadProgress;
            common.CurrentObjects = current_objects;
            common.FailedObjects = failed_objects;
            common.ThreadPoolSemaphore = null;

            foreach (T node in nodes)
            {
                if (common.AbortRequest)
                    break;

                // Inline runs still take a shared slot, so they count against the process-wide
                // limit of 10; MultiThreadExecSingleNode releases it.
                MultiThreadThreadPoolSemaphore.WaitOne();

                try
                {
                    common.Count++;

                    // Only the node being processed is listed as current.
                    current_objects.Clear();
                    current_objects.Add(node);

                    if (!common.CallProgress())
                    {
                        MultiThreadThreadPoolSemaphore.Release();
                        break;
                    }

                    MultiThreadData<T> data = new MultiThreadData<T>();
                    data.Node = node;
                    data.MultiThreadCommonData = common;

                    // Runs on the calling thread; since WaitingForFinalization stays false,
                    // progress is reported only before each node.
                    MultiThreadExecSingleNode<T>(data);
                }
                catch
                {
                    // Returns the shared slot if a step before the inline call throws.
                    MultiThreadThreadPoolSemaphore.Release();
                }
            }

            return failed_objects.ToArray();
        }

        /// <summary>
        /// Per-node state object passed through ThreadPool.QueueUserWorkItem.
        /// </summary>
        internal class MultiThreadData<T>
        {
            internal T Node;
            internal MultiThreadCommonData<T> MultiThreadCommonData;
        }

        private static void MultiThreadExecSingleNode<T>(object o) where T : IBaseObj
        {
            try
            {
                MultiThreadData<T> data = (MultiThreadData<T>)o;

                try
                {
                    try
                    {
                        data.MultiThreadCommonData.MultiThreadProcess.Process(data.Node);

                        Log.Debug("Execution done for {0}", data.Node.Name);
                    }
                    catch (Exception ex)
                    {
                        // A failing node is logged and recorded under a lock, because several
                        // workers can add to the list at once.
                        Log.Error("Execution failed on {0}: {1}", data.Node.Name, ex);

                        lock (data.MultiThreadCommonData.FailedObjects)
                        {
                            data.MultiThreadCommonData.FailedObjects.Add(new MultiThreadFailedNodes<T>(data.Node, ex));
                        }
                    }

                    if (data.MultiThreadCommonData.CurrentObjects != null)
                    {
                        lock (data.MultiThreadCommonData.CurrentObjects)
                        {
                            // Removing the node here keeps the progress snapshot limited to nodes
                            // still running.
                            data.MultiThreadCommonData.CurrentObjects.Remove(data.Node);
                        }

                        if (data.MultiThreadCommonData.WaitingForFinalization)
                        {                        
                            // The return value is ignored; a decline at this stage only sets
                            // AbortRequest, which the loop no longer reads.
                            data.MultiThreadCommonData.CallProgress();
                        }
                    }
                }
                finally
                {
                    // The shared slot is released through the field, which the runner has already
                    // created by reading the property.
                    if (multi_thread_thread_pool_semaphore != null)
                    {
                        multi_thread_thread_pool_semaphore.Release();
                    }

                    // The per-call semaphore exists only in threaded mode.
                    if (data.MultiThreadCommonData.ThreadPoolSemaphore != null)
                    {
                        data.MultiThreadCommonData.ThreadPoolSemaphore.Release();
                    }
                }
            }
            catch (Exception e)
            {
                // Nothing escapes to the thread-pool thread, where an unhandled exception would
                // end the process.
                Log.Error("MultiThreadExecSingleNode failed: {0}", e);
            }
        }

        public class ContractResolver : DataContractResolver
        {
            public override bool TryResolveType(Type dataContractType, Type declaredType, DataContractResolver knownTypeResolver, out System.Xml.XmlDictionaryString typeName, out System.Xml.XmlDictionaryString typeNamespace)
            {
                // Types the standard resolver knows keep their contract names; any other type is
                // named by its full CLR name, with its assembly's full name as the namespace.
                if (!knownTypeResolver.TryResolveType(dataContractType, declaredType, null, out typeName, out typeNamespace))
                {
                    XmlDictionary dictionary = new XmlDictionary();
                    typeName = dictionary.Add(dataContractType.FullName);
                    typeNamespace = dictionary.Add(dataContractType.Assembly.FullName);
                }

                // Always returns true, so no runtime type is rejected during serialization.
                return true;
            }

            public override Type ResolveName(string typeName, string typeNamespace, Type declaredType, DataContractResolver knownTypeResolver)
            {
                // The fallback joins the name and namespace written by TryResolveType into an
                // assembly-qualified name and loads that type.
                return knownTypeResolver.ResolveName(typeName, typeNamespace, declaredType, null) ?? System.Type.GetType(typeName + ", " + typeNamespace);
            }
        }

        #region Static AppBase

        /// <summary>
        /// Set once when the class is initialised: the entry assembly's file path including the
        /// file name, or "DefaultConfig" when no managed entry assembly exists.
        /// </summary>
        public static string AppBase = (Assembly.GetEntryAssembly() != null ? Assembly.GetEntryAssembly().Location : "DefaultConfig");

        #endregion

    }
}
