using System.Windows;

namespace TeldeVio.ViewModels
{
    /// <summary>
    /// ViewModel 取得其 Window 實體（由 AppWindowManager 開啟視窗時傳入）
    /// </summary>
    public interface iWindowInstance
    {
        Window WindowInstance { get; set; }
    }
}
