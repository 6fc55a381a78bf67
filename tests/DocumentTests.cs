/*
 * Runs the connector's document life cycle against a fresh copy of the sample repository: picking,
 * opening (checkout, image to PDF, a read-only file for a user without save rights), saving by the
 * silent path or by the action answered in the save dialog, appending pages, adding a new
 * document, and closing. Dialog answers are fed as console lines before the call that reads them.
 * Refused operations are checked through the static Connector.OperationResult.
 */
using System;
using System.IO;
using DMSConnector;
using Hyland.Public;
using OnBaseAPI;
using Xunit;

namespace OnBaseConnectorCore.Tests
{
	public class DocumentTests
	{
		/// <summary>
		/// xUnit creates a new class instance for each test, so every test gets its own Session and
		/// repository copy.
		/// </summary>
		private readonly Session session = new Session();

		[Fact]
		public void PickGivesATrackedDocumentAndNothingForAnEmptyAnswer()
		{
			var doc = session.Select(1);
			Assert.Equal("[1] Contract", session.Connector.DocGetTitle(doc.UniqueId));

			// An empty answer to the pick prompt leaves the ID array null, not empty.
			session.Answer("");
			string[] ids;
			session.Connector.DocSelectFiles(SelectType.SELECT_DEFAULT, 0, out ids);
			Assert.Null(ids);
		}

		[Fact]
		public void OpenChecksOutTheLatestRevisionAndRefusesASecondWritableInstance()
		{
			var doc = session.Select(1);
			doc.Open(OpenMode.OPEN_READWRITE);
			Assert.True(doc.IsCheckedOut);
			// Opening read-write locks the stored document for the session's user.
			Assert.Equal("alice", session.Stored(1).LockUser);
			Assert.Equal(1, doc.OpenedRevisionID);
			Assert.Equal(File.ReadAllText(Path.Combine(session.Repository, "Demo", "1_1_1.pdf")), File.ReadAllText(doc.LocalFileName));

			// A second pick of the same document gives a separate instance. Opening it writable as
			// well is refused, and the reason is left in the static result.
			session.Select(1).Open(OpenMode.OPEN_READWRITE);
			Assert.Equal(ConnectorOperationResultID.AlreadyOpened, Connector.OperationResult.ID);
		}

		[Fact]
		public void OpenTurnsAnImageIntoAPdf()
		{
			var doc = session.Select(3);
			doc.Open(OpenMode.OPEN_READWRITE);
			// The opened image comes out as a one-page PDF.
			Assert.Equal(".pdf", Path.GetExtension(doc.LocalFileName));
			Assert.Equal(1, Session.PageCount(doc.LocalFileName));
		}

		[Fact]
		public void UserWhoMayNotSaveGetsAReadOnlyFile()
		{
			// This user is expected to lack save rights, so even the open gives a file with the
			// read-only attribute.
			var doc = new Session("bob", "guest").Select(2);
			doc.Open(OpenMode.OPEN_READONLY);
			Assert.True(File.GetAttributes(doc.LocalFileName).HasFlag(FileAttributes.ReadOnly));
		}

		[Fact]
		public void SilentSaveMakesTheNextVersionOrModifiesTheLatestRendition()
		{
			var contract = session.Select(1);
			contract.Open(OpenMode.OPEN_READWRITE);
			// PrepareSilentOverwrite(true) lets Save run without the dialog. For the contract this
			// yields revision 2, and the stored count goes from 2 to 3.
			contract.PrepareSilentOverwrite(true);
			Assert.Equal(2, contract.Save(contract.LocalFileName).OpenedRevisionID);
			Assert.Equal(3, session.Stored(1).Revisions.Count);

			var memo = session.Select(2);
			memo.Open(OpenMode.OPEN_READWRITE);
			// The memo gets a two-page file. Its silent save changes the latest rendition instead:
			// it stays at one revision, and 2_0_1.pdf now has 2 pages.
			File.Copy(Session.MakePdf(2), memo.LocalFileName, true);
			memo.PrepareSilentOverwrite(true);
			Assert.NotNull(memo.Save(memo.LocalFileName));
			Assert.Single(session.Stored(2).Revisions);
			Assert.Equal(2, Session.PageCount(Path.Combine(session.Repository, "Demo", "2_0_1.pdf")));
		}

