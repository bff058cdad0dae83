/*
 * Result of the time picker dialog: whether it was confirmed, and the chosen time.
 */
using System;

namespace TeldeVio.Models
{
	/// <summary>
	/// 時間選擇視窗的結果：是否確認(Result)與選定的時間(Time)
	/// </summary>
	public class TimePickerResponse
	{
		public bool Result { get; set; }

		public DateTime Time { get; set; }
	}
}
