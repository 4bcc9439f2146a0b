/*
 * Checks the Map attribute serializer: Raw.ObjectToRaw writes mapped fields in Map index order,
 * and RawMap or Raw.RawToObject reads them back. Frame covers every MapType and both byte orders.
 * Versioned covers fields left out by a condition member, a minimum version or an optional tail. A
 * last test pins known checksum values.
 */
using System;
using System.IO;
using System.Text;
using DRARITEC;
using Xunit;

namespace DRARITEC.Tests
{
	public enum Kind { None, Data, Ack }
	/// <summary>
	/// Value gives each member a number that GetEnumForValue searches below.
	/// </summary>
	public enum Speed { [Value(10)] Slow, [Value(100)] Fast }

	public class Inner
	{
		[Map(0, MapType.uint8)] public int A;
		[Map(1, MapType.uint8, ArraySize = 2)] public byte[] B;
	}

	/// <summary>
	/// Fields without an Endianness argument are written big-endian, as Be and Signed show.
	/// </summary>
	public class Frame
	{
		[Map(0, MapType.uint8)] public Kind Kind;
		[Map(1, MapType.uint16, Endianness.LittleEndian)] public ushort Le;
		[Map(2, MapType.uint16)] public ushort Be;
		[Map(3, MapType.sint16)] public short Signed;
		[Map(4, MapType.uint24)] public int U24;
		[Map(5, MapType.sint32, Endianness.LittleEndian)] public int S32;
		/// <summary>
		/// High and Low share one byte, 3 bits plus 5 bits.
		/// </summary>
		[Map(6, MapType.bitfield, NumBits = 3)] public int High;
		[Map(7, MapType.bitfield, NumBits = 5)] public int Low;
		[Map(8, MapType.char8, ArraySize = 4)] public string Code;
		/// <summary>
		/// Stored as the value divided by Scale, so 21 is sent as 42.
		/// </summary>
		[Map(9, MapType.uint8, Scale = 0.5)] public double Half;
		[Map(10, MapType.float32)] public float F;
		[Map(11, MapType.structure)] public Inner In;
		[Map(12, MapType.null_terminated_string)] public string Text;
	}

	public class Versioned
	{
		/// <summary>
		/// Version and HasExtra carry no Map and are not written. They only decide which mapped
		/// fields are.
		/// </summary>
		public int Version;
		public bool HasExtra;
		[Map(0, MapType.uint8)] public int A;
		[Map(1, MapType.uint8, ConditionMember = "HasExtra")] public int Extra;
		[Map(2, MapType.uint8, VersionLo = 2)] public int V2;
		[Map(3, MapType.uint8, Optional = true)] public int Tail;
	}

	public class RawTests
	{
		[Fact]
		public void MapsEveryTypeToBytesAndBack()
		{
			var frame = new Frame { Kind = Kind.Ack, Le = 0x1234, Be = 0x1234, Signed = -2, U24 = 0x010203, S32 = -2, High = 5, Low = 3,
				Code = "AB", Half = 21, F = 1.5f, In = new Inner { A = 7, B = new byte[] { 8, 9 } }, Text = "hi" };
			byte[] raw = Raw.ObjectToRaw(frame);
			// Traced: Kind.Ack is 02, Le 0x1234 is 34 12 and Be is 12 34, and -2 as sint16 is FF
			// FE. High 5 and Low 3 pack to (5 << 5) | 3 = 0xA3, "AB" is padded with zeros to four
			// bytes, and "hi" ends with a 00 terminator, 30 bytes in all.
			Assert.Equal("02.34.12.12.34.FF.FE.01.02.03.FE.FF.FF.FF.A3.41.42.00.00.2A.3F.C0.00.00.07.08.09.68.69.00", Utils.BufToHexStr(raw));
			// RawSize must agree with the length actually written.
			Assert.Equal(raw.Length, Raw.RawSize(frame));

			Frame back = RawMap<Frame>.Create(raw);
			Assert.Equal(Kind.Ack, back.Kind);
			Assert.Equal(new object[] { 0x1234, 0x1234, -2, 0x010203, -2, 5, 3, "AB", 21.0, 1.5f, 7, "hi" },
				new object[] { (int)back.Le, (int)back.Be, (int)back.Signed, back.U24, back.S32, back.High, back.Low, back.Code, back.Half, back.F, back.In.A, back.Text });
			Assert.Equal(new byte[] { 8, 9 }, back.In.B);
			// With every other member at its default, including a null In and a null Code, the
			// frame still encodes and the text comes back.
			Assert.Equal("z", RawMap<Frame>.Create(Raw.ObjectToRaw(new Frame { Text = "z" })).Text);
		}

