/*
 * Implements a connector object that a host application registers under a ProgId and drives
 * through document calls, each keyed by a UniqueId held in the shared _documents dictionary. Init
 * must run first: it captures the UI dispatcher, creates a temp folder, sets the culture and
 * builds the menu; Shutdown closes every tracked document, disconnects and deletes that folder.
 * Most document methods first call EnsureOnBase to log in with credentials stored in the registry,
 * then reset the static OperationResult and, in a finally block, show an error dialog when it is
 * not OK. Saving is two-phase: DocPrepareSave records in saveOnClose whether it was called with
 * menu id 0, and DocSave uses that flag to decide whether to retry a failed save through
 * SaveUntilSavedOrCancel.
 */
using System;

using DMSConnector;
using OnBaseAPI;
using OnBaseConnectorCore.Properties;

using DmsNetCommon;

using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Threading;
using System.Security;
using System.Windows;
using Microsoft.Win32;
using System.Globalization;
using System.Security.Cryptography;
using System.Net;
using System.IO.Pipes;
using System.ComponentModel;
using System.Linq;
using System.Windows.Documents;
using System.Xaml;
using System.Text;
using System.Windows.Markup;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;

namespace OnBaseConnectorCore
{
	/// <summary>
	/// GetProgId reads this ProgId back by reflection.
	/// </summary>
	[ProgId("OnBaseConnector.Connector")]
	public class Connector : MarshalByRefObject, IPropertyPageHandler, IErrorHandler
	{
		/// <summary>
		/// Used by IPropertyPageHandler.Create to move the property page window into the window the
		/// host supplies.
		/// </summary>
		[DllImport("user32.dll", SetLastError=true)]
		static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

		public bool IsConnected { get { return OnBase.IsConnected; } }

		protected string _languageCode;
		
		public string TempRoot { get { return tempRoot; } }
		
		protected bool _initialized = false;
		
		/// <summary>
		/// Set by the first Init from the thread that calls it; OnDisconnect marshals its message
		/// box onto this dispatcher, so it needs Init to have run.
		/// </summary>
		public static Dispatcher MainDispatcher { get; private set; }

		/// <summary>
		/// Takes the first ProgIdAttribute, inherited ones included; First throws
		/// InvalidOperationException when the type carries none.
		/// </summary>
		public static string GetProgId(Type t)
		{
			return ((ProgIdAttribute)t.GetCustomAttributes(typeof(ProgIdAttribute), true).First()).Value;
		}


		/// <summary>
		/// Process-wide result of the current operation: the public document methods reset it to
		/// COR_OK on entry and inspect IsOK and IsCanceled in their finally blocks.
		/// </summary>
		public static ConnectorOperationResult OperationResult
		{
			get { return operationResult; }
			set { operationResult = value; }
		}

		public static void ResetOperationResult()
		{
			OperationResult = new COR_OK();
		}

		/// <summary>
		/// Builds the dialog from the static OperationResult (the text from ToErrorMsg plus the
		/// OnBase error text), not from cor; every caller in this class passes that same object as
		/// cor.
		/// </summary>
		public void ReportError(ConnectorOperationResult cor)
		{
			OnBase.Instance.ShowErrorDialog(ParentWindowToGet,
				Resources.DialogTitle, OperationResult.ToErrorMsg(), OperationResult.OnBaseErrorString);
		}
		
		protected string _connectorName = "OnBase";
		protected IntPtr _parentWindow = IntPtr.Zero;
		/// <summary>
		/// Documents keyed by UniqueId. Add throws on a duplicate id, and the indexer used by
		/// DocClose, DocOpen, DocSave and the getters throws KeyNotFoundException for an unknown
		/// id.
		/// </summary>
		protected Dictionary<string, Document> _documents = new Dictionary<string, Document>();

		protected MenuItemList _menuItems;
		
		public RegPersistManager registrySettings;

		private string tempRoot;
		private static ConnectorOperationResult operationResult;
		
		/// <summary>
		/// Overwritten by every constructor call, so it refers to the most recently created
		/// instance.
		/// </summary>
		public static Connector theConnector;
		
		public Connector()
		{
			registrySettings = new RegPersistManager();
			theConnector = this;
		}
		
		/// <summary>Log is the TraceSource to which all logging of the connector is routed.
		/// To add a listener (for example in order to log into a file), use the Trace APIs:
		/// Listeners.Add(new TextWriterTraceListener(System.IO.File.CreateText("filename"));
		/// Listeners.Add(TraceListener(System.Diagnostics.ConsoleTraceListener()));
		/// </summary>
		internal static TraceSource Log = new TraceSource("Connector");

