// Stand-in for the connectors' common library (DmsNetCommon): the progress dialog (a code-only
// WPF window) and its view model, which runs the job on a BackgroundWorker.
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DmsNetCommon
{
	public class ProgressViewModel
	{
		public DoWorkEventHandler Job { get; set; }
		public object Parameters { get; set; }
		public object Result { get; private set; }
		public int Percentage { get; set; }
		public string LabelText { get; set; }
		public int MinValue { get; set; }
		public int MaxValue { get; set; } = 100;

		/// <summary>Runs Job with Parameters on a BackgroundWorker, keeps its e.Result and then
		/// calls completed.</summary>
		public void Run(Action completed)
		{
			var worker = new BackgroundWorker();
			worker.DoWork += Job;
			worker.RunWorkerCompleted += (sender, e) =>
			{
				Result = e.Error == null ? e.Result : null;
				completed();
			};
			worker.RunWorkerAsync(Parameters);
		}
	}

	/// <summary>Shows the view model's label and progress; starts its job when loaded and closes
	/// when the job ends.</summary>
	public class ProgressDialog : Window
	{
		public ProgressDialog()
		{
			var label = new TextBlock();
			var bar = new ProgressBar { Height = 18 };
			Content = new StackPanel { Margin = new Thickness(12), Children = { label, bar } };
			Width = 400;
			SizeToContent = SizeToContent.Height;
			ResizeMode = ResizeMode.NoResize;
			var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
			timer.Tick += (sender, e) =>
			{
				var model = (ProgressViewModel)DataContext;
				label.Text = model.LabelText;
				bar.Minimum = model.MinValue;
				bar.Maximum = model.MaxValue;
				bar.Value = model.Percentage;
			};
			Loaded += (sender, e) =>
			{
				timer.Start();
				((ProgressViewModel)DataContext).Run(() =>
				{
					timer.Stop();
					Close();
				});
			};
		}
	}
}
