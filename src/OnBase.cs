/*
 * Holds the process-wide OnBaseApi object, created on first access of Instance with the connector
 * and its registry settings, and tracks whether a session is connected. Initialize logs in,
 * subscribes to the Disconnected event, loads configuration and sets up the preview generator;
 * DisConnect and the Disconnected handler clear IsConnected.
 */
using System.Diagnostics;
using System.IO;



using Hyland.Types;

using DmsNetCommon;


using OnBaseAPI;


namespace OnBaseConnectorCore
{
	public class OnBase
	{
		private static int LogId = 2;
		public static bool IsConnected { get; private set; } = false;
		private static OnBaseAPI.OnBaseApi instance;

		public static OnBaseAPI.OnBaseApi Instance
		{
			get
			{
				return instance ?? (instance = new OnBaseApi(Connector.theConnector, Connector.theConnector.registrySettings));
			}
		}


		/// <summary>
		/// Tries a connect without dialog when the login model is complete, then loops on the login
		/// dialog, showing the failure message from the second round on. Cancelling returns false;
		/// true is returned only after a successful connect.
		/// </summary>
		public static bool Initialize( OnBaseAPI.LoginModel loginModel)
		{
			Connector.Log.TraceEvent(TraceEventType.Information, LogId, "OnBase.Initialize() in");
			bool loggedIn = false;
			if (loginModel.HasAllValue)
			{
				// Wenn Anmeldeinformationen vorhanden sind, wird die Anmeldung ohne Login-Dialog versucht
				Connector.Log.TraceEvent(TraceEventType.Information, LogId, "Instance.Connect()");
				loggedIn = Instance.Connect(loginModel);
			}

			bool first = true;
			while (!loggedIn)
			{
				Connector.Log.TraceEvent(TraceEventType.Information, LogId, "!loggedIn");
				if (!first)
				{
					loginModel.ErrorMessage = OnBaseAPI.Properties.Resources.ErrLoginFailed;
				}
				Connector.Log.TraceEvent(TraceEventType.Information, LogId, "ShowLogin()");
				var loginStatus = Instance.ShowLogin(Connector.theConnector.ParentWindowToGet, loginModel);
				// Stored whenever the user asked for it, before the new credentials are tested.
				if (loginModel.Store)
				{
					Connector.theConnector.StoreLogin(loginModel);
				}
				first = false;

				if (!loginStatus)
				{
					// handle cancel
					Connector.Log.TraceEvent(TraceEventType.Information, LogId, "Login cancelled");
					return false;
				}
				loggedIn = Instance.Connect(loginModel);
			}
			Connector.Log.TraceEvent(TraceEventType.Information, LogId, "Logged in");
			// Removing before adding keeps repeated Initialize calls from attaching the handler
			// twice.
			Instance.Disconnected -= Instance_Disconnected;
			Instance.Disconnected += Instance_Disconnected;
			Instance.GetConfigInfo();
			Connector.Log.TraceEvent(TraceEventType.Information, LogId, "Instance.GetConfigInfo() called");


			var embDir = Utils.GetInstallPath();

			var c = Path.Combine(embDir, "PowerPdf.lcx");
			var p = "KofaxPPDF4";


			// The preview generator gets the install folder and a file path inside it.
			instance.PreviewGenerator = new AsyncPreview(Instance, embDir, c, p);
			Connector.Log.TraceEvent(TraceEventType.Information, LogId, "PreviewGenerator created");

			if (instance.PreviewGenerator != null)
			{
				instance.PreviewGenerator.Init();
				Connector.Log.TraceEvent(TraceEventType.Information, LogId, "PreviewGenerator inited");
			}
			else
			{
				Connector.Log.TraceEvent(TraceEventType.Error, LogId, "PreviewGenerator in null");
			}
			IsConnected = true;
			return true;
		}

		/// <summary>
		/// Clears the connection flag and lets the connector react to a lost session.
		/// </summary>
		private static void Instance_Disconnected(string sessionId)
		{
			// sessonId not used
			IsConnected = false;
			Connector.theConnector.OnDisconnect();
		}

		/// <summary>
		/// Disconnect is called only while connected; the flag is cleared in every case.
		/// </summary>
		public static void DisConnect()
		{
			if (IsConnected)
			{
				Instance.Disconnect();
			}
			IsConnected = false;
		}
	}
}