		/// <summary>
		/// Event id passed with every trace event written by this class.
		/// </summary>
		private const int LogID = 1;

		/// <summary>
		/// Init and populate with utmost logging
		/// </summary>
		static Connector()
		{
			// Routes Log to a file only when LogHelper returns a path; otherwise Log keeps its
			// default listeners and level.
			string logFullFilePath = LogHelper.LogFile("OnBase");

			if (!string.IsNullOrEmpty(logFullFilePath))
			{
				// Global setting; TraceSource honours it too, so each event reaches the file
				// without an explicit flush.
				Trace.AutoFlush = true;
				var traceListener = new TextWriterTraceListener(logFullFilePath);
				traceListener.TraceOutputOptions |= TraceOptions.ThreadId | TraceOptions.DateTime;
				SetLog (traceListener, "Verbose");
			}
		}

		/// <summary>A MarshalByRefObject's default lifetime is five minutes.
		/// Although System.Timeout.Infinite disables the Timeout property
		/// (corresponding to TimeoutInMinutes), if a well-known MarshalByRefObject would be garbage-collected by the client process,
		/// a new instance would be created on subsequent calls to the server.
		/// Override: InitializeLifetimeService() and return null to cause the object to live for the duration of the hosting process
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		public static string LogFileNameFromReg
		{
			get
			{
				// Yields "" when the key is absent, but null when the key exists without a string
				// value named OnBaseConnector.
				var logsRegKey = @"Software\Kofax\PDF\Logs";
				using (var regKey = Registry.CurrentUser.OpenSubKey(logsRegKey, writable: false))
				{
					if (regKey == null) return "";
					return regKey.GetValue("OnBaseConnector") as string;
				}
			}
		}

		/// <summary>Lets the client to specify another TextWriterTraceListener with whatever options.
		/// Log level must be supplied.
		/// </summary>
		/// <param name="listener"></param>
		/// <param name="level"></param>
		public static void SetLog(TextWriterTraceListener listener, string level)
		{
			// Replaces every existing listener. The level string is parsed as a SourceLevels name,
			// such as "Verbose".
			Log.Listeners.Clear();
			Log.Listeners.Add(listener);
			Log.Switch = new SourceSwitch("ConnSwitch", level); 
		}

		public void MenuGetNumberOfItems(out int num, out string title)
		{
			// _menuItems is created by Init, so this needs Init to have run first.
			num = _menuItems.Count;
			title = _connectorName;
		}

		
		public void MenuGetMenuItem(int num, out int menuItemId, out string text, out string tooltip, out bool isPartOfToolbar, out int cbType, out int hIconBig, out int hIconSmall, out bool enabledWithoutDoc)
		{
			// Valid indexes run from 0 to Count - 1.
			if (num < 0 || num >= _menuItems.Count)
			{
				throw new ArgumentOutOfRangeException("num");
			}

			var mi = _menuItems[num];
			menuItemId = mi.menuItemId;
			text = mi.text;
			tooltip = mi.tooltip;
			isPartOfToolbar = mi.isPartOfToolbar;
			cbType = (int)mi.cbType;
			// IntPtr.ToInt32 narrows the icon handles to fit the int out parameters and throws
			// OverflowException if a 64-bit value does not fit.
			hIconBig = mi.hIconBig.ToInt32();
			hIconSmall = mi.hIconSmall.ToInt32();
			enabledWithoutDoc = mi.enabledWithoutDoc;
		}


		/// <summary>
		/// DocumentProperties is enabled only for a tracked document. Preferences and Save are
		/// enabled with no document or an untracked one, and disabled for a tracked document with
		/// no OnBase document or type, or when the user cannot save. Any other item is enabled.
		/// Example: Save on a tracked document whose OnBaseDoc is null gives false.
		/// </summary>
		public bool MenuGetItemState(int menuItemId, string docId)
		{
			if (menuItemId == (int)MenuItemId.DocumentProperties)
			{
				return (docId != null && _documents.ContainsKey(docId));
			}
			else if (menuItemId == (int)MenuItemId.Preferences || menuItemId == (int)MenuItemId.Save)
			{
				if (docId == null) return true;

				if (!_documents.ContainsKey(docId)) return true;

				Document doc = _documents[docId];

				if (doc.OnBaseDoc == null || doc.OnBaseDoc.DocumentType == null || !OnBase.Instance.UserCanSave) return false;


			}
			return true;
		}


		/// <summary>
		/// Only DocumentProperties has an action; any other id does nothing.
		/// </summary>
		public void MenuAction(int menuItemId, string docId)
		{
			if (menuItemId == (int)MenuItemId.DocumentProperties)
			{
				ShowDocProperties(docId);
			}
		}

