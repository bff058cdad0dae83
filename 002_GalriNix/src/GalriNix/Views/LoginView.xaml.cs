using System.Windows.Controls;
using System.Windows.Input;
using Caliburn.Micro;
using TeldeVio.ViewModels;

namespace TeldeVio.Views
{
	public partial class LoginView : UserControl
	{
		public LoginView()
		{
			InitializeComponent();
		}

		private void OnKeyDown(object sender, KeyEventArgs e)
		{
			(DataContext as LoginViewModel)?.ExecuteFilterView(new ActionExecutionContext() { EventArgs = e });
		}
	}
}
