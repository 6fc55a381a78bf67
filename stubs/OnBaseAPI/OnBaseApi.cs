// Stand-in for the document server's client library (OnBaseAPI.OnBaseApi). The server is a
// repository folder on this machine, <ServerUrl>/<DataSource>/ with index.xml and the stored
// files; every request reads the index and every change writes it back, so that other processes
// see the same locks. Sign-in is a plain stand-in (users and passwords listed in the index), and
// the client's dialogs are text prompts on Console.Out answered by lines from Console.In.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Xml.Serialization;
using DMSConnector;
using DmsNetCommon;
using Hyland.Public;
using Hyland.Types;

namespace OnBaseAPI
{
	public class OnBaseApi
	{
		private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(Repository));
		private readonly IErrorHandler errorHandler;
		private string folder;
		private string user;
		private string session;

		public OnBaseApi(IErrorHandler errorHandler, RegPersistManager settings)
		{
			this.errorHandler = errorHandler;
		}

		public event Action<string> Disconnected;

		public bool UserCanSave { get; private set; }

		/// <summary>The error of the last request; null after one that succeeded.</summary>
		public IServiceError LastRequestError { get; private set; }

		public OnBasePreviewGenerator PreviewGenerator { get; set; }

		public FileTypeList FileTypes { get { return Load().FileTypes; } }

		private Repository Load(string repositoryFolder = null)
		{
			LastRequestError = null;
			using (var stream = File.OpenRead(Path.Combine(repositoryFolder ?? folder, "index.xml")))
			{
				var repository = (Repository)Serializer.Deserialize(stream);
				foreach (var doc in repository.Documents)
				{
					doc.DocumentType = repository.DocumentTypes.Find(type => type.ID == doc.DocumentTypeID);
				}
				return repository;
			}
		}

		private void Store(Repository repository)
		{
			using (var stream = File.Create(Path.Combine(folder, "index.xml")))
			{
				Serializer.Serialize(stream, repository);
			}
		}

		private long Fail(string message)
		{
			LastRequestError = new ServiceError(message);
			errorHandler.ShowError(message, LastRequestError);
			return -1;
		}

		private static string Ask(string prompt)
		{
			Console.Out.Write(prompt + ": ");
			return (Console.In.ReadLine() ?? "").Trim();
		}

		/// <summary>Starts a session for a user listed with that password (with TrustedLogin: the
		/// machine's user, no password).</summary>
		public bool Connect(LoginModel login)
		{
			var repositoryFolder = Path.Combine(login.ServerUrl ?? "", login.DataSource ?? "");
			if (!File.Exists(Path.Combine(repositoryFolder, "index.xml")))
			{
				Fail("No repository at " + repositoryFolder);
				return false;
			}
			var name = login.TrustedLogin ? Environment.UserName : login.Username;
			var password = login.Password == null ? "" : new NetworkCredential("", login.Password).Password;
			if (!Load(repositoryFolder).Users.Any(u => u.Name == name && (login.TrustedLogin || u.Password == password)))
			{
				Fail("Unknown user or wrong password");
				return false;
			}
			folder = repositoryFolder;
			user = name;
			session = Guid.NewGuid().ToString();
			return true;
		}

		public void GetConfigInfo()
		{
			UserCanSave = Load().Users.First(u => u.Name == user).CanSave;
		}

		public void Disconnect()
		{
			var ended = session;
			session = null;
			Disconnected?.Invoke(ended);
		}

		public Document QueryDocumentByID(long id)
		{
			return Load().Documents.Find(doc => doc.ID == id);
		}

		/// <summary>The file type of the name's extension, case ignored; null when none.</summary>
		public FileType FileTypeByFileName(string fileName)
		{
			return ByExtension(FileTypes, fileName);
		}