		public static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
		{
			// A null return tells the runtime that this handler cannot supply the requested
			// assembly.
			return null;
		}
		
		/// <summary>
		/// Does its work once; later calls only log until Shutdown clears _initialized.
		/// </summary>
		public void Init(object application, string LangCode)
		{
			Log.TraceEvent(TraceEventType.Information, LogID, "Connector.Init in");

			if (!_initialized)
			{
				Log.TraceEvent(TraceEventType.Information, LogID, "Initialization started");

				if (MainDispatcher == null) {
					MainDispatcher = Dispatcher.CurrentDispatcher;
				}
				// DocPrepareSave creates its save target files here, and Shutdown deletes the
				// folder.
				tempRoot = TempFileHandler.CreateUniqueTempFolder("OnBaseConnector");

				_languageCode = LangCode;

				CultureInfo culture = Langs.initialize_culture(_languageCode);
				Resources.Culture = culture;
				try
				{
					// WPF allows this metadata override once per type in a process, so a later
					// call, such as an Init after Shutdown, can throw. The exception is swallowed,
					// and the first culture stays in effect for WPF elements.
					FrameworkElement.LanguageProperty.OverrideMetadata(
						typeof(FrameworkElement),
						new FrameworkPropertyMetadata(
							XmlLanguage.GetLanguage(culture.IetfLanguageTag)));
				}
				catch
				{
				}

				var resourceLoader = new OBResourceLoader();
				resourceLoader.Update();
				_menuItems = MenuItemList.Create(OBResourceLoader.menuDefinitions, resourceLoader);
				Log.TraceEvent(TraceEventType.Information, LogID, "Menu items created");

				// setting changes
				if (string.Compare(registrySettings.GetString("lang", ""), LangCode, true) != 0)
				{
					Log.TraceEvent(TraceEventType.Information, LogID, "Reseting views.");
					ResetViews();
				}

				registrySettings.SetString("lang", LangCode);

				Log.TraceEvent(TraceEventType.Information, LogID, "LangCode: " + LangCode);
				_initialized = true;
			}
			Log.TraceEvent(TraceEventType.Information, LogID, "Connector.Init out");
		}

		/// <summary>
		/// Writes 1 under "&lt;ViewId&gt;.ResetView" for each of the seven views listed.
		/// </summary>
		private void ResetViews()
		{
			registrySettings.SetInt(DocRetrieveView.ViewId + ".ResetView", 1);
			registrySettings.SetInt(DocUploadView.ViewId + ".ResetView", 1);
			registrySettings.SetInt(DocUploadConflictView.ViewId + ".ResetView", 1);
			registrySettings.SetInt(QueryResultView.ViewId + ".ResetView", 1);
			registrySettings.SetInt(ErrorView.ViewId + ".ResetView", 1);
			registrySettings.SetInt(LoginView.ViewId + ".ResetView", 1);
			registrySettings.SetInt(DocPropView.ViewId + ".ResetView", 1);
			
		}
		
		public void Shutdown()
		{
			// Skipped unless Init has completed, so a second Shutdown does nothing.
			if (_initialized)
			{
				foreach (Document doc in _documents.Values)
				{
					doc.Close();
				}

				_documents.Clear();

				// Set before Disconnect so that OnDisconnect shows no message for this intended
				// disconnect; it stays set after Shutdown.
				disconnectNotificationShowed = true;
				if (OnBase.IsConnected)
				{
					OnBase.Instance.Disconnect();
				}

				// Recursive delete; it throws if a file in the folder is still locked, leaving
				// _initialized true.
				Directory.Delete(this.tempRoot, true);

				_initialized = false;
			}
		}

		public string ConnectorName { get { return _connectorName; } }

		/// <summary>
		/// Write-only. The host passes its window handle as an int, and it becomes the owner for
		/// connector dialogs.
		/// </summary>
		public int ParentWindow { set { _parentWindow = new IntPtr(value); } }

		public IntPtr ParentWindowToGet { get { return _parentWindow; } }
		
		/// <summary>
		/// Creates the preview generator once, when OnBase has none, then renders page 0 of
		/// sourceFile and discards the page count.
		/// </summary>
		private void TestPreviewGen(string sourceFile)
		{
			if (OnBase.Instance.PreviewGenerator == null)
			{
				string installPath = Utils.GetInstallPath();
				string converterPath = Path.Combine(installPath, "PowerPdf.lcx");
				string licenseId = "KofaxPPDF4";
				OnBase.Instance.PreviewGenerator = new AsyncPreview(OnBase.Instance, installPath, converterPath, licenseId);
				if (OnBase.Instance.PreviewGenerator != null)
				{
					OnBase.Instance.PreviewGenerator.Init();
				}
			}

			int nPages = 0;
			(OnBase.Instance.PreviewGenerator as OnBasePreviewGenerator).GenerateImage(sourceFile, 0, out nPages);
		}

