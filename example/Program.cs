// The host's part: the PDF editor's calls to the connector, in the editor's order.
using System;
using System.IO;
using DMSConnector;
using OnBaseConnectorCore;

namespace Example
{
	/// <summary>
	/// Runs the connector end to end against the console: it lists the menu, opens and saves each
	/// selected document, and can add a file given as the first argument before shutting down.
	/// </summary>
	public static class Program
	{
		public static void Main(string[] args)
		{
			var connector = new Connector();
			connector.ParentWindow = 0;
			connector.Init(null, "en-US");

			int count;
			string title;
			connector.MenuGetNumberOfItems(out count, out title);
			Console.WriteLine(title + ": " + count + " menu items");
			// Stays 0 unless an item reports CALLBACK_SAVE. This is the item id that
			// DocPrepareSave receives below.
			int saveItemId = 0;
			for (int i = 0; i < count; i++)
			{
				int menuItemId, cbType, hIconBig, hIconSmall;
				string text, tooltip;
				bool isPartOfToolbar, enabledWithoutDoc;
				connector.MenuGetMenuItem(i, out menuItemId, out text, out tooltip, out isPartOfToolbar, out cbType, out hIconBig, out hIconSmall, out enabledWithoutDoc);
				Console.WriteLine(menuItemId + " " + text + " (" + tooltip + ")");
				// If several items have the save callback type, the last one wins.
				if (cbType == (int)CallbackType.CALLBACK_SAVE)
				{
					saveItemId = menuItemId;
				}
			}

			string[] docIds;
			connector.DocSelectFiles(SelectType.SELECT_DEFAULT, 0, out docIds);
			// A null docIds is treated as an empty selection, so the loop body never runs.
			foreach (var docId in docIds ?? new string[0])
			{
				connector.DocOpen(docId, OpenMode.OPEN_READWRITE);
				Console.WriteLine(connector.DocGetTitle(docId) + ": " + connector.DocGetLocalFile(docId));

				string targetFileName, newDocId;
				// DocPrepareSave picks the file that DocSave will read. When that differs from the
				// local copy, the local file is copied over it (overwriting) so the saved file
				// carries the document's content.
				connector.DocPrepareSave(docId, saveItemId, null, out targetFileName);
				if (targetFileName != connector.DocGetLocalFile(docId))
				{
					File.Copy(connector.DocGetLocalFile(docId), targetFileName, true);
				}
				connector.DocSave(docId, targetFileName, out newDocId);
				connector.DocClose(docId, 0);
				// DocSave can report a second document in newDocId. When it does, that document is
				// closed as well, after the original.
				if (newDocId != null)
				{
					connector.DocClose(newDocId, 0);
				}
			}

			if (args.Length > 0)
			{
				// The title is the file name without its extension, so "C:\scan\invoice.pdf" is
				// added as "invoice". A null result prints "nothing".
				var added = connector.DocAddNew(args[0], Path.GetFileNameWithoutExtension(args[0]), null);
				Console.WriteLine("Added: " + (added == null ? "nothing" : connector.DocGetTitle(added)));
			}
			connector.Shutdown();
		}
	}
}
