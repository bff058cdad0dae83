/*
 * WPF user-control code-behind: builds the XAML layout, then scrolls the text viewer back to the
 * top after every text change.
 */
using System.Windows.Controls;

namespace TeldeVio.Views
{
	/// <summary>
	/// OrderControlKView.xaml 的互動邏輯
	/// </summary>
	public partial class OrderControlKView : UserControl
	{
		public OrderControlKView()
		{
			InitializeComponent();
		}


		private void StatusContent_TextChanged(object sender, 
			System.Windows.Controls.TextChangedEventArgs e)
		{
			ScrollViewerForText.ScrollToTop();
		}
	}
}
