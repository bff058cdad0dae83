/*
 * Base message window for the dialogs. It stores the window manager for subclasses, the text to
 * show and the title, and passes fixed settings to BaseWindow.
 */
using Caliburn.Micro;

namespace TeldeVio.ViewModels
{
    /// <summary>
    /// 訊息視窗：顯示標題與內容，按下確定(ClickClose)關閉
    /// </summary>
    public class MessageViewModel : BaseWindow
    {
        protected readonly IWindowManager iWindowManager;

        public string MessageContent { get; }

        public MessageViewModel(IWindowManager aWindowManager, string aContent, string aTitle) : base(200, 250, true)
        {
            iWindowManager = aWindowManager;
            MessageContent = aContent;
            Title = aTitle;
        }
    }
}
