/*
 * Time picker dialog that writes the chosen time into a TimePickerResponse. The caller receives
 * the same object through the out parameter, so it reads Time from that object once the dialog
 * closes.
 */
using System;
using Caliburn.Micro;
using TeldeVio.Models;

namespace TeldeVio.ViewModels
{
    /// <summary>
    /// 時間選擇視窗：選定的時間寫入 TimePickerResponse，是(Yes)確認
    /// </summary>
    public class DialogTimePickerViewModel : DialogViewModel
    {
        private readonly TimePickerResponse iTimePickerResponse;

        public DateTime Time
        {
            get { return iTimePickerResponse.Time; }
            set
            {
                iTimePickerResponse.Time = value;
                NotifyOfPropertyChange(() => Time);
            }
        }

        public DialogTimePickerViewModel(IWindowManager aWindowManager, string aContent, out TimePickerResponse aResult) : base(aWindowManager, aContent, string.Empty)
        {
            // The time starts at the current clock time. Result is not set here.
            aResult = iTimePickerResponse = new TimePickerResponse() { Time = DateTime.Now };
        }
    }
}
