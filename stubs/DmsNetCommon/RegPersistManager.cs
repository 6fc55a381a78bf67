// Stand-in for the connectors' common library (DmsNetCommon): the connector's settings and the
// hand-over entries of the server's own client, kept in the current user's registry.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace DmsNetCommon
{
	public class RegPersistManager
	{
		internal const string BaseKey = @"Software\DmsNetCommon";
		private const string SettingsKey = BaseKey + @"\OnBaseConnector";
		private const string UnityDocsKey = SettingsKey + @"\UnityDocs";

		private static RegistryKey Open(string path)
		{
			return Registry.CurrentUser.CreateSubKey(path);
		}

		public string GetString(string name, string defaultValue)
		{
			using (var key = Open(SettingsKey))
			{
				return key.GetValue(name) as string ?? defaultValue;
			}
		}

		public void SetString(string name, string value)
		{
			using (var key = Open(SettingsKey))
			{
				key.SetValue(name, value ?? "");
			}
		}

		public void SetInt(string name, int value)
		{
			using (var key = Open(SettingsKey))
			{
				key.SetValue(name, value, RegistryValueKind.DWord);
			}
		}

		private bool GetBool(string name)
		{
			using (var key = Open(SettingsKey))
			{
				return Convert.ToInt32(key.GetValue(name, 0)) != 0;
			}
		}

		public string ServerUrl { get { return GetString("ServerUrl", ""); } set { SetString("ServerUrl", value); } }
		public string DataSource { get { return GetString("DataSource", ""); } set { SetString("DataSource", value); } }
		public string Username { get { return GetString("Username", ""); } set { SetString("Username", value); } }
		public bool TrustedLogin { get { return GetBool("TrustedLogin"); } set { SetInt("TrustedLogin", value ? 1 : 0); } }
		public bool DisableServerConfig { get { return GetBool("DisableServerConfig"); } }
		public bool EmbeddedConnectors { get { return GetBool("EmbeddedConnectors"); } }

		/// <summary>Plain text here; stored encrypted for the current user.</summary>
		public string Password
		{
			get
			{
				var stored = GetString("Password", "");
				return stored == "" ? "" : Encoding.UTF8.GetString(
					ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser));
			}
			set
			{
				SetString("Password", string.IsNullOrEmpty(value) ? "" : Convert.ToBase64String(
					ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser)));
			}
		}

		/// <summary>Stores the time of writing (8 bytes of ticks) and then info.</summary>
		public void AddUnityDoc(string fileName, byte[] info)
		{
			using (var key = Open(UnityDocsKey))
			{
				key.SetValue(fileName, BitConverter.GetBytes(DateTime.UtcNow.Ticks).Concat(info).ToArray(), RegistryValueKind.Binary);
			}
		}

		public bool CheckUnityDoc(string fileName, out byte[] info, out DateTime written)
		{
			using (var key = Open(UnityDocsKey))
			{
				var entry = key.GetValue(fileName) as byte[];
				info = entry == null ? null : entry.Skip(8).ToArray();
				written = entry == null ? DateTime.MinValue : new DateTime(BitConverter.ToInt64(entry, 0), DateTimeKind.Utc);
				return entry != null;
			}
		}

		public void RemoveUnityDoc(string fileName)
		{
			using (var key = Open(UnityDocsKey))
			{
				key.DeleteValue(fileName, false);
			}
		}

		/// <summary>Drops the entries written more than a day ago.</summary>
		public void PurgeUnityDocs()
		{
			string[] names;
			using (var key = Open(UnityDocsKey))
			{
				names = key.GetValueNames();
			}
			foreach (var name in names)
			{
				byte[] info;
				DateTime written;
				if (CheckUnityDoc(name, out info, out written) && written < DateTime.UtcNow.AddDays(-1))
				{
					RemoveUnityDoc(name);
				}
			}
		}
	}

	public static class LogHelper
	{
		/// <summary>The log file named for that connector in the registry's Logs key, else null.</summary>
		public static string LogFile(string connector)
		{
			using (var key = Registry.CurrentUser.OpenSubKey(RegPersistManager.BaseKey + @"\Logs"))
			{
				var file = key == null ? null : key.GetValue(connector + "Connector") as string;
				return string.IsNullOrEmpty(file) ? null : file;
			}
		}
	}
}