		/// <summary>Opens the contract and answers the save dialog with an action and a comment.</summary>
		private Document PrepareSave(OpenMode mode, string action, string comment)
		{
			var doc = session.Select(1);
			doc.Open(mode);
			session.Answer(action, comment);
			// The zero window handle and empty name must still succeed, with the action and
			// comment read from the console.
			Assert.True(doc.PrepareSave(IntPtr.Zero, ""));
			return doc;
		}

		[Fact]
		public void SaveStoresTheActionChosenInTheDialog()
		{
			var doc = PrepareSave(OpenMode.OPEN_READWRITE, "Modify_Latest_Rendition", "typo");
			// Modify_Latest_Rendition puts the 4-page file into 1_1_1.pdf without adding a
			// revision, so the count stays at 2.
			Assert.NotNull(doc.Save(Session.MakePdf(4)));
			Assert.Equal(2, session.Stored(1).Revisions.Count);
			Assert.Equal(4, Session.PageCount(Path.Combine(session.Repository, "Demo", "1_1_1.pdf")));
		}

		[Fact]
		public void DocumentOpenedReadOnlyMayNotSaveOverItself()
		{
			var doc = PrepareSave(OpenMode.OPEN_READONLY, "Create_Next_Version", "");
			// Saving a read-only opened document over its own local file gives null and
			// NoSaveReadOnly, and the repository is left unchanged.
			Assert.Null(doc.Save(doc.LocalFileName));
			Assert.Equal(ConnectorOperationResultID.NoSaveReadOnly, Connector.OperationResult.ID);
			Assert.Equal(2, session.Stored(1).Revisions.Count);
		}

		[Fact]
		public void AppendVersionStoresTheMergedPagesAsTheNextVersion()
		{
			var doc = PrepareSave(OpenMode.OPEN_READWRITE, "Append_Version", "");
			var broken = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
			File.WriteAllText(broken, "no pdf");
			// A non-PDF makes the append fail with AppendFailed and adds no revision. The same
			// prepared instance can then save again: the stored single page plus 2 appended pages
			// give 3 in 1_2_1.pdf.
			Assert.Null(doc.Save(broken));
			Assert.Equal(ConnectorOperationResultID.AppendFailed, Connector.OperationResult.ID);
			Assert.Equal(2, session.Stored(1).Revisions.Count);

			Assert.Equal(2, doc.Save(Session.MakePdf(2)).OpenedRevisionID);
			Assert.Equal(3, Session.PageCount(Path.Combine(session.Repository, "Demo", "1_2_1.pdf")));
		}

		[Fact]
		public void AddStoresALocalFileAsANewDocument()
		{
			session.Connect();
			var file = Session.MakePdf(1);
			session.Answer("Contracts");
			IServiceError error;
			// Archive stores a file that was never opened from the repository, using the global
			// instance's save preparation. "Contracts" answers its dialog, and the new document
			// takes its name "pages" from the file name and starts at revision 0.
			var added = Document.Archive(out error, file, OnBase.Instance.PrepareSave(IntPtr.Zero, null, file, false), null);
			Assert.Null(error);
			Assert.Equal(0, added.OpenedRevisionID);
			Assert.Equal("pages", added.OnBaseDoc.Name);
			Assert.Single(session.Stored(added.OnBaseId).Revisions);
		}

		[Fact]
		public void CloseChecksInAndRemovesTheLocalFolder()
		{
			var doc = session.Select(1);
			doc.Open(OpenMode.OPEN_READWRITE);
			var folder = Path.GetDirectoryName(doc.LocalFileName);
			// Closing with flags 0 clears the lock, deletes the local folder and forgets the
			// unique ID.
			session.Connector.DocClose(doc.UniqueId, 0);
			Assert.Null(session.Stored(1).LockUser);
			Assert.False(Directory.Exists(folder));
			Assert.Null(session.Connector.GetDocumentByUniqId(doc.UniqueId));
		}
	}
}
