/*
 * Code-behind that only builds this user control from its XAML markup.
 */
using System.Windows.Controls;

namespace TeldeVio.Views
{
	public partial class DialogView : UserControl
	{
		public DialogView()
		{
			InitializeComponent();
		}
	}
}
