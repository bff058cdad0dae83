/*
 * Code-behind that sends key presses to the LoginViewModel's ExecuteFilterView and copies password
 * text into it by reflection; without a LoginViewModel as DataContext, key presses do nothing.
 */
using System.Windows;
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

		/// <summary>PasswordBox.Password 不能繫結：密碼交給 view model 同名（x:Name）的屬性</summary>
		private void OnPasswordChanged(object sender, RoutedEventArgs e)
		{
			PasswordBox tPasswordBox = (PasswordBox)sender;
			// If no LoginViewModel property matches the box's name, GetProperty returns null and
			// SetValue throws.
			typeof(LoginViewModel).GetProperty(tPasswordBox.Name).SetValue(DataContext, tPasswordBox.Password);
		}
	}
}
