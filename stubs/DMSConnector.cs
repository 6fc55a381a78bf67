// Stand-in for the host PDF editor's connector interface (DMSConnector): only the types that the
// connector implements and hands back to the host.
using System;

namespace DMSConnector
{
	public interface IPropertyPageHandler
	{
		int Create(int parenthWnd);
		void ShowHelp(int hWnd);
		void CheckData(int hWnd);
		void UpdateData(int hWnd);
	}

	public interface IErrorHandler
	{
		void ShowError(string message, object error);
	}

	public enum OpenMode { OPEN_NONE, OPEN_READONLY, OPEN_READWRITE }

	[Flags]
	public enum SelectType { SELECT_DEFAULT = 0, SELECT_NO_CONVERT = 1 }

	public enum DOCSTATE { FROMDMS, CLOSED }

	public enum CallbackType { CALLBACK_OPEN, CALLBACK_SAVE, CALLBACK_MENUITEM }
}
