/*
 * Confirmation dialog: Yes and No close the window through Caliburn.Micro's TryClose, passing true
 * or false as the dialog result.
 */
using Caliburn.Micro;

namespace TeldeVio.ViewModels
{
    /// <summary>
    /// 確認視窗：是(Yes)關閉並回傳 true，否(No)回傳 false
    /// </summary>
    public class DialogViewModel : MessageViewModel
    {
        public DialogViewModel(IWindowManager aWindowManager, string aContent, string aTitle) : base(aWindowManager, aContent, aTitle)
        {
        }

        public void Yes()
        {
            TryClose(true);
        }

        public void No()
        {
            TryClose(false);
        }
    }
}
