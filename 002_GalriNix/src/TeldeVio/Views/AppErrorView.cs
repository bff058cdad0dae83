namespace TeldeVio.Views
{
	/// <summary>
	/// 重覆開啟的錯誤訊息（AppErrorViewModel）與一般訊息同一畫面
	/// </summary>
	public class AppErrorView : MessageView
	{
	}
}