		/// <summary>
		/// Uploads sourceFile as a new document under a name taken from title, and returns its
		/// UniqueId, or null when no document was created.
		/// </summary>
		public string DocAddNew(string sourceFile, string title, string[] docProperties)
		{
			Log.TraceEvent(TraceEventType.Information, LogID, "Connector.DocAddNew() in");

			EnsureOnBase();
			ResetOperationResult();
			try
			{
				string uploadName; // the file name for uploading purpose, must maintain the platform-side extension 
				if (Path.HasExtension(sourceFile)) // some file, that was mapped after the operation, doesn't have extension (e.g. saving of an .eml overwrites original .eml file, but because it didn't have extension at the moment of check-out, the registry mapping also doesn't have it). Check only to avoid crash for the unlikely case of missing extension in any file, that was sent with this command before.
				{
					// Example: title "Report" with sourceFile "a.docx" passes ".docx" to
					// ForceExtension for the upload name.
					uploadName = Utils.ForceExtension(title, Path.GetExtension(sourceFile));
				}
				else
				{
					uploadName = title;
				}

				Document doc = Document.CreateNewDocumentAndProgress(_parentWindow, "", sourceFile, uploadName);

				if (doc != null)
				{
					if (doc.OnBaseDoc == null)
					{
						// ShowError only logs, so the document is still registered.
						ShowError("OnBaseDoc == null", null);
					}

					// Add throws if the UniqueId is already tracked.
					_documents.Add(doc.UniqueId, doc);

					return doc.UniqueId;
				}
				else
				{
					Log.TraceEvent(TraceEventType.Information, LogID, "Connector.DocAddNew() out: null");
					return null;
				}
			}
			finally
			{
				// Runs on both return paths and when an exception escapes.
				if (!OperationResult.IsOK) ReportError(OperationResult);

				Log.TraceEvent(TraceEventType.Information, LogID, "Connector.DocAddNew() out");
			}
		}

		/// <summary>
		/// An unknown docId throws KeyNotFoundException before anything is removed.
		/// </summary>
		public void DocClose(string docId, int intReason)
		{
			EnsureOnBase();

			ResetOperationResult();
			try
			{
				// always close doc, save was already done
				_documents[docId].Close();
				_documents.Remove(docId);
			}
			finally
			{
				if (!OperationResult.IsOK) ReportError(OperationResult);
			}
		} //DocClose

		public string DocGetLocalFile(string docId)
		{
			return _documents[docId].LocalFileName;
		}

		public OpenMode DocGetOpenMode(string docId)
		{
			return _documents[docId].OpenMode;
		}

		public string DocGetTitle(string docId)
		{
			return _documents[docId].Title;
		}

		public void DocModified(string docId)
		{
		}

		/// <summary>
		/// Turns a failed open into a COMException: cancellation throws the E_ABORT code with no
		/// dialog, and any other failure shows the dialog and then throws. A throw from this
		/// finally replaces any exception already in flight.
		/// </summary>
		public void DocOpen(string docId, OpenMode mode)
		{
			Log.TraceEvent(TraceEventType.Information, LogID, "Connector.DocOpen() in");

			EnsureOnBase();

			ResetOperationResult();
			try
			{
				_documents[docId].OpenAndProgress(mode);

				Log.TraceEvent(TraceEventType.Information, LogID, "Connector.DocOpen() OpenAndProgress done");

				// housekeeping
				registrySettings.PurgeUnityDocs();
			}
			finally
			{
				if (!OperationResult.IsOK)
				{
					if (OperationResult.IsCanceled) throw new COMException("Opening canceled", -2147221492 /* E_ABORT*/);

					ReportError(OperationResult);

					throw new COMException("Opening failed");
				}
				Log.TraceEvent(TraceEventType.Information, LogID, "Connector.DocOpen() out");
			}
		} //DocOpen

