/*
 * Represents one repository document inside the connector, created from a 40-byte pipe message
 * (FromUnity, FromEmbedded), from a user selection (SelectFiles) or from the result of an upload
 * (Archive), and then opened, saved and closed through the shared OnBase.Instance API. Open
 * refuses a second read-write instance of the same document, tries a checkout, downloads the file
 * into a temp folder and may convert it to PDF. Save builds or reuses a DocUploadModel and hands
 * it to Archive, which either merges PDF pages into the stored file or archives the local file,
 * and returns a new Document for the stored result. The ...AndProgress methods run their work as
 * jobs inside the modal progress dialog, reporting through the static progressViewModel. Close
 * checks in whatever was checked out and deletes the temp folder of documents not bound from a
 * pipe.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Policy;
using System.Windows.Forms;
using DMSConnector;
using DmsNetCommon;
using Hyland.Public;




using OnBaseAPI;



namespace OnBaseConnectorCore
{
	public class Document
	{		
		/// <summary>
		/// Event id passed to every TraceEvent call of this class.
		/// </summary>
		private static readonly int LogID = 2;
		/// <summary>
		/// Tells instances for the same repository document apart; Open compares it to skip itself
		/// when looking for other read-write instances.
		/// </summary>
		protected string _uniqueId = Guid.NewGuid().ToString();
		/// <summary>
		/// Bind0 sets this to the pipe file name, Open replaces it with the downloaded (and
		/// possibly converted) temp file, and Close sets it to null.
		/// </summary>
		protected string _localFileName;
		protected string _fileName;	// w/o path

		protected List<string> _openPath;

		protected DOCSTATE _state;
		protected string _title;

		protected OpenMode _openMode;
		/// <summary>
		/// -1 means "latest"; Open replaces -1 with the highest revision id once the file is
		/// downloaded.
		/// </summary>
		protected long revisionIDToOpen;
		/// <summary>
		/// Set by SelectFiles or Archive and passed to GetDocumentData in Open.
		/// </summary>
		protected OnBaseAPI.FileType fileTypeToOpen;

		/// <summary>
		/// Assigned inside PipeServer_DoWork so that Close can disconnect the same stream.
		/// </summary>
		private NamedPipeServerStream pipeServer;
		/// <summary>
		/// Only the first 40 bytes of the pipe message; RegPipe stores them and the pipe server
		/// writes them back to its client.
		/// </summary>
		private byte[] pipeContent;

		/// <summary>
		/// When true, Open keeps the downloaded format instead of printing it to PDF; set from
		/// SELECT_NO_CONVERT in SelectFiles.
		/// </summary>
		protected bool dontConvertOnOpen;

		/// <summary>
		/// Written through the out parameter of Progressor.ProgressAction, so it holds the dialog's
		/// model while a job runs and is null afterwards, which makes SetupProgress and
		/// UpdateProgress no-ops.
		/// </summary>
		private static ProgressViewModel progressViewModel;



		public Document()
		{
			
		}

		/// <summary>
		/// Replaces the generated GUID with the caller's id, which Open then uses to tell this
		/// instance apart from others.
		/// </summary>
		public Document(string uniqId)
		{
			_uniqueId = uniqId;
		}

		/// <summary>
		/// Null when the lookup in Bind0 finds nothing; OnBaseId then reports -1 and Title "???".
		/// </summary>
		protected OnBaseAPI.Document onBaseDoc;
		protected DocUploadModel uploadModel;

		
		/// <summary>
		/// Set only when the user accepts a read-only open after a failed checkout; Title adds the
		/// read-only postfix only in that case.
		/// </summary>
		protected bool HasUserApprovedReadOnly { get; set; }

		

		/// <summary>
		/// Binds the pipe message, checks the document out and registers the pipe header in the
		/// registry settings.
		/// </summary>
		public static Document FromUnity(string fileName, byte[] pipeContent)
		{
			Connector.Log.TraceEvent(TraceEventType.Information, LogID, "Document.FromUnity() in");
			var d = new Document();
			d.Bind(fileName, pipeContent);
			Connector.Log.TraceEvent(TraceEventType.Information, LogID,"Document.FromUnity() out: IsCheckedOut=" + d.IsCheckedOut);
			return d;
		}

		/// <summary>
		/// Unlike FromUnity, a lock already held by the current user also counts as checked out,
		/// and the pipe header is not registered.
		/// </summary>
		public static Document FromEmbedded(string fileName, byte[] pipeContent)
		{
			Connector.Log.TraceEvent(TraceEventType.Information, LogID, "Document.FromEmbedded() in");
			var d = new Document();
			d.Bind0(fileName, pipeContent);
			var cl = OnBase.Instance.CheckOut(d.OnBaseId, "", d.SessionId);
			if (cl.CheckedOutSucceeded || cl.LockSucceeded || cl.lockStatus == LockStatus.Locked_By_Current_User)
			{
				d.IsCheckedOut = true;
			}
			Connector.Log.TraceEvent(TraceEventType.Information, LogID, "Document.FromEmbedded() out, IsCheckedOut=" + d.IsCheckedOut);
			return d;
		}

		/// <summary>
		/// Message layout: bytes 0–7 hold the document id and bytes 8–15 the revision id (Int64 via
		/// BitConverter), bytes 24–39 the session GUID. A message shorter than 40 bytes makes
		/// Array.Copy throw; longer ones are cut. IsBound later keeps Close from deleting the
		/// file's folder and makes a silent Save return null.
		/// </summary>
		private void Bind0(string fileName, byte[] _pipeContent)
		{
			Connector.Log.TraceEvent(TraceEventType.Information, LogID, "Document.Bind0() in");
			pipeContent = new byte[40];
			Array.Copy(_pipeContent, 0, pipeContent, 0, 40);

			var docId = BitConverter.ToInt64(pipeContent, 0);
			var revId = BitConverter.ToInt64(pipeContent, 8);
			var b = new byte[16];
			Array.Copy(pipeContent, 24, b, 0, 16);
			Guid guid = new Guid(b);
			IsBound = true;
			_fileName = _localFileName = fileName;

			onBaseDoc = OnBase.Instance.QueryDocumentByID(docId);  // may be null, may be altered later on
			revisionIDToOpen = revId;		// may be fixed later on (max revid)

			// Session text passed to CheckOut, CheckIn, GetDocumentData and ArchiveDocument.
			SessionId = guid.ToString();

			Connector.Log.TraceEvent(TraceEventType.Information, LogID, "Document.Bind0() out");

		}

		public string SessionId { get; private set; }

		public bool IsBound { get; private set; }

		private void StartPipeServer()
		{
			// BackgroundWorker runs PipeServer_DoWork on a thread-pool thread, so the blocking
			// WaitForConnection does not hold up the caller.
			var worker = new BackgroundWorker();
			worker.DoWork += new DoWorkEventHandler(PipeServer_DoWork);
			worker.RunWorkerAsync();
		}

		private void RegPipe()
		{
			Connector.theConnector.registrySettings.AddUnityDoc(_fileName, pipeContent);   // store, so that we find it in c++ -> do not delete it at app start
		}

		private void PipeServer_DoWork(object sender, DoWorkEventArgs e)
		{
			// Pipe name is the bare file name plus ".2", e.g. "C:\tmp\a.docx" gives "a.docx.2".
			string _pipeName = Path.GetFileName(_fileName) + ".2";
			using (var _pipeServer = pipeServer = new NamedPipeServerStream(_pipeName, PipeDirection.Out))
			{
				try
				{
					// Waits for one client, sends the 40-byte header and waits until it is read;
					// IsCheckedOut is cleared first so that Close skips the check-in.
					pipeServer.WaitForConnection();
					pipeServer.Write(pipeContent, 0, pipeContent.Length);
					pipeServer.WaitForPipeDrain();
					IsCheckedOut = false;

					Close();
				}
				catch (IOException)
				{
					// A broken client connection only disconnects; ObjectDisposedException ends
					// the worker quietly.
					pipeServer.Disconnect();
				}
				catch (ObjectDisposedException)
				{
				}
			}
		}


		private void Bind(string fileName, byte[] pipeContent)
		{
			Bind0(fileName, pipeContent);

			// The checkout result is kept in CheckLockStatus; only CheckedOutSucceeded or
			// LockSucceeded mark the document checked out here.
			CheckLockStatus = OnBase.Instance.CheckOut(OnBaseId, "", SessionId);
			if (CheckLockStatus.CheckedOutSucceeded || CheckLockStatus.LockSucceeded)
			{
				IsCheckedOut = true;
			}
			RegPipe();  // only the Unity Connctor has this RegPipe. 
		}

		private void Bind2(string fileName, byte[] pipeContent)
		{
			Bind0(fileName, pipeContent);
		
		}


		public string UniqueId
		{
			get {  return _uniqueId; }
		}


		/// <summary>
		/// -1 while no repository document is bound (Bind0's lookup found none).
		/// </summary>
		public long OnBaseId
		{
			get { return onBaseDoc == null ? -1 : onBaseDoc.ID; }
		}

		public string Title
		{
			get 
			{ 
				if (onBaseDoc == null)
				{
					// No repository document is bound.
					return "???";
				}
				// E.g. id 42 and name "Report" give "[42] Report", with the read-only postfix
				// appended only for an approved read-only open.
				return IdText + " " + onBaseDoc.Name +
					((OpenMode == OpenMode.OPEN_READONLY) && HasUserApprovedReadOnly ? Properties.Resources.ReadOnlyPostfix : "");
			}
		}


		protected string IdText
		{
			get
			{
				return "[" + OnBaseId + "]";
			}
		}


		public OnBaseAPI.Document OnBaseDoc
		{
			get { return onBaseDoc; }
		}

		public long OpenedRevisionID
		{
			get { return revisionIDToOpen; }
		}

		public OnBaseAPI.FileType OpenedFileType
		{
			// Null while _openMode holds the enum's default value.
			get { return OpenMode == default(OpenMode) ? null : fileTypeToOpen; }
		}

		public string LocalFileName
		{
			get { return _localFileName; }
		}

		public OpenMode OpenMode
		{
			get { return _openMode; }
		}


		public List<string> OpenPath
		{
			get { return _openPath; }
		}


		/// <summary>
		/// Decides whether Close performs a check-in.
		/// </summary>
		public bool IsCheckedOut { get; private set; }
		public CheckLock CheckLockStatus { get; private set; }

		/// <summary>
		/// Blocks until the progress dialog closes; failures are reported through
		/// Connector.OperationResult, not thrown.
		/// </summary>
		public void OpenAndProgress(OpenMode mode)
		{

			Progressor.Instance.ProgressAction(OpenJob, mode, out progressViewModel);
		}

		private void OpenJob(object sender, DoWorkEventArgs e)
		{
			try
			{
				OpenMode mode = (DMSConnector.OpenMode)e.Argument;
				Open(mode);
			}
			catch
			{
				// Any exception from Open is turned into OpenFailed.
				Connector.OperationResult = new COR_GeneralError(ConnectorOperationResultID.OpenFailed);
			}

		}

		public void Open(OpenMode mode)
		{
			Connector.Log.TraceEvent(TraceEventType.Information, LogID, "Document.Open() in");
			SetupProgress(Properties.Resources.ProgressOpening,0,100);
			_openMode = mode;
			
			// Regular Open or OpenEm/OpenUnity Dokument - is it already opened?
			if (_openMode == OpenMode.OPEN_READWRITE)   // maybe the doc is currently open and we're back with a new one OR document is open readonly
			{
				// Another instance with the same OnBaseId already open read-write blocks this one;
				// read-only opens skip this check and the checkout.
				var otherDocs = Connector.theConnector.GetDocumentsByOnBaseId(OnBaseId);
				if (otherDocs.Any(d => d._openMode == OpenMode.OPEN_READWRITE && d._uniqueId != _uniqueId))
				{
					Connector.OperationResult = new COR_GeneralError(ConnectorOperationResultID.AlreadyOpened);
					Connector.Log.TraceEvent(TraceEventType.Information, LogID, "Document already opened");
					return;
				}

				// If checkout fails, the user chooses between opening read-only (mode switched,
				// postfix enabled) and cancelling, which returns before any download.
				CheckLockStatus = OnBase.Instance.CheckOut(OnBaseId, "", SessionId);
				if (CheckLockStatus.CheckedOutSucceeded || CheckLockStatus.LockSucceeded)
				{
					IsCheckedOut = true;
					Connector.Log.TraceEvent(TraceEventType.Information, LogID, "Checkout succeeded");
				}
				else
				{
					string str = string.Format(OnBaseConnectorCore.Properties.Resources.OpenReadOnlyP1, Title);
					if (MessageBox.Show(new OnBaseAPI.WindowWrapper(Connector.theConnector.ParentWindowToGet), str, Properties.Resources.DialogTitle, 
						MessageBoxButtons.YesNo, MessageBoxIcon.Question)== DialogResult.Yes)
					{
						_openMode = OpenMode.OPEN_READONLY;
						HasUserApprovedReadOnly = true;
						Connector.Log.TraceEvent(TraceEventType.Information, LogID, "Checkout not succeeded, open as readonly");
					}
					else
					{
						Connector.OperationResult = new COR_Canceled(); // operation  cancelled
						return;
					}
				}
			}

			_fileName = "onbasedoc";
			// The file is placed under a unique temp name based on "onbasedoc" beneath TempRoot
			// and cut to 255 characters.
			_localFileName = TempFileHandler.GenerateUniqueTempFileNameInFolder(Connector.theConnector.TempRoot, _fileName);
			if (_localFileName.Length > 255)
			{
				_localFileName = _localFileName.Substring(0, 255);
			}

			Connector.Log.TraceEvent(TraceEventType.Information, LogID, "GetDocumentData called");
			// _localFileName is passed by ref and may come back changed; errors arrive via
			// LastRequestError rather than exceptions, and Open sets OpenFailed but keeps going.
			OnBase.Instance.GetDocumentData(OnBaseId, revisionIDToOpen, fileTypeToOpen, ref _localFileName, UpdateProgress, SessionId, true);
			Connector.Log.TraceEvent(TraceEventType.Information, LogID, "GetDocumentData done");
			if (OnBase.Instance.LastRequestError!=null)
			{
				Connector.OperationResult = new COR_GeneralError(ConnectorOperationResultID.OpenFailed);
				Connector.OperationResult.OnBaseError = OnBase.Instance.LastRequestError;
			}

			_state = DOCSTATE.FROMDMS;

			// Resolves "latest" (-1) to the highest rvID; with no revisions the id stays -1.
			// onBaseDoc must be non-null here.
			if (revisionIDToOpen == -1 && onBaseDoc.Revisions.Count > 0)
			{
				revisionIDToOpen = onBaseDoc.Revisions.Max(rev => rev.rvID);
			}

			string outFileName;
			// Prints to PDF unless conversion is disabled or the file already ends in ".pdf"
			// (case-insensitive); if printing fails the original file is kept.
			if (!dontConvertOnOpen &&  String.Compare(Path.GetExtension(_localFileName), ".pdf", true) != 0)
			{
				if (Utils.PrintToPdf(_localFileName, out outFileName))
				{
					_localFileName = outFileName;
				}
			}

			// Users without save rights get the local copy marked read-only; failures to set the
			// attribute are ignored.
			if (! OnBase.Instance.UserCanSave)
			{
				try
				{
					// We just mark them read-only
					FileAttributes attrs = File.GetAttributes(_localFileName);
					attrs |= FileAttributes.ReadOnly;
					File.SetAttributes(_localFileName, attrs);
				}
				catch
				{
					// if we cant fix the read-only property
				}
			}


			Connector.Log.TraceEvent(TraceEventType.Information, LogID, "Document.Open() out");
		}


		private void PrintToPdf()
		{
			var viewerPath = Utils.GetInstallPath();
			string outputFileName = Path.Combine(Path.GetDirectoryName(_localFileName), Path.GetFileNameWithoutExtension(_localFileName), ".pdf");
		}


		/// <summary>
		/// Progress callback for GetDocumentData and ArchiveDocument; it never requests
		/// cancellation.
		/// </summary>
		private static void UpdateProgress(int percentage, out bool isCancelled)
		{
			if (progressViewModel != null)
			{
				progressViewModel.Percentage = percentage;
			}
			isCancelled = false;
		}

		/// <summary>
		/// Order matters: check-in first, then the pipe, then the temp folder. The read-only flag
		/// is cleared before the recursive delete because Open may have set it; delete errors are
		/// ignored. Bound documents keep their folder.
		/// </summary>
		public void Close()
		{

			Connector.Log.TraceEvent(TraceEventType.Information, LogID, "Document.Close() in");
			if (IsCheckedOut)
			{
				OnBase.Instance.CheckIn(OnBaseId, "", SessionId);
				Connector.Log.TraceEvent(TraceEventType.Information, LogID, "Document is now checked in");
			}
			if (pipeServer != null && pipeServer.IsConnected)
			{
				pipeServer.Disconnect();
				pipeServer.Close();
				pipeServer = null;
				Connector.Log.TraceEvent(TraceEventType.Information, LogID, "Pipeserver closed");
			}

			if (!string.IsNullOrEmpty(_localFileName) && !IsBound)
			{
				string dirPath = new FileInfo(_localFileName).Directory.FullName;
				try
				{
					FileAttributes attrs = File.GetAttributes(_localFileName);
					attrs &= ~FileAttributes.ReadOnly;
					File.SetAttributes(_localFileName, attrs);
					Directory.Delete(dirPath, true);
					Connector.Log.TraceEvent(TraceEventType.Information, LogID, "Document folder removed");
				}
				catch
				{
				}
			}

			_localFileName = null;
			_state = DOCSTATE.CLOSED;
			_openMode = OpenMode.OPEN_NONE;
			Connector.Log.TraceEvent(TraceEventType.Information, LogID, "Document.Close() out");
		}

		/// <summary>
		/// Stores the model returned by OnBase.Instance.PrepareSave for the next non-silent Save; a
		/// null model returns false and keeps the previous one.
		/// </summary>
		public bool PrepareSave(IntPtr hwnd, string baseDir)
		{
			var uploadModel = OnBase.Instance.PrepareSave(hwnd, onBaseDoc, _localFileName, true, OpenMode == OpenMode.OPEN_READONLY);
			if (uploadModel != null)
			{
				this.uploadModel = uploadModel;
				return true;
			}
			return false;
		}

		/// <summary>
		/// When true, Save builds its own upload model instead of using the one from PrepareSave.
		/// </summary>
		private bool silentOverWrite = false;

		public void PrepareSilentOverwrite(bool value)
		{
			silentOverWrite = value;
		}



		/// <summary>
		/// Returns the Document that SaveJob put into e.Result, or null when saving failed or
		/// produced nothing.
		/// </summary>
		public Document SaveAndProgress(string targetFileName)
		{
			Progressor.Instance.ProgressAction(SaveJob, targetFileName, out progressViewModel);
			return  Progressor.Instance.Result as Document;
		}

		private void SaveJob(object sender, DoWorkEventArgs e)
		{
			try
			{
				string targetFileName = (string)e.Argument;
				e.Result = Save(targetFileName);
			}
			catch
			{
				Connector.OperationResult = new COR_GeneralError(ConnectorOperationResultID.UpdateFailed);
			}
		}

		/// <summary>
		/// A PDF file type with an existing target and an Append action goes through AppendPdf;
		/// everything else is archived directly, with a null docId for new documents. A null model
		/// or negative result id returns null.
		/// </summary>
		public static Document Archive(out Hyland.Public.IServiceError onBaseError, string targetFileName, DocUploadModel model, string sessionId)
		{
			long resultId = -1;
			onBaseError = null;

			if (model != null)
			{
				if (model.FileType.IsPdf && model.ConflictModel.TargetDocument != null &&
					(model.ConflictModel.Action == StorageAction.Append_Version ||
					model.ConflictModel.Action == StorageAction.Append_Rendition))
				{
					resultId = AppendPdf(out onBaseError, model, targetFileName);
					if (resultId<0)
					{
						Connector.OperationResult = new COR_GeneralError(ConnectorOperationResultID.AppendFailed);
					}
				}
				else
				{
					SetupProgress(Properties.Resources.ProgressSaving,0, 100 );
					resultId = OnBase.Instance.ArchiveDocument(
													docId: model.ConflictModel.TargetDocument?.ID,
													docType: model.DocumentType,
													fileType: model.FileType,
													filePath: targetFileName,
													action: model.ConflictModel.Action,
													keywordRecords: model.KeywordRecords,
													comment: model.ConflictModel.Comment,
													 UpdateProgress, sessionId
													);
					onBaseError = OnBase.Instance.LastRequestError;
				}

				if (resultId >= 0)
				{
					var odoc2 = OnBase.Instance.QueryDocumentByID(resultId);
					if (odoc2 != null)
					{
						var d2 = new Document();
						d2.onBaseDoc = odoc2;
						d2.fileTypeToOpen = model.FileType;
						// Picks the revision a later Open shows, e.g. Create_Next_Version with
						// LatestRevisionID 3 gives 4, Create_New_Document gives 0, and rendition
						// updates use -1 (latest, resolved in Open).
						switch (model.ConflictModel.Action)
						{
							case StorageAction.Create_New_Document:
								d2.revisionIDToOpen = 0;
								break;
							case StorageAction.Create_Next_Version:
							case StorageAction.Append_Version:
								d2.revisionIDToOpen = model.Document == null ? -1 : model.Document.LatestRevisionID + 1;
								break;
							case StorageAction.Append_Rendition:
							case StorageAction.Modify_Latest_Rendition:
								d2.revisionIDToOpen = -1;
								break;
							case StorageAction.Create_Rendition:
								d2.revisionIDToOpen = model.Document.LatestRevisionID;
								break;
							default:
								d2.revisionIDToOpen = -1;
								break;
							}
						return d2;
					}
				}
				return null;
			}
			else
			{
				return null;
			}

		}


		public Document Save(string targetFileName)
		{
			Hyland.Public.IServiceError onBaseError;

			if (silentOverWrite == false)
			{
				// A read-only document may not be stored over itself: same target id and any
				// action other than Create_New_Document yields NoSaveReadOnly.
				if (OpenMode == OpenMode.OPEN_READONLY
					&& uploadModel != null && uploadModel.ConflictModel != null && uploadModel.ConflictModel.TargetDocument != null)
				{
					if (uploadModel.ConflictModel.TargetDocument.ID == OnBaseId && uploadModel.ConflictModel.Action != StorageAction.Create_New_Document)
					{
						// save new old document readonly
						Connector.OperationResult = new COR_GeneralError(ConnectorOperationResultID.NoSaveReadOnly);
						return null;
					}
				}

				var doc2 = Archive(out onBaseError, targetFileName, uploadModel, SessionId);
				if (onBaseError != null)
				{
					Connector.OperationResult = new COR_GeneralError(ConnectorOperationResultID.UpdateFailed);
					Connector.OperationResult.OnBaseError = onBaseError;
				}

				return doc2;
			}
			else
			{

				// Silent saves need save rights; without them nothing is stored and null is
				// returned.
				if (OnBase.Instance.UserCanSave)
				{
					uploadModel = DocUploadModel.FromDocument(OnBaseDoc, openReadOnly: OpenMode == OpenMode.OPEN_READONLY);
					// File type comes from the local file name, falling back to the document
					// type's default file type.
					uploadModel.FileType = OnBase.Instance.FileTypeByFileName(_localFileName);
					if (uploadModel.FileType == null)
					{
						uploadModel.FileType = OnBase.Instance.FileTypes.Find(OnBaseDoc.DocumentType.DefaultFileTypeID);
					}

					uploadModel.ConflictModel.Comment = "Automatic saving";
					uploadModel.ConflictModel.DocumentType = uploadModel.DocumentType;
					uploadModel.ConflictModel.TargetDocument = OnBaseDoc;
					// Revisable types get a new rendition when the latest revision lacks this file
					// type and renditions are allowed, otherwise a new version; non-revisable
					// types modify the latest rendition unless the type is read-only, which forces
					// a new document.
					if (uploadModel.DocumentType.Revisable)
					{
						if (!OnBaseDoc.LastRevisionHasFileType(uploadModel.FileType.ID) && uploadModel.DocumentType.Renditionable)
						{
							uploadModel.ConflictModel.Action = StorageAction.Create_Rendition;
						}
						else
						{
							uploadModel.ConflictModel.Action = StorageAction.Create_Next_Version;
						}
					}
					else
					{
						if (!uploadModel.DocumentType.ReadOnly)
						{
							uploadModel.ConflictModel.Action = StorageAction.Modify_Latest_Rendition;
						}
						else
						{
							uploadModel.ConflictModel.Action = StorageAction.Create_New_Document;   // read only
						}
					}

					var doc2 = Archive(out onBaseError, targetFileName, uploadModel, SessionId);
					if (onBaseError != null)
					{
						Connector.OperationResult = new COR_GeneralError(ConnectorOperationResultID.UpdateFailed);
						Connector.OperationResult.OnBaseError = onBaseError;
					}
					silentOverWrite = false;
					// Bound documents get no new Document back after a silent save.
					if (IsBound)
					{
						return null;
					}

					return doc2;
				}
				else
				{
					return null;
				}
			}

		}

		/// <summary>
		/// Does nothing when no progress dialog is running.
		/// </summary>
		private static void SetupProgress(string text, int min, int max)
		{
			if (progressViewModel != null)
			{
				progressViewModel.LabelText = text;
				progressViewModel.MinValue = min;
				progressViewModel.MaxValue = max;
			}
		}


		/// <summary>
		/// Downloads the target's latest file into a temp "trg" file, merges the source PDF into it
		/// and archives the merged file with the target's own keywords. Progress runs 0–45
		/// download, 45–55 merge, 55–100 upload. Returns -1 on any failure; a failed merge leaves
		/// onBaseError null.
		/// </summary>
		private static long AppendPdf(out Hyland.Public.IServiceError onBaseError, DocUploadModel model, string sourceFileName)
		{
			long result = -1;
			string destinationFileName = TempFileHandler.GenerateUniqueTempFileNameInFolder(Connector.theConnector.TempRoot, "trg");

			SetupProgress(Properties.Resources.ProgressDownloadingForAppend,0,45); 

			OnBase.Instance.GetDocumentData(model.ConflictModel.TargetDocument.ID, -1, model.FileType, ref destinationFileName, UpdateProgress, null /* sessionId */, true);
			onBaseError = OnBase.Instance.LastRequestError;

			if (onBaseError != null)
			{
				return result;
			}

			SetupProgress(Properties.Resources.ProgressAppending, 45, 55);

			PdfAttach h = new PdfAttach();
			if (h.Append(sourceFileName, destinationFileName) != 0)
			{
				return result;
			}

			SetupProgress(Properties.Resources.ProgressSaving, 55, 100);
			StorageAction sa;
			switch (model.ConflictModel.Action)
			{
				// Append actions map to the storage action applied to the merged file; any other
				// action aborts with -1.
				case StorageAction.Append_Version: sa = StorageAction.Create_Next_Version;  break;
				case StorageAction.Append_Rendition: sa = StorageAction.Modify_Latest_Rendition; break;
				default: return result;
			}

			result = OnBase.Instance.ArchiveDocument(
											docId: model.ConflictModel.TargetDocument.ID,
											docType: model.DocumentType,
											fileType: model.FileType,
											filePath: destinationFileName,
											action: sa,
											keywordRecords: model.ConflictModel.TargetDocument.KeywordRecords,
											comment: model.ConflictModel.Comment,
											 UpdateProgress, null

											);
			onBaseError = OnBase.Instance.LastRequestError;
			return result;
		}

		/// <summary>
		/// Prepares an upload with no existing document, then archives it as a progress job; the
		/// arguments travel to the job in a Tuple.
		/// </summary>
		public static Document CreateNewDocumentAndProgress(IntPtr hwnd, string baseDir, string targetFileName, string title)
		{
			DocUploadModel uploadModel = OnBase.Instance.PrepareSave(hwnd, null, targetFileName, false);
			if (uploadModel != null)
			{
				var p = new Tuple<IntPtr,string,string,DocUploadModel>( hwnd,  targetFileName, title,  uploadModel);

				Progressor.Instance.ProgressAction(CreateNewDocumentJob, p, out progressViewModel);
				return Progressor.Instance.Result as Document;
			}

			return null;
		}

		private static Document CreateNewDocument(IntPtr hwnd, string targetFileName, string title, DocUploadModel uploadModel)
		{
			if (uploadModel != null)
			{
				IServiceError onBaseError;
				// A new document is archived without a session id.
				var doc2 = Archive(out onBaseError, targetFileName, uploadModel, null);
				if (doc2 == null)
				{
					// A null result from Archive is reported as CreateFailed, carrying any
					// repository error.
					Connector.OperationResult = new ConnectorOperationResult( ConnectorOperationResultID.CreateFailed);
					Connector.OperationResult.OnBaseError = onBaseError;
				}
				return doc2;
			}
			else
			{
				return null;
			}
		}
		private static void CreateNewDocumentJob(object sender, DoWorkEventArgs e)
		{
			try
			{
				var args =  e.Argument as Tuple<IntPtr, string, string, DocUploadModel>;
				if (args!=null)
				{
					e.Result = CreateNewDocument(args.Item1, args.Item2,args.Item3, args.Item4);
				}
			}
			catch
			{
				Connector.OperationResult = new ConnectorOperationResult(ConnectorOperationResultID.CreateFailed);
			}
		}



		/// <summary>
		/// Yields at most one Document, or an empty array when nothing was selected; a missing
		/// revision selection becomes -1 (latest).
		/// </summary>
		public static Document[] SelectFiles(IntPtr hwnd, SelectType selectType)
		{
			var selectResult = OnBase.Instance.SelectFiles(hwnd);

			var list = new List<Document>();

			if (selectResult.SelectedDocument != null)
			{
				var selDoc = new Document();
				selDoc.onBaseDoc = selectResult.SelectedDocument;
				selDoc.revisionIDToOpen = selectResult.SelectedRevision == null ? -1 : selectResult.SelectedRevision.rvID;
				selDoc.fileTypeToOpen = selectResult.SelecedFileType;
				selDoc.dontConvertOnOpen = (selectType & SelectType.SELECT_NO_CONVERT) != 0;

				list.Add(selDoc);
			}

			return list.ToArray();
		}
	}
}
