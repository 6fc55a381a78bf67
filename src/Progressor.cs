/*
 * Runs a background job behind a modal WPF progress dialog owned by the connector's parent window
 * and hands the job's result back through Result. A single shared instance is created on first
 * access.
 */
using System.Windows.Interop;
using System.Windows.Threading;
using DmsNetCommon;

namespace OnBaseConnectorCore
{
	/// <summary>
	/// Encapsulates the handling of the progress window a la EF
	/// </summary>
	public class Progressor
	{

		private Dispatcher mainDispatcher;

		/// <summary>
		/// Overwritten by each ProgressAction call, so Result must be read right after it returns.
		/// </summary>
		private object result = null;
		public object Result => result;

		private static Progressor instance;

		public static Progressor Instance
		{
			get
			{
				if (instance == null)
				{
					instance = new Progressor();
				}
				return instance;
			}
		}



		/// <summary>
		/// The out parameter is assigned before the dialog opens, so a caller passing a field sees
		/// the view model while the job runs and null after. ShowDialog blocks until the dialog
		/// closes; the result is then copied from the view model.
		/// </summary>
		public void ProgressAction(System.ComponentModel.DoWorkEventHandler job, object parameters, out ProgressViewModel progressViewModel)
		{
			mainDispatcher = Dispatcher.CurrentDispatcher;
			progressViewModel = new ProgressViewModel() { Job = job, Parameters = parameters };
			var form = new ProgressDialog { DataContext = progressViewModel };
			var winInteropHelper = new WindowInteropHelper(form) { Owner = Connector.theConnector.ParentWindowToGet };
			form.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
			form.ShowDialog();

			result = progressViewModel.Result;
			progressViewModel = null;
		}
	}
}