		/// <summary>
		/// Three outcomes. A bound document gets silent overwrite and its own local file as the
		/// target. A menu-0 call on a read-write document while saveOnClose is false gets silent
		/// overwrite and a placeholder target. Anything else runs the interactive PrepareSave:
		/// cancelling throws a COMException, and otherwise the target is a unique temp file name in
		/// TempRoot.
		/// </summary>
		public void DocPrepareSave(string docId, int menuItemId, string[] docProperties, out string targetFileName)
		{
			Log.TraceEvent(TraceEventType.Information, LogID, "Connector.DocPrepareSave() in");
			EnsureOnBase();

			ResetOperationResult();
			try
			{

				Document doc = _documents[docId];

				if (doc != null && doc.IsBound)
				{
					doc.PrepareSilentOverwrite(true);
					targetFileName = doc.LocalFileName;
					Log.TraceEvent(TraceEventType.Information, LogID, "Connector.DocPrepareSave() IsBound=true, out: null");
					return;
				}

				// For "When to save" preference of "when the file is closed", there's going to be two PrepareSave calls (Save and then Close)
				// With menuItemId==0 we already have done upload in preceding Save call. The second (superfluous) call can be avoided.
				if (menuItemId == 0 && doc.OpenMode == OpenMode.OPEN_READWRITE && !saveOnClose)
				{
					doc.PrepareSilentOverwrite(true);
					targetFileName = "does not matter"; // saveOnClose will be true in DocSave, targetFileName won't be used anyway
					Log.TraceEvent(TraceEventType.Information, LogID, "Connector.DocPrepareSave() silent, out: any");
					return;
				}

				doc.PrepareSilentOverwrite(false);
				Log.TraceEvent(TraceEventType.Information, LogID, "Connector.DocPrepareSave() browsing");
				if (!doc.PrepareSave(_parentWindow, ""))
				{
					throw new COMException("Saving canceled", -2147221492);
				}

				// Keeps the document's file name, made unique within TempRoot.
				targetFileName = TempFileHandler.GenerateUniqueTempFileNameInFolder(TempRoot, Path.GetFileName(doc.LocalFileName));

				Log.TraceEvent(TraceEventType.Information, LogID, "Connector.DocPrepareSave() nonsilent, out: temp");
			}
			finally
			{
				// Runs even when an exception leaves the method. Example: a menu-0 call on a
				// read-write document with saveOnClose false takes the silent branch, then sets
				// saveOnClose to true for the following DocSave.
				saveOnClose = menuItemId == 0;
				if (!OperationResult.IsOK) ReportError(OperationResult);

				Log.TraceEvent(TraceEventType.Information, LogID, "Connector.DocPrepareSave() out");
			}
		}

		// In case of save-on-close, DocSave keeps asking what to do until user either saves or closes without saving
		//
		private void SaveUntilSavedOrCancel(string docId, string targetFileName, out string newDocId)
		{
			// Each pass resets the result and repeats the prepare with the internal menu id
			// followed by the save. It stops on OK or Canceled and otherwise shows the error and
			// tries again. An exception inside a pass still runs the check but then leaves the
			// loop and propagates.
			newDocId = null;
			string ignored;
			bool isOpLegalResult = false;

			while (!isOpLegalResult)
			{
				ResetOperationResult();
				try
				{
					DocPrepareSave(docId, (int)MenuItemId._Internal, null, out ignored);
					DocSaveInternal(docId, targetFileName, out newDocId);
				}
				finally
				{
					if (OperationResult.IsOK || OperationResult.IsCanceled)
					{
						isOpLegalResult = true;
					}
					else
					{
						ReportError(OperationResult);
					}
				}
			}
		}

		/// <summary>
		/// SaveAndProgress returns the resulting document or null. A new document is tracked under
		/// its own UniqueId, and the old entry stays in _documents.
		/// </summary>
		private void DocSaveInternal(string docId, string targetFileName, out string newDocId)
		{
			Document doc = _documents[docId];
			Document newDoc = doc.SaveAndProgress(targetFileName);
			if (newDoc != null)
			{
				// overwrite
				if (doc.OnBaseDoc == null)
				{
					ShowError("OnBaseDoc == null", null);
				}

				_documents.Add(newDoc.UniqueId, newDoc);

				newDocId = newDoc.UniqueId;
			}
			else
			{
				newDocId = null;
			}
		}

