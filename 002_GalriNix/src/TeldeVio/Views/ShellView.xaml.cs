/*
 * Shell window code-behind: minimizes on mouse click and hands closing to its view model.
 */
using System.Windows;
using System.Windows.Input;

namespace TeldeVio.Views
{
	public partial class ShellView : Window
	{
		public ShellView()
		{
			InitializeComponent();
		}
		public void ClickMinimize(object sender, MouseButtonEventArgs e)
		{
			WindowState = WindowState.Minimized;
		}

		/// <summary>
		/// The view model gets the cancel args so it can halt closing; skipped unless DataContext
		/// is a ShellViewModel.
		/// </summary>
		public void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			(DataContext as TeldeVio.ViewModels.ShellViewModel)?.WindowClosing(e);
		}


	}
}