		[Fact]
		public void ConditionVersionOptionalAndSizeErrors()
		{
			var v = new Versioned { Version = 1, HasExtra = false, A = 1, Extra = 2, V2 = 3, Tail = 4 };
			// Version 1 is below V2's VersionLo of 2 and HasExtra is false, so only A and Tail are
			// written.
			Assert.Equal(new byte[] { 1, 4 }, Raw.ObjectToRaw(v));
			v.Version = 2; v.HasExtra = true;
			Assert.Equal(new byte[] { 1, 2, 3, 4 }, Raw.ObjectToRaw(v));

			var r = new Versioned { Version = 2, HasExtra = true };
			// Three bytes fill A, Extra and V2. The optional Tail is absent and stays 0, and the
			// return value is the number of bytes read.
			Assert.Equal(3, Raw.RawToObject(r, new byte[] { 5, 6, 7 }, true));
			Assert.Equal(0, r.Tail);
			// Two bytes leave the required V2 unfilled. Five bytes exceed the four the mapping can
			// read and are refused as well.
			Assert.Contains("too short", Assert.Throws<ExceptionFmt>(() => Raw.RawToObject(r, new byte[] { 5, 6 }, true)).Message);
			Assert.Contains("does not match", Assert.Throws<ExceptionFmt>(() => Raw.RawToObject(r, new byte[] { 5, 6, 7, 8, 9 }, true)).Message);
			// Seven characters do not fit Code's ArraySize of 4.
			Assert.Throws<ExceptionFmt>(() => Raw.ObjectToRaw(new Frame { Code = "TOOLONG", In = new Inner { B = new byte[2] }, Text = "" }));
			// JustAbove picks the member whose Value is the nearest one above 50, here Fast at
			// 100.
			Assert.Equal(Speed.Fast, Utils.GetEnumForValue<Speed, int>(50, (a, b) => a - b, Utils.EnumForValueMode.JustAbove));
		}

		[Fact]
		public void ChecksumsOfKnownData()
		{
			byte[] data = Encoding.ASCII.GetBytes("123456789");
			// 0xD64E is the expected CRC of the nine-digit check string. The offset overload must
			// give the same value over bytes 2 to 10 of the framed copy.
			Assert.Equal(0xD64E, Checksum.Crc16_CCITT(data));
			byte[] framed = Encoding.ASCII.GetBytes("xx123456789yy");
			Assert.Equal(Checksum.Crc16_CCITT(data), Checksum.Crc16_CCITT(framed, 2, data.Length));

			string file = Path.GetTempFileName();
			try
			{
				File.WriteAllText(file, "abc");
				// This is the MD5 of "abc", formatted as dash-separated uppercase hex pairs.
				Assert.Equal("90-01-50-98-3C-D2-4F-B0-D6-96-3F-7D-28-E1-7F-72", Checksum.MD5HashFile(file));
			}
			finally { File.Delete(file); }
			// The file was deleted in the finally block, so hashing it now throws.
			Assert.Throws<FileNotFoundException>(() => Checksum.MD5HashFile(file));
		}
	}
}