		/// <summary>
		/// A failure with saveOnClose set, other than a cancel, is reported and then retried
		/// through SaveUntilSavedOrCancel, whose outcome replaces the result and newDocId. A result
		/// still not OK throws a COMException, with a dialog unless it was a cancel.
		/// </summary>
		public void DocSave(string docId, string targetFileName, out string newDocId)
		{
			Log.TraceEvent(TraceEventType.Information, LogID, "Connector.DocSave() in");
			EnsureOnBase();

			ResetOperationResult();
			try
			{
				DocSaveInternal(docId, targetFileName, out newDocId);
				Log.TraceEvent(TraceEventType.Information, LogID, "Connector.DocSave() SaveInternal done");
			}
			finally
			{
				if (!OperationResult.IsOK)
				{
					//if configured save on close or save is not transcational and should not change locked status, go to save unitl succesful
					if (saveOnClose && !OperationResult.IsCanceled)
					{
						ReportError(OperationResult);
						SaveUntilSavedOrCancel(docId, targetFileName, out newDocId);
					}
				}

				if (!OperationResult.IsOK)
				{
					if (!OperationResult.IsCanceled)
					{
						ReportError(OperationResult);
					}
					throw new COMException("Operation failed", -2147221492 /* E_ABORT*/);
				}
				// Reached only when no exception is thrown, so saveOnClose stays set after a
				// failed save.
				saveOnClose = false;
				Log.TraceEvent(TraceEventType.Information, LogID, "Connector.DocSave() out");
			} // finally            
		} //DocSave

		private void Nothing()
		{
		}

		/// <summary>
		/// Lets the user pick OnBase documents, tracks each one, and returns their ids; an empty
		/// selection gives null rather than an empty array.
		/// </summary>
		public void DocSelectFiles(SelectType type, int MenuIndex, out string[] docIds)
		{
			Log.TraceEvent(TraceEventType.Information, LogID, "Connector.DocSelectFiles() in");
			EnsureOnBase();

			ResetOperationResult();
			try
			{

				Log.TraceEvent(TraceEventType.Information, LogID, "Connector.DocSelectFiles() browsing");
				Document[] selected = Document.SelectFiles(_parentWindow, type);
				var newDocIds = new List<string>(selected.Length);
				foreach (var doc in selected)
				{
					if (doc.OnBaseDoc == null)
					{
						ShowError("OnBaseDoc == null", null);
					}


					// Add throws if a selected document is already tracked, leaving the earlier
					// ones of this call in _documents.
					_documents.Add(doc.UniqueId, doc);
					newDocIds.Add(doc.UniqueId);
				}
				docIds = newDocIds.ToArray();
				if (docIds.Length == 0)
				{
					docIds = null;
					Log.TraceEvent(TraceEventType.Information, LogID, "Connector.DocSelectFiles() added: 0");
				}
				else
				{
					Log.TraceEvent(TraceEventType.Information, LogID, "Connector.DocSelectFiles() added: #" + docIds.Length);
				}
			}
			finally
			{
				if (!OperationResult.IsOK) ReportError(OperationResult);
			}
		}

		/// <summary>
		/// Looks up OnBase data for a local file by its bare file name: first a registry entry,
		/// which is removed once read, then a named pipe with that name. A recognized file becomes
		/// a tracked Document; otherwise the result is null.
		/// </summary>
		private Document GetOnBaseInfo(string fileName)
		{
			Log.TraceEvent(TraceEventType.Information, LogID, "Connector.GetOnBaseInfo() in");
			long documentId = -1; long revisionId = -1; long renditionId = -1; Guid sessionId = Guid.Empty;
			bool hasRecognizedDoc = false;
			string sanitizedFileName = Path.GetFileName(fileName);
			// Replaced by the out value of CheckUnityDoc or by ReadPipe.
			byte[] docInfo = new byte[40];
			Document doc = null;

			//Unity hook by reference - get docInfo from registry
			DateTime fileReadingTime;
			if (registrySettings.CheckUnityDoc(sanitizedFileName, out docInfo, out fileReadingTime))
			{
				hasRecognizedDoc = true;
				registrySettings.RemoveUnityDoc(sanitizedFileName);
			}

			//if founded, open document with defined settings
			if (hasRecognizedDoc)
			{
				EnsureOnBase();
				doc = Document.FromEmbedded(fileName, docInfo);
			}

			//Unity hook by pipe
			if (!hasRecognizedDoc)
			{
				try
				{
					if (!Utils.NamedPipeDoesNotExist(sanitizedFileName))
					{
						Log.TraceEvent(TraceEventType.Information, LogID, "Connector.GetOnBaseInfo() Unity pipe exists");

						using (var pipeClientStream = new NamedPipeClientStream(".", sanitizedFileName, PipeDirection.In))
						{
							// Connect without a timeout waits until the pipe server accepts.
							pipeClientStream.Connect();
							docInfo = ReadPipe(pipeClientStream, out documentId, out revisionId, out renditionId, out sessionId);
							hasRecognizedDoc = true;
						}
					}
				}
				catch (Exception e)
				{
					Log.TraceEvent(TraceEventType.Information, LogID, "Connector.GetOnBaseInfo() exception" + (string.IsNullOrEmpty(e.Message) ? "" : e.Message));
				}

				if (hasRecognizedDoc)
				{
					EnsureOnBase();
					doc = Document.FromUnity(fileName, docInfo);
				}
			}

			if (doc != null)
			{
				// Add throws if this UniqueId is already tracked.
				_documents.Add(doc.UniqueId, doc);

				Log.TraceEvent(TraceEventType.Information, LogID, "Connector.GetOnBaseInfo() out: document recognized");

			}
			return doc;
		}

