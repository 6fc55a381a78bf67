/*
 * Checks connector parts apart from document handling: the menu built from the resource loader, a
 * resource message for each result ID, the PDF page append, the preferences sheet round trip
 * through the registry settings, and the routing of the connector's static log. The menu test
 * changes a stored setting and sets it back to 0 at its end, which matters because the support
 * file runs all tests one at a time against shared static state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DMSConnector;
using DmsNetCommon;
using OnBaseConnectorCore.Properties;
using Xunit;

namespace OnBaseConnectorCore.Tests
{
	public class ConnectorPartsTests
	{
		[Fact]
		public void MenuHasOpenSaveAndPropertiesAndEmbeddedConnectorsAddASecondSave()
		{
			var connector = new Connector();
			// The setting starts at 0 so the base menu is checked whatever an earlier run stored.
			// The loader is expected to pick up a change only in Update, so each change is
			// followed by Update before the list is built.
			connector.registrySettings.SetInt("EmbeddedConnectors", 0);
			var loader = new OBResourceLoader();
			loader.Update();
			var items = MenuItemList.Create(OBResourceLoader.menuDefinitions, loader);

			Assert.Equal(new[] { Resources.MenuOpen, Resources.MenuSave, Resources.MenuDocProps }, items.Select(i => i.text));
			Assert.Equal(new[] { Resources.MenuOpenTooltip, Resources.MenuSaveTooltip, Resources.MenuDocPropsTooltip }, items.Select(i => i.tooltip));
			Assert.Equal(new[] { CallbackType.CALLBACK_OPEN, CallbackType.CALLBACK_SAVE, CallbackType.CALLBACK_MENUITEM }, items.Select(i => i.cbType).ToArray());
			// Open carries menu item ID 0, while Save and Properties carry their enum values.
			Assert.Equal(new[] { 0, (int)MenuItemId.Save, (int)MenuItemId.DocumentProperties }, items.Select(i => i.menuItemId));
			// Every item must carry a big icon handle.
			Assert.All(items, i => Assert.NotEqual(IntPtr.Zero, i.hIconBig));

			connector.registrySettings.SetInt("EmbeddedConnectors", 1);
			loader.Update();
			items = MenuItemList.Create(OBResourceLoader.menuDefinitions, loader);
			// With the setting at 1, a fourth item, a second save callback, comes after the three
			// base items.
			Assert.Equal(4, items.Count);
			Assert.Equal(CallbackType.CALLBACK_SAVE, items[3].cbType);
			// A further Update while the setting is still 1 is expected to throw. The reset that
			// follows keeps later tests on the base menu.
			Assert.Throws<InvalidProgramException>(() => loader.Update());
			connector.registrySettings.SetInt("EmbeddedConnectors", 0);
		}

		[Fact]
		public void EveryErrorIdHasItsResourceMessage()
		{
			// One ID is matched against its exact resource text. The loop then requires a
			// non-empty message for each other ID, with OK and Canceled exempt.
			Assert.Equal(Resources.ErrMsgNoSaveReadOnly, new COR_GeneralError(ConnectorOperationResultID.NoSaveReadOnly).ToErrorMsg());
			foreach (ConnectorOperationResultID id in Enum.GetValues(typeof(ConnectorOperationResultID)))
			{
				if (id != ConnectorOperationResultID.OK && id != ConnectorOperationResultID.Canceled)
				{
					// The ID's name is the failure message, so a failing run names the entry that
					// has no text.
					Assert.False(string.IsNullOrEmpty(new COR_GeneralError(id).ToErrorMsg()), id.ToString());
				}
			}
		}

		[Fact]
		public void AppendMergesThePagesAndRefusesADestinationThatIsNoPdf()
		{
			var destination = Session.MakePdf(2);
			// The second argument receives the pages: 2 + 3 gives 5. A result of 0 goes with
			// success.
			Assert.Equal(0, new PdfAttach().Append(Session.MakePdf(3), destination));
			Assert.Equal(5, Session.PageCount(destination));

			// A text file with a .pdf extension, used as the destination, is expected to give 1.
			var text = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
			File.WriteAllText(text, "no pdf");
			Assert.Equal(1, new PdfAttach().Append(destination, text));
		}

		[Fact]
		public void PreferencesPageShowsTheStoredLoginAndStoresTheEditedOne()
		{
			// A new Session stores data source "Demo" and its default user in the registry
			// settings, and the sheet is expected to show them.
			var connector = new Session().Connector;
			var sheet = new PropertySheet2(connector);
			// Find searches child controls recursively, and Single requires each name to occur
			// once.
			Func<string, Control> field = name => sheet.Controls.Find(name, true).Single();
			Assert.Equal("Demo", field("DataSource").Text);
			Assert.Equal("alice", field("Username").Text);

			// Edits on the controls reach the registry settings only through UpdateData, which is
			// called with the sheet's window handle.
			field("Username").Text = "bob";
			((CheckBox)field("TrustedLogin")).Checked = true;
			((IPropertyPageHandler)connector).UpdateData(sheet.Handle.ToInt32());
			Assert.Equal("bob", connector.registrySettings.Username);
			Assert.True(connector.registrySettings.TrustedLogin);
			// GetSheet finds the sheet by its handle and gives null for any other handle.
			Assert.Same(sheet, PropertySheet2.GetSheet(sheet.Handle.ToInt32()));
			Assert.Null(PropertySheet2.GetSheet(sheet.Handle.ToInt32() + 1));
		}

		[Fact]
		public void SetLogRoutesTheConnectorsLogToTheListener()
		{
			var log = new StringWriter();
			Connector.SetLog(new TextWriterTraceListener(log), "Verbose");
			new Connector().ShowError("server down", null);
			// Flush pushes traced output into the StringWriter before it is read.
			Connector.Log.Flush();
			Assert.Contains("OnBaseAPI error: server down", log.ToString());
		}
	}
}
