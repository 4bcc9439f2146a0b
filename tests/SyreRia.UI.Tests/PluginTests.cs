/*
 * Round-trips plugin lists and plugin messages through their text form. The test data carries ';',
 * ',', '\', '&', empty and unset values, and four malformed inputs must throw. Messages also
 * accept a shorter record and skip a record with the wrong number of fields.
 */
using System;
using System.Linq;
using SyreRia.UI.Plugin;
using Xunit;

namespace SyreRiaUI.Tests
{
	// J24: the plugin list, its items and the plugin messages cross HTTP serialised
	public class PluginTests
	{
		[Fact]
		public void PluginListSerialisesAndDeserialisesBack()
		{
			// The names and labels hold the separators and the escape character, so the round trip
			// proves the escaping. The last plugin's item has no Items set at all.
			var plugins = new[]
			{
				new Plugin { Name = "Mail; Calendar", Items = new[]
				{
					new PluginItem { Name = "inbox", Label = "Inbox, unread", PanelUrl = "http://paris.sites.example/Mail?a=1&b={user_login}", Width = 800, Height = 600, Items = new[]
					{
						new PluginItem { Name = "sub", Label = "Sub\\folder", PanelUrl = null, Width = 1, Height = 2, Items = new PluginItem[0] },
					} },
					new PluginItem { Name = "contacts", Label = "Contacts", PanelUrl = "", Width = 640, Height = 480, Items = new PluginItem[0] },
				} },
				new Plugin { Name = "Phone", Items = new PluginItem[0] },
				new Plugin { Name = "", Items = new[] { new PluginItem { Name = "leaf", Label = "Leaf" } } },
			};

			var back = Plugin.Deserialize(Plugin.Serialize(plugins));

			Assert.Equal(new[] { "Mail; Calendar", "Phone", "" }, back.Select(p => p.Name));
			var inbox = back[0].Items[0];
			Assert.Equal(new object[] { "inbox", "Inbox, unread", "http://paris.sites.example/Mail?a=1&b={user_login}", 800, 600 }, new object[] { inbox.Name, inbox.Label, inbox.PanelUrl, inbox.Width, inbox.Height });
			Assert.Equal("Sub\\folder", inbox.Items.Single().Label);
			Assert.Equal(2, inbox.Items[0].Height);
			Assert.Equal("contacts", back[0].Items[1].Name);
			Assert.Empty(back[1].Items);
			// Items that were never set come back as an empty array.
			Assert.Empty(back[2].Items.Single().Items);
		}

		[Fact]
		public void MalformedPluginDataIsRefused()
		{
			// Assert.Throws requires this exact type, so malformed data must raise a plain
			// Exception and not a subclass. The fourth case is "wide" where a number belongs.
			Assert.Throws<Exception>(() => Plugin.Deserialize("Mail;"));
			Assert.Throws<Exception>(() => PluginItem.Deserialize("x,"));
			Assert.Throws<Exception>(() => PluginItem.Deserialize("1,a,A,,wide,600,0,,"));
			Assert.Throws<Exception>(() => PluginItem.Deserialize("1,a,A,"));
		}

		[Fact]
		public void PluginMessagesSerialiseBackAndAcceptTheShortForm()
		{
			var message = new PluginMessage { PluginName = "Mail", PluginMessageId = "7", Type = MessageType.Popup, Message = "New mail; from a, b", ResolutionUrl = "http://x.example/?q=1", Width = 400, Height = 200, IconUrl = PluginMessage.IconUrlWarning };
			string data = PluginMessage.Serialize(new[] { message, new PluginMessage { PluginName = "Drive", PluginMessageId = "1", Type = MessageType.Error, Message = "Down" } });

			// Two records are appended: "Old…", the short five-field form, and "Bad…", which has
			// six fields. The expected count of 3 shows that "Bad…" is skipped, not thrown on.
			var back = PluginMessage.Deserialize(data + "Old,2,0,Short form,;Bad,3,0,Too,few,9;");

			Assert.Equal(3, back.Length);
			Assert.Equal(new object[] { "Mail", "7", MessageType.Popup, "New mail; from a, b", "http://x.example/?q=1", 400, 200, "syreria://warning" },
				new object[] { back[0].PluginName, back[0].PluginMessageId, back[0].Type, back[0].Message, back[0].ResolutionUrl, back[0].Width, back[0].Height, back[0].IconUrl });
			Assert.Equal("Down", back[1].Message);
			// The short form gets the default size of 320 by 240 and an empty icon.
			Assert.Equal(new object[] { "Short form", 320, 240, "" }, new object[] { back[2].Message, back[2].Width, back[2].Height, back[2].IconUrl });

			string name, id;
			Assert.True(PluginMessage.DeserializeId(message.SerializeId(), out name, out id));
			Assert.Equal("Mail/7", name + "/" + id);
			// This form is refused: the call returns false instead of throwing.
			Assert.False(PluginMessage.DeserializeId("Mail.v1.7", out name, out id));
		}
	}
}
