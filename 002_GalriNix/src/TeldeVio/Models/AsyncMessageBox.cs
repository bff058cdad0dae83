/*
 * Shows modal or modeless message windows and a yes/no or time-picker dialog through the
 * Caliburn.Micro window manager, optionally playing a system sound first. Each public method plays
 * the sound, takes window settings from BaseWindow.GetWindowSettings, sets the title, shows the
 * view model, and writes a trace log entry. Any exception thrown while showing is logged as an
 * error and swallowed, so callers never see it.
 */
using System;
using System.Media;
using System.Windows;
using NLog;
using Caliburn.Micro;

using TeldeVio.ViewModels;

namespace TeldeVio.Models
{
	#region Enums
	/// <summary>
	/// Selects which system sound PlaySound plays; Silent plays nothing.
	/// </summary>
	public enum SoundType
	{
		Silent = 0,
		Question = 1,
		Beep = 2,
		Asterisk = 3,
		Exclamation = 4
	}
	#endregion

	public static class AsyncMessageBox
	{
		/// <summary>
		/// All entries go to the logger named "MessageBox", with fields separated by '|'.
		/// </summary>
		private static Logger iLogger = LogManager.GetLogger("MessageBox");

		#region Public Methods

		/// <summary>
		/// Defaults to a beep, unlike Message and MessageAsync, which default to silence.
		/// </summary>
		public static bool Dialog(IWindowManager aWindowManager, string aContent, string aTitle)
		{
			return Dialog(aWindowManager, aContent, aTitle, SoundType.Beep);
		}

		public static bool Dialog(IWindowManager aWindowManager, string aContent, string aTitle, SoundType aSoundType)
		{
			PlaySound(aSoundType);
			bool aResult = false;
			dynamic aFluentSettings = BaseWindow.GetWindowSettings();

			aFluentSettings.Title = aTitle;
			try
			{
				// ShowDialog returns a nullable bool, so both false and null (closed without a
				// choice) leave the result false.
				if (aWindowManager.ShowDialog(new DialogViewModel(aWindowManager, aContent, aTitle), null, aFluentSettings) == true)
				{
					aResult = true;
				}
				iLogger.Trace(string.Format("Dialog|{0}|{1}", aTitle, aContent));
			}
			catch (Exception exx)
			{
				iLogger.Error(string.Format("Dialog|{0}|{1}|{2}", aTitle, aContent, exx.Message));
			}
			// Also false when showing failed, so a caller cannot tell a refusal from an error.
			return aResult;
		}

		public static TimePickerResponse TimePicker(IWindowManager aWindowManager, string aContent, string aTitle, SoundType aSoundType)
		{
			PlaySound(aSoundType);
			TimePickerResponse aResult = new TimePickerResponse();
			// The settings object is dynamic, so Title and Owner are checked only at runtime.
			dynamic aFluentSettings = BaseWindow.GetWindowSettings();

			aFluentSettings.Title = aTitle;
			try
			{
				// The returned object is whatever the view model hands back through the out
				// argument; the new instance above is replaced.
				if (aWindowManager.ShowDialog(new DialogTimePickerViewModel(aWindowManager, aContent,out aResult), null, aFluentSettings) == true)
				{
					// Result is set only when the dialog closes with true; the view model fills in
					// the other fields.
					aResult.Result = true;
				}
				iLogger.Trace(string.Format("TimePicker|{0}|{1}", aTitle, aContent));
			}
			catch (Exception exx)
			{
				iLogger.Error(string.Format("TimePicker|{0}|{1}|{2}", aTitle, aContent, exx.Message));
			}
			return aResult;
		}

		public static void Message(IWindowManager aWindowManager, string aContent, string aTitle)
		{
			Message(aWindowManager, aContent, aTitle, SoundType.Silent);
		}

		public static void Message(IWindowManager aWindowManager, string aContent, string aTitle, SoundType aSoundType)
		{
			PlaySound(aSoundType);
			dynamic aFluentSettings = BaseWindow.GetWindowSettings();

			aFluentSettings.Title = aTitle;
			try
			{
				// ShowDialog blocks until the window is closed, so the trace entry is written
				// after the user dismisses it.
				aWindowManager.ShowDialog(new MessageViewModel(aWindowManager, aContent, aTitle), null, aFluentSettings);
				iLogger.Trace(string.Format("Message|{0}|{1}", aTitle, aContent));
			}
			catch (Exception exx)
			{
				iLogger.Error(string.Format("Message|{0}|{1}|{2}", aTitle, aContent, exx.Message));
			}
		}

		public static void MessageAsync(IWindowManager aWindowManager, string aContent, string aTitle)
		{
			MessageAsync(aWindowManager, aContent, aTitle, SoundType.Silent);
		}

		public static void MessageAsync(IWindowManager aWindowManager, string aContent, string aTitle, SoundType aSoundType)
		{
			PlaySound(aSoundType);
			dynamic aFluentSettings = BaseWindow.GetWindowSettings();

			aFluentSettings.Title = aTitle;
			try
			{
				// ShowWindow returns without waiting, so this call does not block the caller.
				aWindowManager.ShowWindow(new MessageViewModel(aWindowManager, aContent, aTitle), null, aFluentSettings);
				iLogger.Trace(string.Format("Message|{0}|{1}", aTitle, aContent));
			}
			catch (Exception exx)
			{
				iLogger.Error(string.Format("Message|{0}|{1}|{2}", aTitle, aContent, exx.Message));
			}
		}

		public static void MessageAsync(Window aWindow, IWindowManager aWindowManager, string aContent, string aTitle)
		{
			MessageAsync(aWindow, aWindowManager, aContent, aTitle, SoundType.Silent);
		}

		public static void MessageAsync(Window aWindow, IWindowManager aWindowManager, string aContent, string aTitle, SoundType aSoundType)
		{
			PlaySound(aSoundType);
			dynamic aFluentSettings = BaseWindow.GetWindowSettings();
		
			aFluentSettings.Title = aTitle;
			// Ties the window to the given owner window.
			aFluentSettings.Owner = aWindow;
			try
			{
				aWindowManager.ShowWindow(new MessageViewModel(aWindowManager, aContent, aTitle), null, aFluentSettings);
				iLogger.Trace(string.Format("Message|{0}|{1}", aTitle, aContent));
			}
			catch (Exception exx)
			{
				iLogger.Error(string.Format("Message|{0}|{1}|{2}", aTitle, aContent, exx.Message));
			}
		}

		public static void PlaySound(SoundType aSoundType)
		{
			// Values with no case, including Silent, play nothing.
			switch (aSoundType)
			{
				case SoundType.Asterisk:
					SystemSounds.Asterisk.Play();
					break;
				case SoundType.Beep:
					SystemSounds.Beep.Play();
					break;
				case SoundType.Exclamation:
					SystemSounds.Exclamation.Play();
					break;
				case SoundType.Question:
					SystemSounds.Question.Play();
					break;
			}
		}

		#endregion
	}
}
