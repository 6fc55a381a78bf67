using System;

using PDFAttachHelperLib;



namespace OnBaseConnectorCore
{
	public class PdfAttach
	{

		/// <summary>
		/// Writes the merge into destionationFile. Returns 1 when it cannot be opened, 2 when the
		/// merge fails and -2 when the helper cannot be created. Callers treat any non-zero value
		/// as failure.
		/// </summary>
		public int Append(string sourceFile, string destionationFile)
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

				app.DoOpenFile(destionationFile, ref theID, "");
				if (theID<0)
				{
					return 1;   	// not openenable
				}
				app.DoMerge(theID, sourceFile, "", "", "", "", "", false);
				app.DoCloseFile(destionationFile, theID, 0);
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
			catch(Exception e)
			{
				return -2;   // helper component not available
			}
		}

	}
}
