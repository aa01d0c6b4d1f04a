using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using System.Web.SessionState;
using System.Threading;

namespace TwoWayWS
{
	/// <summary>
	/// This is the Global.asax.cs file. 
	/// The object tree of the web service
	/// Global - contains the shared state of the service
	/// Service1 - contains the WebMethods
	/// EventObjects - are the arguments to WebMethods
	/// EventUtils - A helper class
	/// </summary>
	public class Global : System.Web.HttpApplication
	{
		/// <summary>
		/// An empty event object.
		/// </summary>
		public static EventObject NonEvent = new EventObject();

		#region -- Following variables are static because we do not intend to create an 
		//object of global for managing them.
        /// <summary>
        /// The lock object (locks the Global class
        /// </summary>
		internal static object LockObj = new object();

        /// <summary>
        /// Flag indicating that the web service is already delivering an event
        /// </summary>
		internal static bool EventBeingDelivered = false;

        /// <summary>
        /// The list of AutoResetEvent(s) that enable blocking IIS threads
        /// </summary>
		internal static List<AutoResetEvent> WaitingListenerList = new List<AutoResetEvent>();

        /// <summary>
        /// Signalled when all the listeners have received their events
        /// </summary>
		internal static AutoResetEvent AllListenersReleased = new AutoResetEvent(false);

        /// <summary>
        /// Buffer for holding events that are sent to the listeners
        /// </summary>
		internal static List<EventObject> EventsList = new List<EventObject>();

        /// <summary>
        /// A dictionary of all the logged in users in the chat program
        /// </summary>
		internal static Dictionary<string, LoginEvent> loggedInUsers = new Dictionary<string, LoginEvent>();

        /// <summary>
        /// At an instance what is the count of users in the chat - all listening for events
        /// </summary>
		internal static int ListenerCount = 0;

        /// <summary>
        /// Timeout for IIS thread blocking
        /// </summary>
		internal static int EventWaitTimeout = 0;

		/// <summary>
		/// A separate object from LockObj, so code holding this lock does not contend with code
		/// holding LockObj.
		/// </summary>
		internal static object LastEventIDLockObj = new object(); 
		#endregion

        /// <summary>
        /// Last known event ID (which was delivered last)
        /// </summary>
		internal static int LastEventID = 0;

        /// <summary>
        /// the new EventID generated monotonically increasing value
        /// </summary>
		internal static int NewEventID = 0;

        /// <summary>
        /// Used by the webservice to track when (after sending out events to
        /// all blocked threads (of listeners - signaled via AutoResetEvent)
        /// the program can reset the EventList buffer to cut short memory requirements.
        /// This tracks how many times that memory flushing occured.
        /// This value is used in the function Service1.Listen(myLastEventID, myLastEventsListResetId)
        /// </summary>
		internal static int EventsListResetId = 0;

		/// <summary>
		/// ScriptTimeout is in seconds, and the cast truncates before the conversion to
		/// milliseconds: 110 s gives 99000 ms, and 95 s gives 85.5, cut to 85, so 85000 ms. Until
		/// this runs, EventWaitTimeout stays 0. Waiting below the full script timeout lets a
		/// blocked listener return before its request is cut off.
		/// </summary>
		protected void Application_Start(Object sender, EventArgs e)
		{
			//A listener waits for 90% of the script timeout (in milliseconds)
			EventWaitTimeout = (int)(HttpContext.Current.Server.ScriptTimeout * 0.9) * 1000;
		}

		protected void Application_End(Object sender, EventArgs e)
		{
		}
	}
}