		/// <summary>
		/// Reads one 40-byte record: three Int64 values at offsets 0, 8 and 16 in machine byte
		/// order, then a 16-byte Guid at offset 24. The whole buffer is returned, and the caller
		/// passes it on as docInfo.
		/// </summary>
		private byte[] ReadPipe(NamedPipeClientStream client, out long documentId, out long revisionId, out long renditionId, out Guid sessionId)
		{
			byte[] message = new byte[40];
			client.Read(message, 0, 40);
			documentId = BitConverter.ToInt64(message, 0);
			revisionId = BitConverter.ToInt64(message, 8);
			renditionId = BitConverter.ToInt64(message, 16);
			byte[] sessionArray = new byte[16];
			Array.Copy(message, 24, sessionArray, 0, 16);
			sessionId = new Guid(sessionArray);
			return message;
		}

		/// <summary>
		/// Returns the UniqueId of the recognized document, or null; registry housekeeping runs
		/// only when a document was recognized.
		/// </summary>
		public string FileIsFromDms(string localFile)
		{
			Document doc = GetOnBaseInfo(localFile);
			if (doc == null)
			{
				return null;
			}

			registrySettings.PurgeUnityDocs();
			return doc.UniqueId;
		}


		/// <summary>
		/// Takes the file name as the worker argument; a recognized document is still registered in
		/// _documents, although the return value is dropped.
		/// </summary>
		void work_DoWork(object sender, DoWorkEventArgs e)
		{
			string fileName = e.Argument as string;
			GetOnBaseInfo(fileName);
		}

		public IPropertyPageHandler PropertyPageHandler { get { return this; } }

		/// <summary>
		/// Counts documents opened in any mode; WritableDocCount counts only read-write ones.
		/// </summary>
		public int OpenedDocCount
		{
			get
			{
				return _documents.Values.Count(d => d.OpenMode != OpenMode.OPEN_NONE);
			}
		}

		public int WritableDocCount
		{
			get
			{
				return _documents.Values.Count(d => d.OpenMode == OpenMode.OPEN_READWRITE);
			}
		}

		/// <summary>
		/// More than one tracked entry can carry the same OnBase id, so all matches are returned.
		/// </summary>
		public List<Document> GetDocumentsByOnBaseId(long onBaseDocId)
		{
			return _documents.Values.Where(d => d.OnBaseId == onBaseDocId).ToList();
		}

		/// <summary>
		/// Returns null for an unknown id; TryGetValue throws ArgumentNullException for a null id.
		/// </summary>
		public Document GetDocumentByUniqId(string uniqId)
		{
			Document doc = null;
			_documents.TryGetValue(uniqId, out doc);
			return doc;
		}

		private void ShowDocProperties(string docId)
		{
			EnsureOnBase();

			// An unknown id returns without a dialog, but only after the login check above.
			if (!_documents.ContainsKey(docId)) return;
			var doc = _documents[docId];
			var docPropModel = new DocPropModel();
			docPropModel.Doc = doc.OnBaseDoc;
			docPropModel.OpenedRevisionID = doc.OpenedRevisionID;

			OnBase.Instance.ShowDocProperties(ParentWindowToGet, docPropModel);
		}

		//IPropertyPageHandler implementation

		int IPropertyPageHandler.Create(int parenthWnd)
		{
			// Returns the page's window handle as an int, after moving the page under the host
			// window.
			var page = new PropertySheet2(this);
			// only reason is to set the style
			// WS_CLIPCHILDREN should be set on the parent instead, by the COM host
			// WS_CLIPSIBLINGS globally has issues
			SetParent(page.Handle, new IntPtr(parenthWnd));

			return page.Handle.ToInt32();
		}

		void IPropertyPageHandler.ShowHelp(int hWnd)
		{
			// GetSheet maps the handle back to its page, and a handle with no page is ignored;
			// CheckData and UpdateData do the same.
			var page = PropertySheet2.GetSheet(hWnd);
			if (page != null)
				page.ShowHelp();
		}

		void IPropertyPageHandler.CheckData(int hWnd)
		{
			var page = PropertySheet2.GetSheet(hWnd);
			if (page != null)
				page.CheckData();
		}

