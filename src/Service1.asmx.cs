using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.ComponentModel;
using System.Threading;
using System.Diagnostics;
using System.Xml.Serialization;

namespace TwoWayWS
{
	/// <summary>
	/// Service1 Class (Service1.asmx.cs)
	/// Contains all the WebMethods exposed by the service
	/// </summary>
	[WebService(Namespace = "http://tempuri.org/")]
	[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
	[ToolboxItem(false)]
	public class Service1 : WebService
	{
		/// <summary>
		/// Lets a timed-out listener run SendEventObject on another thread: called directly, it
		/// would wait for every listener to be released, this one included, and never return.
		/// </summary>
		internal delegate void SendDummyEventDelegate(EventObject eo);

		/// <summary>
		/// Blocking web method for all the chat clients
		/// This is the MOST IMPORTANT web method of all
		/// </summary>
		/// <param name="myLastEventID">last event id that the client knows</param>
		/// <param name="myLastEventsListResetId">Whether the eventID has been reset or not</param>
		/// <returns>An array of EventObjects sent from the server to the client.</returns>
		[WebMethod]
		[XmlInclude(typeof(LoginEvent))]
		[XmlInclude(typeof(EventObject))]
		[XmlInclude(typeof(MessageEvent))]
		[XmlInclude(typeof(LoggedOutEvent))]
		public EventObject[] Listen(int myLastEventID, int myLastEventsListResetId)
		{
			//This AutoResetEvent's sole purpose is to block the IIS thread that awoke the Listen function
			//Basically we are blocking IIS thread
			AutoResetEvent autoResetEvent = null;

			//This flag is set if the listening time span is exceeded
			bool bTimedOut = false;
			EventObject[] eventArray;

			//On entry to the Listen function lock a node so that we can access
			//the EventBeingDelivered and the WaitingListeners synchronously
			lock (Global.LockObj)
			{
				//While some other event is being delivered the IIS thread waits here
				//for its chance to deliver an event
				while (Global.EventBeingDelivered)
				{
					// A listener registering during a delivery would be cleared at its end without
					// being signalled or counted.
					Monitor.Wait(Global.LockObj);
				}

				Global.EventBeingDelivered = true;

				//Prepare any events in "EventsList buffer" to be sent.
				eventArray = EventUtils.PrepareEventsForSending(myLastEventID, myLastEventsListResetId);
				// Pending events go out at once without a wait handle, so this call is never
				// counted in ListenerCount.
				if (eventArray.Length > 0)
				{
					Global.EventBeingDelivered = false;

					//if there are any new events in the EventsList cache which are new to
					//the requesting client
					//then do not block IIS thread. Just send these events and return.
					return eventArray;
				}

				//Rather than polling, the listener thread(which is a thread of the IIS thread pool)
				//blocks until it is released when any other client sends an event
				autoResetEvent = new AutoResetEvent(false);
				Global.WaitingListenerList.Add(autoResetEvent);
				Global.EventBeingDelivered = false;
			}

			//The waiting is done outside the lock so that other requests are not held up
			Trace.WriteLine("Listen - Aquired waithandle and blocked IIS thread");
			bTimedOut = !autoResetEvent.WaitOne(Global.EventWaitTimeout, true);
			Trace.WriteLine("Listen - Waithandle released");

			// Just returning would leave the handle in WaitingListenerList; the next sender would
			// count it and wait for a decrement that never comes.
			if (bTimedOut)
			{
				//Send the dummy event also while events are pending, so that our wait handle is counted and released
				{
					EventObject nonExistantEvent = new EventObject();
					lock (Global.LockObj)
					{
						//We need to send a non-existant/invalid event which when reaches the client
						//will return back to it again
						nonExistantEvent.EventID = myLastEventID;
						nonExistantEvent.EventsListResetID = myLastEventsListResetId;
					}
					//Send that non-existant event as an asynchronous call
					SendDummyEventDelegate sendDummyEventDelegate = 
						new SendDummyEventDelegate(EventUtils.SendEventObject);
					// This thread then waits on its own handle, which the dummy delivery sets.
					sendDummyEventDelegate.BeginInvoke(nonExistantEvent, null, null);

					//Wait for the dummy event to wake us.
					autoResetEvent.WaitOne();
				}
			}
			// Copied before the decrement below, because once the count reaches zero the sender
			// may clear EventsList. The sender keeps EventBeingDelivered true meanwhile, so the
			// list does not change while read outside the lock.
			eventArray = EventUtils.PrepareEventsForSending(myLastEventID, myLastEventsListResetId);
			lock (Global.LockObj)
			{
				Global.ListenerCount--;
				Trace.WriteLine("Listen - Listen count is zero - every listener got the message/event");

				//Every listener has received the event, so the sender may go on
				if (Global.ListenerCount == 0)
				{
					Global.AllListenersReleased.Set();
				}
			}

			return eventArray;
		}

		/// <summary>
		/// Registers a user with the chat engine
		/// </summary>
		/// <param name="eventObject">The LoginEvent containing user information</param>
		[WebMethod]
		public void Login(LoginEvent eventObject)
		{
			lock (Global.loggedInUsers)
			{
				// Add throws on a name already present, so a duplicate login faults before any
				// event is sent or buffered.
				Global.loggedInUsers.Add(eventObject.UserName, eventObject);
			}
			EventUtils.SendEventObject(eventObject);
		}

		/// <summary>
		/// Logs out a user by removing him from the list of logged in users
		/// </summary>
		/// <param name="eventObject">The LoggedOutEvent object containing the information about the user
		/// being logged out</param>
		[WebMethod]
		public void LogOut(LoggedOutEvent eventObject)
		{
			lock (Global.loggedInUsers)
			{
				//remove the user entry from the user list
				Global.loggedInUsers.Remove(eventObject.UserName);
			}

			//Also send this event to the listeners of the event so that
			//they may also know that a certain user has gone offline
			EventUtils.SendEventObject(eventObject);
		}

		/// <summary>
		/// Sends a public chat broadcast from a user to the service
		/// The service emits this event to the listening clients
		/// </summary>
		/// <param name="eventObject">The MessageEvent containing information about the message 
		/// and who sent it</param>
		[WebMethod]
		public void SendChatMessage(MessageEvent eventObject)
		{
			EventUtils.SendEventObject(eventObject);
		}

		/// <summary>
		/// Releases listeners by sending the given event.
		/// </summary>
		/// <param name="eo">A dummy event.</param>
		[WebMethod]
		public void ReleaseListeners(EventObject eo)
		{
			EventUtils.SendEventObject(eo);
		}
		
		/// <summary>
		/// Returns an array of users online
		/// </summary>
		/// <returns>An array of LoginEvent objects containing users who are online</returns>
		[WebMethod]
		public LoginEvent[] GetAllUsers()
		{
			LoginEvent[] usersArray = null;
			lock (Global.loggedInUsers)
			{
				// Copied under the lock Login and LogOut take, so the count and the entries match.
				usersArray = new LoginEvent[Global.loggedInUsers.Count];
				System.Collections.IEnumerator itr =
					Global.loggedInUsers.Values.GetEnumerator();
				int i = 0;
				while (itr.MoveNext())
				{
					usersArray[i] = (itr.Current as LoginEvent);
					i++;
				}
			}
			return usersArray;
		}
	}
}
