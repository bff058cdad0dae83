/*
 * Holds one message text in a property backed by a private field, with no checks.
 */
using System.Xml.Serialization;

using NLog;

namespace TeldeVio.Models
{
	public class MessageItemModel
	{
		private string _stringMessage;
		public string StringMessage 
		{
			get
			{
				return this._stringMessage;
			}
			set
			{
				this._stringMessage = value;
			}
		}
	}
}
