/*
 * Code-behind that only builds this user control from its XAML markup.
 */
using System.Windows.Controls;

namespace TeldeVio.Views
{
	public partial class FirstChildView : UserControl
	{
		public FirstChildView()
		{
			InitializeComponent();
		}
	}
}
