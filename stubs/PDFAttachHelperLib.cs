// Stand-in for the host's PDF merge component (PDFAttachHelperLib): the merging is done for real
// with PDFsharp.
using System;
using System.Collections.Generic;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PDFAttachHelperLib
{
	public class PdfAttachPluginDllClass
	{
		private readonly List<PdfDocument> openFiles = new List<PdfDocument>();

		public void InitPDFAttach(string options)
		{
		}

		/// <summary>id is the opened file's number, or -1 when the file is no PDF.</summary>
		public void DoOpenFile(string file, ref int id, string password)
		{
			try
			{
				openFiles.Add(PdfReader.Open(file, password, PdfDocumentOpenMode.Modify));
				id = openFiles.Count - 1;
			}
			catch (Exception)
			{
				id = -1;
			}
		}

		/// <summary>Appends every page of sourceFile to the opened file.</summary>
		public void DoMerge(int id, string sourceFile, string pages, string title, string author, string subject, string keywords, bool bookmarks)
		{
			using (var source = PdfReader.Open(sourceFile, PdfDocumentOpenMode.Import))
			{
				foreach (PdfPage page in source.Pages)
				{
					openFiles[id].AddPage(page);
				}
			}
		}

		/// <summary>Writes the opened file, merged pages included, back to file.</summary>
		public void DoCloseFile(string file, int id, int flags)
		{
			openFiles[id].Save(file);
			openFiles[id].Dispose();
		}

		public void FreePDFAttach()
		{
			openFiles.Clear();
		}
	}
}