		private static FileType ByExtension(FileTypeList fileTypes, string fileName)
		{
			return fileTypes.Find(type => string.Equals(type.Extension, Path.GetExtension(fileName), StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>Locks a free document for the user: checked out for a revisable type, locked
		/// otherwise. A held lock gives neither, with its holder in lockStatus.</summary>
		public CheckLock CheckOut(long id, string comment, string sessionId)
		{
			var repository = Load();
			var doc = repository.Documents.Find(d => d.ID == id);
			if (doc == null)
			{
				Fail("No document " + id);
				return new CheckLock();
			}
			if (doc.LockUser != null)
			{
				return new CheckLock { lockStatus = doc.LockUser == user ? LockStatus.Locked_By_Current_User : LockStatus.Locked_By_Other_User };
			}
			doc.LockUser = user;
			doc.LockSession = sessionId ?? session;
			Store(repository);
			return new CheckLock { CheckedOutSucceeded = doc.DocumentType.Revisable, LockSucceeded = !doc.DocumentType.Revisable, lockStatus = LockStatus.Locked_By_Current_User };
		}

		public void CheckIn(long id, string comment, string sessionId)
		{
			var repository = Load();
			var doc = repository.Documents.Find(d => d.ID == id);
			if (doc != null && doc.LockUser == user)
			{
				doc.LockUser = doc.LockSession = null;
				Store(repository);
			}
		}

		/// <summary>Copies the stored file of that revision (-1: latest) and file type (null: the
		/// revision's first rendition) to path, appending the file type's extension when asked.</summary>
		public void GetDocumentData(long id, long revisionId, FileType fileType, ref string path, ProgressCallback progress, string sessionId, bool appendExtension)
		{
			var repository = Load();
			var doc = repository.Documents.Find(d => d.ID == id);
			var revision = doc == null ? null : doc.Revisions.Find(r => r.rvID == (revisionId == -1 ? doc.LatestRevisionID : revisionId));
			var rendition = revision == null ? null : revision.Renditions.Find(r => fileType == null || r.FileTypeID == fileType.ID);
			if (rendition == null)
			{
				Fail("No such document, revision or rendition");
				return;
			}
			bool cancelled;
			progress?.Invoke(0, out cancelled);
			if (appendExtension)
			{
				path += repository.FileTypes.Find(rendition.FileTypeID).Extension;
			}
			File.Copy(Path.Combine(folder, rendition.File), path, true);
			progress?.Invoke(100, out cancelled);
		}

		/// <summary>Stores filePath by the action; the document's ID, or -1 with LastRequestError.</summary>
		public long ArchiveDocument(long? docId, DocumentType docType, FileType fileType, string filePath, StorageAction action,
			System.Collections.Generic.List<KeywordRecord> keywordRecords, string comment, ProgressCallback progress, string sessionId)
		{
			var repository = Load();
			var doc = repository.Documents.Find(d => d.ID == docId);
			if (action == StorageAction.Create_New_Document)
			{
				doc = new Document
				{
					ID = repository.Documents.Select(d => d.ID).DefaultIfEmpty(0).Max() + 1,
					Name = keywordRecords != null && keywordRecords.Count > 0
						? string.Join(" ", keywordRecords.Select(k => k.Value)) : Path.GetFileNameWithoutExtension(filePath),
					DocumentTypeID = docType.ID,
					KeywordRecords = keywordRecords ?? new System.Collections.Generic.List<KeywordRecord>()
				};
				repository.Documents.Add(doc);
			}
			else if (doc == null)
			{
				return Fail("No document " + docId);
			}
			else if (doc.LockUser != null && doc.LockUser != user)
			{
				return Fail("Document " + doc.ID + " is locked by " + doc.LockUser);
			}
			else if (doc.DocumentType.ReadOnly)
			{
				return Fail("Documents of type " + doc.DocumentType.Name + " are read-only");
			}

			var latest = doc.LatestRevision;
			var existing = latest == null ? null : latest.Renditions.Find(r => r.FileTypeID == fileType.ID);
			var rendition = new Rendition { FileTypeID = fileType.ID };
			switch (action)
			{
				case StorageAction.Create_New_Document:
				case StorageAction.Create_Next_Version:
					latest = new Revision { rvID = doc.LatestRevisionID + 1 };
					doc.Revisions.Add(latest);
					latest.Renditions.Add(rendition);
					break;
				case StorageAction.Create_Rendition:
					if (latest == null || existing != null)
					{
						return Fail("The latest revision already has a rendition of type " + fileType.Name);
					}
					latest.Renditions.Add(rendition);
					break;
				case StorageAction.Modify_Latest_Rendition:
					if (existing == null)
					{
						return Fail("The latest revision has no rendition of type " + fileType.Name);
					}
					rendition = existing;
					break;
				default:
					return Fail("The repository can't carry out " + action);
			}

			bool cancelled;
			progress?.Invoke(0, out cancelled);
			rendition.File = doc.ID + "_" + latest.rvID + "_" + fileType.ID + fileType.Extension;
			File.Copy(filePath, Path.Combine(folder, rendition.File), true);
			Store(repository);
			progress?.Invoke(100, out cancelled);
			return doc.ID;
		}

		/// <summary>Shows the error text, reads server folder, data source, user, password and
		/// whether to store them; an empty server cancels.</summary>
		public bool ShowLogin(IntPtr owner, LoginModel model)
		{
			if (!string.IsNullOrEmpty(model.ErrorMessage))
			{
				Console.Out.WriteLine(model.ErrorMessage);
			}
			var server = Ask("Server folder");
			if (server == "")
			{
				return false;
			}
			model.ServerUrl = server;
			model.DataSource = Ask("Data source");
			model.Username = Ask("User");
			model.Password = new SecureString();
			foreach (char c in Ask("Password"))
			{
				model.Password.AppendChar(c);
			}
			model.Store = Ask("Store the login (y/n)") == "y";
			return true;
		}

		/// <summary>Lists the documents and reads an ID and a revision (empty: latest); an empty
		/// ID selects nothing.</summary>
		public SelectResult SelectFiles(IntPtr owner)
		{
			var documents = Load().Documents;
			foreach (var doc in documents)
			{
				Console.Out.WriteLine(doc.ID + "\t" + doc.Name + "\t" + doc.DocumentType.Name);
			}
			var result = new SelectResult();
			var id = Ask("Document ID");
			if (id != "")
			{
				result.SelectedDocument = documents.Find(doc => doc.ID.ToString() == id);
				var revision = Ask("Revision (empty: latest)");
				if (result.SelectedDocument != null && revision != "")
				{
					result.SelectedRevision = result.SelectedDocument.Revisions.Find(r => r.rvID.ToString() == revision);
				}
			}
			return result;
		}

		/// <summary>A new document: reads its document type by name. An update of doc: reads the
		/// storage action by name and a comment. An empty or unknown first answer cancels (null).</summary>
		public DocUploadModel PrepareSave(IntPtr owner, Document doc, string fileName, bool isUpdate, bool openReadOnly = false)
		{
			var repository = Load();
			var model = new DocUploadModel();
			if (isUpdate)
			{
				StorageAction action;
				if (!Enum.TryParse(Ask("Storage action (" + string.Join(", ", Enum.GetNames(typeof(StorageAction))) + ")"), out action))
				{
					return null;
				}
				model = DocUploadModel.FromDocument(doc, openReadOnly);
				model.ConflictModel = new ConflictModel { TargetDocument = doc, DocumentType = doc.DocumentType, Action = action, Comment = Ask("Comment") };
			}
			else
			{
				foreach (var type in repository.DocumentTypes)
				{
					Console.Out.WriteLine(type.ID + "\t" + type.Name);
				}
				var name = Ask("Document type");
				model.DocumentType = repository.DocumentTypes.Find(type => type.Name == name);
				if (model.DocumentType == null)
				{
					return null;
				}
			}
			model.FileType = ByExtension(repository.FileTypes, fileName) ?? repository.FileTypes.Find(model.DocumentType.DefaultFileTypeID);
			return model;
		}

		public void ShowDocProperties(IntPtr owner, DocPropModel model)
		{
			var doc = model.Doc;
			Console.Out.WriteLine("ID: " + doc.ID + Environment.NewLine + "Name: " + doc.Name + Environment.NewLine + "Type: " + doc.DocumentType.Name);
			foreach (var keyword in doc.KeywordRecords)
			{
				Console.Out.WriteLine("Keyword " + keyword.Name + ": " + keyword.Value);
			}
			var fileTypes = FileTypes;
			foreach (var revision in doc.Revisions)
			{
				Console.Out.WriteLine("Revision " + revision.rvID + ": " + string.Join(", ", revision.Renditions.Select(r => fileTypes.Find(r.FileTypeID).Name)));
			}
			Console.Out.WriteLine("Opened revision: " + model.OpenedRevisionID);
		}

		public void ShowErrorDialog(IntPtr owner, string title, string message, string detail)
		{
			Console.Out.WriteLine(title + ": " + message + Environment.NewLine + detail);
		}
	}

	/// <summary>Stand-in for the client's renderer: no licence for it can be had here, so it always refuses to render.</summary>
	public class OnBasePreviewGenerator
	{
		public void Init()
		{
		}

		public void GenerateImage(string sourceFile, int page, out int nPages)
		{
			throw new InvalidOperationException("The preview renderer has no licence here.");
		}
	}

	public class AsyncPreview : OnBasePreviewGenerator
	{
		public AsyncPreview(OnBaseApi api, string installPath, string converterPath, string licenseId)
		{
		}
	}
}
