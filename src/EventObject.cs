using System;
using System.Web;
using System.Xml.Serialization;

namespace TwoWayWS
{
	/// <summary>
	/// The base EventObject that contains the eventID of an event
	/// This will be used by the client to identify an event
	/// </summary>
	[Serializable]
	public class EventObject
	{
		/// <summary>
		/// Global.NonEvent leaves both fields at their default of 0, so an empty event carries
		/// EventID 0.
		/// </summary>
		public int EventID = 0;
		public int EventsListResetID = 0;
	}

	/// <summary>
	/// The Login Event 
	/// Contains the username
	/// </summary>
	public class LoginEvent:EventObject
	{
		public String UserName;
	}

	/// <summary>
	/// When the client sends a logout request these objects
	/// are created and then send to the listening clients. 
	/// </summary>
	public class LoggedOutEvent:EventObject
	{
		public String UserName;
	}

	/// <summary>
	/// The Message Event Object
	/// Contains the message and the userName of the person sending the message.
	/// </summary>
	public class MessageEvent : EventObject
	{
		/// <summary>
		/// Both strings start empty rather than null, so an unset message still holds strings.
		/// </summary>
		public string From = String.Empty;
		public string Message = String.Empty;
	}
}
