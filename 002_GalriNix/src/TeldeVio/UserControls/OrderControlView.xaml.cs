/*
 * WPF user-control code-behind; its only logic reacts to text changes in the status content.
 */
using System.Windows.Controls;

namespace TeldeVio.Views
{
	/// <summary>
	/// OrderControlView.xaml 的互動邏輯
	/// </summary>
	public partial class OrderControlView : UserControl
	{
		public OrderControlView()
		{
			InitializeComponent();
		}


		private void StatusContent_TextChanged(object sender, 
			System.Windows.Controls.TextChangedEventArgs e)
		{
			// Jump to the top after each change.
			ScrollViewerForText.ScrollToTop();
		}
	}
}
