/*
 * Fixed message dialog, set 300 wide, telling the user the application is already running and how
 * to end its old process.
 */
using Caliburn.Micro;

namespace TeldeVio.ViewModels
{
    class AppErrorViewModel: MessageViewModel
    {
        public AppErrorViewModel(IWindowManager windowManager) : base(windowManager, "偵測到阿光隊長已開啟，請點擊確定後\n繼續使用工作列上阿光隊長\n\n若工作列無阿光圖示，處理方式：\n1.工作列上滑鼠右鍵開啟工作管理員\n2.在列表中點選「阿光隊長」\n3.點選結束工作\n4.重新開啟阿光隊長", "阿光隊長重覆開啟")
        {
            WindowWidth = 300;
        }
    }
}
