/*
 * Round-trips a sample Order graph through each serializer the library offers and checks the
 * result with AssertSample. Order holds scalars, an enum, an array, a nested Address, a list and
 * an object member. Depot derives from Address so a member can hold a derived type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using DRARITEC;
using Xunit;

namespace DRARITEC.Tests
{
	[Serializable, DataContract]
	public class Order
	{
		[DataMember] public int Id;
		[DataMember] public string Name;
		[DataMember] public bool Paid;
		[DataMember] public Kind Kind;
		[DataMember] public int[] Lines;
		[DataMember] public Address Ship;
		[DataMember] public List<string> Notes = new List<string>();
		[DataMember] public object Tag;
	}

	[Serializable, DataContract]
	public class Address
	{
		[DataMember] public string City;
		[DataMember] public DateTime Since;
	}

	[DataContract]
	public class Depot : Address
	{
		[DataMember] public int Docks;
	}

	public class XmlTests
	{
		static Order Sample()
		{
			// Tag stays null here; DataContractFileRoundTrip sets it.
			return new Order { Id = 7, Name = "first", Paid = true, Kind = Kind.Data, Lines = new[] { 3, 4 },
				Ship = new Address { City = "Lyon", Since = new DateTime(2020, 1, 2, 3, 4, 5) }, Notes = { "a", "b" } };
		}

		static void AssertSample(Order o)
		{
			Assert.Equal(new object[] { 7, "first", true, Kind.Data, "Lyon", new DateTime(2020, 1, 2, 3, 4, 5) },
				new object[] { o.Id, o.Name, o.Paid, o.Kind, o.Ship.City, o.Ship.Since });
			Assert.Equal(new[] { 3, 4 }, o.Lines);
			Assert.Equal(new[] { "a", "b" }, o.Notes);
		}

		[Fact]
		public void ShallowCopyIsShallowEqual()
		{
			Order order = Sample(), copy = new Order();
			Utils.ShallowCopy(copy, order);
			Assert.True(Utils.ShallowEquality(copy, order));
			copy.Name = null;
			Assert.False(Utils.ShallowEquality(copy, order));
		}

		[Fact]
		public void MapSerializesToXmlAndBack()
		{
			// Registering Order lets Deserialize map the Order root element back to its type.
			Map.RegisterType(typeof(Order));
			var map = new Map();
			string xml = map.Serialize(Sample());
			// Simple members are written as attributes on an element named after the type.
			Assert.Contains("<Order Id=\"7\" Paid=\"true\" Kind=\"Data\">", xml);
			AssertSample((Order)map.Deserialize(xml));
			// The same XML still reads after its declaration is cut off.
			AssertSample((Order)map.Deserialize(xml.Substring(xml.IndexOf("?>") + 2)));
			// A char and a Type value also round-trip when the target type is passed in.
			Assert.Equal('A', map.Deserialize(map.SerializeToXmlDocument('A').DocumentElement, typeof(char)));
			Assert.Equal(typeof(Order), map.Deserialize(map.SerializeToXmlDocument(typeof(Order)).DocumentElement, typeof(Type)));

			var doc = new XmlDocument();
			doc.LoadXml("<p><Ship City=\"x\"><City>Nice</City></Ship></p>");
			// Ship carries City both as an attribute and as a child element, and the child's value
			// is the one read.
			Assert.Equal("Nice", ((Address)map.Deserialize(doc.DocumentElement.FirstChild, typeof(Address))).City);
			Assert.Throws<ExceptionFmt>(() => map.Deserialize("<?xml version=\"1.0\"?><Unknown />"));
			Assert.Throws<ExceptionFmt>(() => map.Deserialize(doc.DocumentElement, typeof(Address)));
		}

		[Fact]
		public void DataContractFileRoundTrip()
		{
			string file = Path.GetTempFileName();
			try
			{
				Order tagged = Sample();
				// An object member keeps its runtime type, so the boxed 5 comes back as an int.
				tagged.Tag = 5;
				XmlDataContract.SaveToFile(tagged, file);
				AssertSample(XmlDataContract.LoadFromFile<Order>(file));
				Assert.Equal(5, XmlDataContract.LoadFromFile<Order>(file).Tag);

				// A member holding a derived type is written with its type name (i:type).
				File.WriteAllText(file, "<Order xmlns:i=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns=\"http://schemas.datacontract.org/2004/07/DRARITEC.Tests\">" +
					"<Ship i:type=\"Depot\"><City>Oslo</City><Docks>4</Docks></Ship></Order>");
				Assert.Equal(4, ((Depot)XmlDataContract.LoadFromFile<Order>(file).Ship).Docks);
			}
			finally { File.Delete(file); }
		}

		[Fact]
		public void UtilsSerialisersRoundTrip()
		{
			// Each pair writes and reads back in its own format. The contract pair takes the type
			// on both sides, and the Net pair takes it on neither.
			AssertSample((Order)Utils.XmlBytesToObject(Utils.XmlObjectToBytes(Sample()), typeof(Order)));
			AssertSample(Utils.XmlStringToObjectGeneric<Order>(Utils.XmlObjectToStringGeneric(Sample(), null), null));
			AssertSample((Order)Utils.ContractBytesToObject(Utils.ContractObjectToBytes(Sample(), typeof(Order)), typeof(Order)));
			AssertSample((Order)Utils.NetContractBytesToObject(Utils.NetContractObjectToBytes(Sample())));
			AssertSample(Utils.BytesToObject<Order>(Utils.ObjectToBytes<Order>(Sample())));
			Assert.Equal(-5, Utils.BytesToObject<int>(Utils.ObjectToBytes<int>(-5)));
			// Two bytes that hold no serialized Order give null instead of an exception.
			Assert.Null(Utils.BytesToObject<Order>(new byte[] { 1, 2 }));
		}
	}
}
