// Stand-in for the document server's client library (OnBaseAPI): the repository's records, kept
// in <ServerUrl>/<DataSource>/index.xml, and the models that the connector hands to the client.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace OnBaseAPI
{
	public delegate void ProgressCallback(int percentage, out bool isCancelled);

	public class FileType
	{
		[XmlAttribute] public long ID { get; set; }
		[XmlAttribute] public string Name { get; set; }
		[XmlAttribute] public string Extension { get; set; }
		public bool IsPdf { get { return string.Equals(Extension, ".pdf", StringComparison.OrdinalIgnoreCase); } }
	}

	public class FileTypeList : List<FileType>
	{
		public FileType Find(long id)
		{
			return Find(fileType => fileType.ID == id);
		}
	}

	public class DocumentType
	{
		[XmlAttribute] public long ID { get; set; }
		[XmlAttribute] public string Name { get; set; }
		[XmlAttribute] public long DefaultFileTypeID { get; set; }
		[XmlAttribute] public bool Revisable { get; set; }
		[XmlAttribute] public bool Renditionable { get; set; }
		[XmlAttribute] public bool ReadOnly { get; set; }
	}

	public class User
	{
		[XmlAttribute] public string Name { get; set; }
		[XmlAttribute] public string Password { get; set; }
		[XmlAttribute] public bool CanSave { get; set; }
	}

	public class KeywordRecord
	{
		[XmlAttribute] public string Name { get; set; }
		[XmlAttribute] public string Value { get; set; }
	}

	public class Rendition
	{
		[XmlAttribute] public long FileTypeID { get; set; }
		/// <summary>The stored file, relative to the repository folder.</summary>
		[XmlAttribute] public string File { get; set; }
	}

	public class Revision
	{
		[XmlAttribute] public long rvID { get; set; }
		public List<Rendition> Renditions { get; set; } = new List<Rendition>();
	}

	public class Document
	{
		[XmlAttribute] public long ID { get; set; }
		[XmlAttribute] public string Name { get; set; }
		[XmlAttribute] public long DocumentTypeID { get; set; }
		[XmlAttribute] public string LockUser { get; set; }
		[XmlAttribute] public string LockSession { get; set; }
		public List<KeywordRecord> KeywordRecords { get; set; } = new List<KeywordRecord>();
		public List<Revision> Revisions { get; set; } = new List<Revision>();
		[XmlIgnore] public DocumentType DocumentType { get; set; }

		public long LatestRevisionID { get { return Revisions.Count == 0 ? -1 : Revisions.Max(revision => revision.rvID); } }

		public Revision LatestRevision { get { return Revisions.Find(revision => revision.rvID == LatestRevisionID); } }

		public bool LastRevisionHasFileType(long fileTypeId)
		{
			return LatestRevision != null && LatestRevision.Renditions.Any(rendition => rendition.FileTypeID == fileTypeId);
		}
	}

	[XmlRoot("Repository")]
	public class Repository
	{
		public FileTypeList FileTypes { get; set; } = new FileTypeList();
		public List<DocumentType> DocumentTypes { get; set; } = new List<DocumentType>();
		public List<User> Users { get; set; } = new List<User>();
		public List<Document> Documents { get; set; } = new List<Document>();
	}

	public enum LockStatus { Not_Locked, Locked_By_Current_User, Locked_By_Other_User }

	public class CheckLock
	{
		public bool CheckedOutSucceeded;
		public bool LockSucceeded;
		public LockStatus lockStatus;
	}

	public enum StorageAction { Create_New_Document, Create_Next_Version, Create_Rendition, Modify_Latest_Rendition, Append_Version, Append_Rendition }

	public class ConflictModel
	{
		public Document TargetDocument { get; set; }
		public DocumentType DocumentType { get; set; }
		public StorageAction Action { get; set; }
		public string Comment { get; set; }
	}

	public class DocUploadModel
	{
		public Document Document { get; set; }
		public DocumentType DocumentType { get; set; }
		public FileType FileType { get; set; }
		public List<KeywordRecord> KeywordRecords { get; set; } = new List<KeywordRecord>();
		public ConflictModel ConflictModel { get; set; } = new ConflictModel();

		/// <summary>A model for saving over doc: its type and keywords, an empty ConflictModel.</summary>
		public static DocUploadModel FromDocument(Document doc, bool openReadOnly)
		{
			return new DocUploadModel { Document = doc, DocumentType = doc.DocumentType, KeywordRecords = doc.KeywordRecords };
		}
	}

	public class SelectResult
	{
		public Document SelectedDocument { get; set; }
		public Revision SelectedRevision { get; set; }
		public FileType SelecedFileType { get; set; }
	}

	public class LoginModel
	{
		public string ServerUrl { get; set; }
		public string DataSource { get; set; }
		public string Username { get; set; }
		public SecureString Password { get; set; }
		public bool DisableServerConfig { get; set; }
		public bool TrustedLogin { get; set; }
		public string ErrorMessage { get; set; }
		public bool Store { get; set; }

		public bool HasAllValue
		{
			get
			{
				return !string.IsNullOrEmpty(ServerUrl) && !string.IsNullOrEmpty(DataSource) && !string.IsNullOrEmpty(Username)
					&& (TrustedLogin || (Password != null && Password.Length > 0));
			}
		}
	}

	public class DocPropModel
	{
		public Document Doc { get; set; }
		public long OpenedRevisionID { get; set; }
	}

	public class WindowWrapper : IWin32Window
	{
		public WindowWrapper(IntPtr handle)
		{
			Handle = handle;
		}

		public IntPtr Handle { get; private set; }
	}

	// The client's views; the connector resets their stored layout by these names.
	public static class DocRetrieveView { public const string ViewId = "DocRetrieveView"; }
	public static class DocUploadView { public const string ViewId = "DocUploadView"; }
	public static class DocUploadConflictView { public const string ViewId = "DocUploadConflictView"; }
	public static class QueryResultView { public const string ViewId = "QueryResultView"; }
	public static class ErrorView { public const string ViewId = "ErrorView"; }
	public static class LoginView { public const string ViewId = "LoginView"; }
	public static class DocPropView { public const string ViewId = "DocPropView"; }
}

namespace OnBaseAPI.Properties
{
	public static class Resources
	{
		public static string ErrLoginFailed { get { return "Login failed. Check the server, the data source, the user name and the password."; } }
	}
}
