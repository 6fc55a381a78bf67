using System;

using PDFAttachHelperLib;



namespace OnBaseConnectorCore
{
	public class PdfAttach
	{

		/// <summary>
		/// Writes the merge into destinationFile. Returns 1 when it cannot be opened, 2 when the
		/// merge fails and -2 when the helper cannot be created. Callers treat any non-zero value
		/// as failure.
		/// </summary>
		public int Append(string sourceFile, string destinationFile)
		{
			try
			{
				
			var app = new PDFAttachHelperLib.PdfAttachPluginDllClass();

			if (app==null)
			{

				return -1;  // not installed
			}
			try
			{
				app.InitPDFAttach("");
				int theID = -1;

				app.DoOpenFile(destinationFile, ref theID, "");
				if (theID<0)
				{
					return 1;   	// not openable
				}
				app.DoMerge(theID, sourceFile, "", "", "", "", "", false);
				app.DoCloseFile(destinationFile, theID, 0);
			}
			catch
			{
				return 2;	// merge failed
			}
			finally
			{

				app.FreePDFAttach();
			}
			return 0;
			}
			catch
			{
				return -2;   // helper component not available
			}
		}

	}
}
