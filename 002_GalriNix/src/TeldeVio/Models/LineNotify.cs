/*
 * Sends a message to a course target through LineNotifyService and reports only whether sending
 * and converting the response threw.
 */
using System;
using System.Windows;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

using Core;

namespace TeldeVio.Models
{
	public static class LineNotify
	{
		/// <summary>
		/// By default the target is "G1" and notificationDisabled is true.
		/// </summary>
		public static bool CourseNotify(string aMessage,string aTarget = "G1", bool aNotificationDisabled = true)
		{
			bool aResult = false;
			try 
			{
				var aService = new LineNotifyService(new LineNotifyService.RequestJSON()
					{
						version = "1.0",
						courseId = aTarget,
						message = aMessage,
						notificationDisabled = aNotificationDisabled 
					},true);

				var aRespond = aService.Send<LineNotifyService.ResponseJson>();
				var aJson = (JObject)JToken.FromObject(aRespond, ApiService.iJsonSerializer);
				// The response is never inspected, so true only means no exception was thrown.
				aResult = true;
			}
			catch (Exception)
			{
				aResult = false;
			}			
			return aResult;
		}
	}
}
