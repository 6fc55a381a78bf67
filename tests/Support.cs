using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DmsNetCommon;
using OnBaseConnectorCore;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

// The connector keeps its state in statics: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OnBaseConnectorCore.Tests
{
	/// <summary>A connector as the host holds it, logged in to a fresh copy of the sample repository.</summary>
	public class Session
	{
		public readonly Connector Connector = new Connector();
		public readonly string Repository = Path.Combine(Path.GetTempPath(), "repo_" + Guid.NewGuid().ToString("N"));
		public StringWriter Output;

		public Session(string user = "alice", string password = "secret")
		{
			var sample = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Session).Assembly.CodeBase).LocalPath), "SampleRepository", "Demo");
			Directory.CreateDirectory(Path.Combine(Repository, "Demo"));
			foreach (var file in Directory.GetFiles(sample))
			{
				File.Copy(file, Path.Combine(Repository, "Demo", Path.GetFileName(file)));
			}
			// Init would set the temp folder, but Init needs WPF.
			typeof(Connector).GetField("tempRoot", BindingFlags.NonPublic | BindingFlags.Instance)
				.SetValue(Connector, TempFileHandler.CreateUniqueTempFolder("OnBaseConnectorTest"));
			Disconnect();
			var settings = Connector.registrySettings;
			settings.ServerUrl = Repository;
			settings.DataSource = "Demo";
			settings.Username = user;
			settings.Password = password;
			settings.TrustedLogin = false;
		}

		/// <summary>The disconnect callback needs the WPF dispatcher that Init sets; the connection
		/// is marked lost before it is called.</summary>
		public static void Disconnect()
		{
			try
			{
				OnBase.DisConnect();
			}
			catch (Exception)
			{
			}
			Assert.False(OnBase.IsConnected);
		}

		/// <summary>The user's answers to the dialogs, one a line; Output collects the prompts.</summary>
		public void Answer(params string[] lines)
		{
			Console.SetIn(new StringReader(string.Join(Environment.NewLine, lines) + Environment.NewLine));
			Console.SetOut(Output = new StringWriter());
		}

		/// <summary>Logs in as EnsureOnBase does, picking nothing.</summary>
		public void Connect()
		{
			Answer("");
			string[] ids;
			Connector.DocSelectFiles(DMSConnector.SelectType.SELECT_DEFAULT, 0, out ids);
			Assert.True(OnBase.IsConnected);
		}

		/// <summary>The 40 bytes that the server's client hands over: document, revision, ticks, session.</summary>
		public static byte[] HandOver(long docId, long revisionId)
		{
			return BitConverter.GetBytes(docId).Concat(BitConverter.GetBytes(revisionId))
				.Concat(BitConverter.GetBytes(DateTime.Now.Ticks)).Concat(Guid.NewGuid().ToByteArray()).ToArray();
		}

		/// <summary>Picks a document as the host does, and gives the connector's instance.</summary>
		public Document Select(long id, string revision = "")
		{
			Answer(id.ToString(), revision);
			string[] ids;
			Connector.DocSelectFiles(DMSConnector.SelectType.SELECT_DEFAULT, 0, out ids);
			return Connector.GetDocumentByUniqId(ids[0]);
		}

		public OnBaseAPI.Document Stored(long id)
		{
			return OnBase.Instance.QueryDocumentByID(id);
		}

		public static string MakePdf(int pages)
		{
			var file = Path.Combine(TempFileHandler.CreateUniqueTempFolder("pdf"), "pages.pdf");
			using (var pdf = new PdfDocument())
			{
				for (int i = 0; i < pages; i++)
				{
					pdf.AddPage();
				}
				pdf.Save(file);
			}
			return file;
		}

		public static int PageCount(string file)
		{
			using (var pdf = PdfReader.Open(file, PdfDocumentOpenMode.Import))
			{
				return pdf.PageCount;
			}
		}
	}
}