		void IPropertyPageHandler.UpdateData(int hWnd)
		{
			var page = PropertySheet2.GetSheet(hWnd);
			if (page != null)
				page.UpdateData();
		}

		//IErrorHandler implementation

		/// <summary>Error handler for OnBase API
		/// Log error message
		/// </summary>
		/// <param name="message"></param>
		/// <param name="error"></param>
		public void ShowError(string message, object error)
		{
			// Only logs; callers carry on after it.
			Log.TraceEvent(TraceEventType.Error, LogID, "OnBaseAPI error: " + (string.IsNullOrEmpty(message) ? "string.empty" : message));
		}


		/// <summary>Puts a cached login request in action
		/// </summary>
		private void EnsureOnBase()
		{
			// Builds a LoginModel from registry settings, with the stored password copied into a
			// SecureString, when OnBase is not connected. A failed Initialize throws
			// UnauthorizedAccessException. The public methods call this before their try, so a
			// failed login leaves them with no error dialog.
			if (!OnBase.IsConnected)
			{
				string decryptedPassword = registrySettings.Password;
				SecureString encryptedPassword = new SecureString();
				if (!string.IsNullOrEmpty(decryptedPassword))
				{
					foreach (char c in decryptedPassword)
					{
						encryptedPassword.AppendChar(c);
					}
				}

				decryptedPassword = string.Empty;

				LoginModel loginModel = new LoginModel
				{
					ServerUrl = registrySettings.ServerUrl,
					DataSource = registrySettings.DataSource,
					Username = registrySettings.Username,
					Password = encryptedPassword,
					DisableServerConfig = registrySettings.DisableServerConfig,
					TrustedLogin = registrySettings.TrustedLogin,
					ErrorMessage = ""
				};

				if (!OnBase.Initialize(loginModel))
				{
					Log.TraceEvent(TraceEventType.Information, LogID, "OnBase is not initialized");
					throw new UnauthorizedAccessException("OnBase is not Initialized");
				}
			}
		}

		public void DisConnect()
		{
			OnBase.DisConnect();
		}

		private bool disconnectNotificationShowed = false;
		/// <summary>
		/// The flag is set while the message box is open, so a repeated notice during that time is
		/// dropped. Invoke blocks the caller until the box is dismissed, and clearing the flag
		/// afterwards lets a later disconnect notify again.
		/// </summary>
		public void OnDisconnect()
		{
			if (!disconnectNotificationShowed)
			{
				MainDispatcher.Invoke(() =>
				{
					// use the dispatcher to get to the ui thread because we are running from within the WCF layer
					disconnectNotificationShowed = true;
					System.Windows.Forms.MessageBox.Show(new WindowWrapper(this.ParentWindowToGet), Resources.ErrMsgDisconnected, Resources.DialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
					disconnectNotificationShowed = false;
				});

			}
		}

		/// <summary>
		/// Persists login fields, with the SecureString password converted to plain text through
		/// NetworkCredential; DisableServerConfig is not written.
		/// </summary>
		public void StoreLogin(LoginModel login)
		{
			this.registrySettings.ServerUrl = login.ServerUrl;
			this.registrySettings.DataSource = login.DataSource;
			this.registrySettings.Username = login.Username;
			string pass = new NetworkCredential(string.Empty, login.Password).Password;
			this.registrySettings.Password = pass;
			pass = string.Empty;
			this.registrySettings.TrustedLogin = login.TrustedLogin;
		}

		/// <summary>
		/// Set by DocPrepareSave to whether its menuItemId was 0; read by DocSave to choose the
		/// retry path, and cleared when a save succeeds.
		/// </summary>
		private bool saveOnClose;

	}

	public static class EnumExtensions
	{
		/// <summary>
		/// Returns the DescriptionAttribute text of the enum member, or else its name; a struct
		/// that is not an enum throws ArgumentException. A combined flags value such as "A, B"
		/// matches no member, so the string itself is returned.
		/// </summary>
		public static string GetDescription<T>(this T enumerationValue)
			where T : struct
		{
			var type = enumerationValue.GetType();
			if (!type.IsEnum)
			{
				throw new ArgumentException("EnumerationValue must be of Enum type", "enumerationValue");
			}

			var memberInfo = type.GetMember(enumerationValue.ToString());
			if (memberInfo != null && memberInfo.Length > 0)
			{
				var attrs = memberInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);

				if (attrs != null && attrs.Length > 0)
				{
					// Pull out the description value
					return ((DescriptionAttribute)attrs[0]).Description;
				}
			}

			return enumerationValue.ToString();
		}

	}

}
