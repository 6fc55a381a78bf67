/*
 * Builds the connector's preferences page for the host. The constructor copies the server, data
 * source, user name and trusted-login setting from connector.registrySettings into the fields. It
 * then lays them out in a two-column table and registers the page in a static map under its window
 * handle. GetSheet finds a page in that map from an int handle. CheckData only warns about an
 * empty server, and UpdateData writes the trimmed fields back to the settings. Edits reach the
 * settings only through UpdateData.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using OnBaseConnectorCore.Properties;

namespace OnBaseConnectorCore
{
	/// <summary>
	/// The connector's page in the host's preferences: the login settings that EnsureOnBase reads
	/// from the connector's registrySettings. The host finds a page again by its window handle.
	/// </summary>
	public class PropertySheet2 : UserControl
	{
		/// <summary>
		/// Shared by every sheet in the process. Each entry is removed when its sheet's window
		/// handle is destroyed.
		/// </summary>
		private static readonly Dictionary<IntPtr, PropertySheet2> sheets = new Dictionary<IntPtr, PropertySheet2>();

		private readonly Connector connector;
		private readonly TextBox serverUrl = new TextBox { Name = "ServerUrl", Width = 250 };
		private readonly TextBox dataSource = new TextBox { Name = "DataSource", Width = 250 };
		private readonly TextBox username = new TextBox { Name = "Username", Width = 250 };
		private readonly CheckBox trustedLogin = new CheckBox { Name = "TrustedLogin", AutoSize = true };

		public PropertySheet2(Connector connector)
		{
			this.connector = connector;
			var settings = connector.registrySettings;
			serverUrl.Text = settings.ServerUrl;
			dataSource.Text = settings.DataSource;
			username.Text = settings.Username;
			trustedLogin.Text = Resources.PropTrustedLogin;
			trustedLogin.Checked = settings.TrustedLogin;

			var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
			table.Controls.Add(new Label { Text = Resources.PropServerUrl, AutoSize = true });
			table.Controls.Add(serverUrl);
			table.Controls.Add(new Label { Text = Resources.PropDataSource, AutoSize = true });
			table.Controls.Add(dataSource);
			table.Controls.Add(new Label { Text = Resources.PropUsername, AutoSize = true });
			table.Controls.Add(username);
			table.Controls.Add(trustedLogin);
			table.SetColumnSpan(trustedLogin, 2);
			Controls.Add(table);

			// Reading Handle creates the window handle if it does not exist yet, so the page can
			// be registered from the constructor. The removal lambda uses this captured value
			// rather than reading Handle again.
			var handle = Handle;
			sheets[handle] = this;
			HandleDestroyed += (sender, e) => sheets.Remove(handle);
		}

		/// <summary>The sheet created with that window handle, or null.</summary>
		public static PropertySheet2 GetSheet(int hWnd)
		{
			PropertySheet2 sheet;
			// An unknown handle leaves sheet at its default, so the method returns null.
			sheets.TryGetValue(new IntPtr(hWnd), out sheet);
			return sheet;
		}

		public void ShowHelp()
		{
			MessageBox.Show(this, Resources.PropHelp, Resources.DialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		/// <summary>Tells the user when the server is missing.</summary>
		public void CheckData()
		{
			// The check only shows a warning; it neither returns a result nor stops the input. A
			// server made only of spaces counts as missing.
			if (serverUrl.Text.Trim().Length == 0)
			{
				MessageBox.Show(this, Resources.PropErrNoServer, Resources.DialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}

		public void UpdateData()
		{
			var settings = connector.registrySettings;
			// Every text value is trimmed before it is stored, so " srv " becomes "srv". An empty
			// server is still written.
			settings.ServerUrl = serverUrl.Text.Trim();
			settings.DataSource = dataSource.Text.Trim();
			settings.Username = username.Text.Trim();
			settings.TrustedLogin = trustedLogin.Checked;
		}
	}
}
