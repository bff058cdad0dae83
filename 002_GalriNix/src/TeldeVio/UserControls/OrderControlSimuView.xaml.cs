/*
 * WPF user-control code-behind that builds its XAML layout and handles text changes.
 */
using System.Windows.Controls;

namespace TeldeVio.Views
{
	/// <summary>
	/// OrderControlSimuView.xaml 的互動邏輯
	/// </summary>
	public partial class OrderControlSimuView : UserControl
	{
		public OrderControlSimuView()
		{
			InitializeComponent();
		}


		private void StatusContent_TextChanged(object sender, 
			System.Windows.Controls.TextChangedEventArgs e)
		{
			// Each text change resets the viewer to the top.
			ScrollViewerForText.ScrollToTop();
		}
	}
}
