/*
 * Tests how the connector recognises files handed over by the server's client, either through a
 * registry entry keyed by file name or through a named pipe named after the file. It also checks
 * how such bound documents behave in save preparation. The hand-over bytes come from
 * Session.HandOver: document, revision, ticks and a session GUID. A second class covers the
 * properties output, menu item states, and error reporting with the server's message.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using DMSConnector;
using DmsNetCommon;
using Xunit;

namespace OnBaseConnectorCore.Tests
{
	public class HandOverTests
	{
		private readonly Session session = new Session();

		[Fact]
		public void RegistryEntryGivesABoundCheckedOutDocumentOnce()
		{
			var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
			// The entry is keyed by file name only, so the folder part of the path plays no part.
			session.Connector.registrySettings.AddUnityDoc(Path.GetFileName(file), Session.HandOver(1, 1));
			var doc = session.Connector.GetDocumentByUniqId(session.Connector.FileIsFromDms(file));

			Assert.True(doc.IsBound);
			Assert.True(doc.IsCheckedOut);
			Assert.Equal(1, doc.OnBaseId);
			// The bound document keeps the exact path it was recognised by.
			Assert.Equal(file, doc.LocalFileName);
			byte[] info;
			DateTime written;
			// Recognition consumes the entry: it is gone, and a second lookup of the same file
			// gives null.
			Assert.False(session.Connector.registrySettings.CheckUnityDoc(Path.GetFileName(file), out info, out written));
			Assert.Null(session.Connector.FileIsFromDms(file));

			// A document the repository doesn't know is tracked unchecked-out and blocks no later open.
			session.Connector.registrySettings.AddUnityDoc(Path.GetFileName(file), Session.HandOver(99, 0));
			var unknown = session.Connector.FileIsFromDms(file);
			// An unknown document's title is expected to be "???".
			Assert.Equal("???", session.Connector.DocGetTitle(unknown));
			Assert.False(session.Connector.GetDocumentByUniqId(unknown).IsCheckedOut);
			var memo = session.Select(2);
			memo.Open(OpenMode.OPEN_READWRITE);
			Assert.True(memo.IsCheckedOut);
		}

		[Fact]
		public async Task PipeNamedAfterTheFileIsRecognised()
		{
			session.Connect();
			var name = Guid.NewGuid() + ".pdf";
			// The server exists before FileIsFromDms runs so the connector can find the pipe. The
			// write runs on a task because WaitForConnection blocks until the connector connects.
			using (var server = new NamedPipeServerStream(name, PipeDirection.Out))
			{
				var info = Session.HandOver(2, 0);
				var send = Task.Run(() =>
				{
					server.WaitForConnection();
					server.Write(info, 0, info.Length);
				});
				// Only the file name has to match the pipe name; the directory part is the temp
				// path.
				var id = session.Connector.FileIsFromDms(Path.Combine(Path.GetTempPath(), name));
				await send;
				Assert.Equal(2, session.Connector.GetDocumentByUniqId(id).OnBaseId);
			}
		}

		[Fact]
		public void PrepareSaveOverwritesABoundFileSkipsTheCloseTimeCallAndAbortsOnCancel()
		{
			var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
			session.Connector.registrySettings.AddUnityDoc(Path.GetFileName(file), Session.HandOver(1, 1));
			string target;
			// For a bound file and menu Save, the target is the bound file itself.
			session.Connector.DocPrepareSave(session.Connector.FileIsFromDms(file), (int)MenuItemId.Save, null, out target);
			Assert.Equal(file, target);

			var doc = session.Select(2);
			doc.Open(OpenMode.OPEN_READWRITE);
			// Menu item 0 is expected to return the fixed text "does not matter" without asking
			// anything.
			session.Connector.DocPrepareSave(doc.UniqueId, 0, null, out target);
			Assert.Equal("does not matter", target);

			// An empty answer cancels the save dialog, and the COM exception must carry exactly
			// this error code.
			session.Answer("");
			var e = Assert.Throws<COMException>(() => session.Connector.DocPrepareSave(doc.UniqueId, (int)MenuItemId.Save, null, out target));
			Assert.Equal(-2147221492, e.ErrorCode);
		}
	}

	public class PropertiesAndErrorsTests
	{
		[Fact]
		public void PropertiesShowTheOpenedDocument()
		{
			var session = new Session();
			var doc = session.Select(1);
			doc.Open(OpenMode.OPEN_READWRITE);
			// Answer with no lines still swaps Console.Out, so Output collects the properties
			// text.
			session.Answer();
			session.Connector.MenuAction((int)MenuItemId.DocumentProperties, doc.UniqueId);
			var output = session.Output.ToString();
			Assert.Contains("ID: 1", output);
			Assert.Contains("Keyword Customer: Miller", output);
			Assert.Contains("Revision 1: PDF", output);
			Assert.Contains("Opened revision: 1", output);
		}

		[Fact]
		public void MenuStateFollowsTrackingAndSaveRights()
		{
			var session = new Session();
			var connector = session.Connector;
			var doc = session.Select(1);
			// Properties is enabled only for a tracked document, so untracked and null IDs give
			// false.
			Assert.True(connector.MenuGetItemState((int)MenuItemId.DocumentProperties, doc.UniqueId));
			Assert.False(connector.MenuGetItemState((int)MenuItemId.DocumentProperties, "untracked"));
			Assert.False(connector.MenuGetItemState((int)MenuItemId.DocumentProperties, null));
			Assert.True(connector.MenuGetItemState((int)MenuItemId.Save, doc.UniqueId));
			// Save is enabled even for an untracked ID, but not for a user without save rights.
			Assert.True(connector.MenuGetItemState((int)MenuItemId.Save, "untracked"));

			session = new Session("bob", "guest");
			Assert.False(session.Connector.MenuGetItemState((int)MenuItemId.Save, session.Select(1).UniqueId));
		}

		[Fact]
		public void ReportErrorShowsTheMessageWithTheServersError()
		{
			var session = new Session();
			var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
			// Revision 9 does not exist for document 1, so the open fails with OpenFailed.
			// ReportError then shows the resource text together with the server's message.
			session.Connector.registrySettings.AddUnityDoc(Path.GetFileName(file), Session.HandOver(1, 9));
			var doc = session.Connector.GetDocumentByUniqId(session.Connector.FileIsFromDms(file));
			doc.Open(OpenMode.OPEN_READONLY);
			Assert.Equal(ConnectorOperationResultID.OpenFailed, Connector.OperationResult.ID);

			session.Answer();
			session.Connector.ReportError(Connector.OperationResult);
			Assert.Contains(Properties.Resources.ErrMsgOpenFailed, session.Output.ToString());
			Assert.Contains("No such document, revision or rendition", session.Output.ToString());
		}
	}
}
