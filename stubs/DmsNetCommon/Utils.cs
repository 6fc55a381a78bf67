// Stand-in for the connectors' common library (DmsNetCommon): temp folders, file names, the
// hand-over pipe check, the host's language, and the renderer (PrintToPdf) as a small
// image-to-PDF step with PDFsharp.
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace DmsNetCommon
{
	public static class TempFileHandler
	{
		public static string CreateUniqueTempFolder(string prefix)
		{
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), prefix + "_" + Guid.NewGuid().ToString("N"))).FullName;
		}

		/// <summary>fileName in a new subfolder of folder, so that each file has a folder of its own.</summary>
		public static string GenerateUniqueTempFileNameInFolder(string folder, string fileName)
		{
			return Path.Combine(Directory.CreateDirectory(Path.Combine(folder, Guid.NewGuid().ToString("N"))).FullName, fileName);
		}
	}

	public static class Utils
	{
		public static string GetInstallPath()
		{
			return Path.GetDirectoryName(typeof(Utils).Assembly.Location);
		}

		public static string ForceExtension(string name, string extension)
		{
			return name.EndsWith(extension, StringComparison.OrdinalIgnoreCase) ? name : name + extension;
		}

		/// <summary>True when no pipe server of that name listens. Off Windows a pipe is the socket
		/// file CoreFxPipe_name in the temp folder.</summary>
		public static bool NamedPipeDoesNotExist(string name)
		{
			return !File.Exists(Environment.OSVersion.Platform == PlatformID.Win32NT
				? @"\\.\pipe\" + name : Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + name));
		}

		/// <summary>An image file becomes a one-page PDF beside it; any other file gives false.</summary>
		public static bool PrintToPdf(string file, out string pdf)
		{
			pdf = Path.ChangeExtension(file, ".pdf");
			try
			{
				using (var image = XImage.FromFile(file))
				using (var document = new PdfDocument())
				{
					var page = document.AddPage();
					page.Width = XUnit.FromPoint(image.PointWidth);
					page.Height = XUnit.FromPoint(image.PointHeight);
					using (var graphics = XGraphics.FromPdfPage(page))
					{
						graphics.DrawImage(image, 0, 0, image.PointWidth, image.PointHeight);
					}
					document.Save(pdf);
				}
				return true;
			}
			catch (Exception)
			{
				pdf = null;
				return false;
			}
		}
	}

	public static class Langs
	{
		/// <summary>The culture for a culture name or a Windows three-letter code (ENU, DEU, ...),
		/// made the thread's UI culture.</summary>
		public static CultureInfo initialize_culture(string code)
		{
			CultureInfo culture;
			try
			{
				culture = new CultureInfo(code);
			}
			catch (CultureNotFoundException)
			{
				culture = Array.Find(CultureInfo.GetCultures(CultureTypes.SpecificCultures),
					c => string.Equals(c.ThreeLetterWindowsLanguageName, code, StringComparison.OrdinalIgnoreCase)) ?? CultureInfo.InvariantCulture;
			}
			Thread.CurrentThread.CurrentUICulture = culture;
			return culture;
		}
	}
}
