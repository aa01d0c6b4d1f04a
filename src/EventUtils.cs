using System;
using System.Linq;
using System.Threading;
using System.Diagnostics;

namespace TwoWayWS
{
	/// <summary>
	/// Helper Utility Class for the Chat Application
	/// Methods relating to the events is contained here
	/// </summary>
	public class EventUtils
	{
		/// <summary>
		/// This function sends an event
		/// </summary>
		/// <param name="eo">The event to be delivered</param>
		public static void SendEventObject(EventObject eo)
		{
			// EventBeingDelivered stays true from here to the second lock block, so Listen and
			// other sends are held off for the whole delivery, including the wait outside the
			// lock.
			lock (Global.LockObj)
			{
				//If some other event is in deliver progress the thread(mostly IIS thread
				//waits here)
				while (Global.EventBeingDelivered)
				{
					Monitor.Wait(Global.LockObj);
				}

				//We are going to start delivering an event
				Global.EventBeingDelivered = true;
				Trace.WriteLine("Event processing commenced");

				//Increment the event counter
				Global.NewEventID ++;

				//First, add the event to our cache
				Global.EventsList.Add(eo);

				//Set the listener count to the number of listeners waiting for this event
				Global.ListenerCount = Global.WaitingListenerList.Count;

				//With no listener waiting there is nobody to wait for
				if (Global.ListenerCount == 0)
					Global.AllListenersReleased.Set();

				//signal all the listeners waiting for the event
				//They will release the thread that connected with the client
				//and send back the contents of the EventsList to the client
				//The end result - the client will get this event
				//Please note that we are not creating any threads here. We are just sending signals
				foreach (AutoResetEvent waitHandle in Global.WaitingListenerList)
				{
					waitHandle.Set();
				}
			}

			//Wait for all the listeners having received the WaitHandle signal to send back the 
			//eventsList to the client.
			Global.AllListenersReleased.WaitOne();

			lock (Global.LockObj)
			{
				Global.LastEventID = Global.NewEventID;

				//If there is no more waiting listeners(meaning every one has
				//received the event(s) and in the EventsList while it was blocked from processing
				//other events), then clear the EventsList. Also, reset the eventID counter
				if (Global.loggedInUsers.Count == Global.WaitingListenerList.Count)
				{
					Global.EventsList.Clear();
					Global.NewEventID = 0;
					// Clients still holding ids of the cleared list send the old reset id and get
					// the new list from its start.
					Global.EventsListResetId ++;

				}
				// Every handle here was set and counted; Listen could not add one during the
				// delivery, so the next event counts only later listeners.
				Global.WaitingListenerList.Clear();
				Global.EventBeingDelivered = false;
				//Notify the next thread to take up an event and do the same.
				Monitor.PulseAll(Global.LockObj);
			}
			Trace.WriteLine("SendEventObject - Released listeners and cleared lists");

		}


		/// <summary>
		/// Helper method to send events to a listener
		/// </summary>
		/// <param name="myLastEventID">The last event the client received</param>
		/// <param name="myLastEventsListResetId">The client resets the application 
		/// after a long idle timeout. This signals such a condition.</param>
		/// <returns></returns>
		internal static EventObject[] PrepareEventsForSending(int myLastEventID, 
				int myLastEventsListResetId)
		{
			if (myLastEventsListResetId == Global.EventsListResetId)
			{
				// A client ahead of the counter under the same reset id gets the whole list.
				if (myLastEventID > Global.NewEventID)
					myLastEventID = 0;
			}
			else
				myLastEventID = 0;	//all event info has to be sent

			// NewEventID rises with each Add and is zeroed only with Clear, so it equals
			// EventsList.Count and the start index is myLastEventID. Example: 5 buffered, client
			// saw 3: eventCount 2, indices 3 and 4 go out as EventIDs 4 and 5.
			int eventCount = Global.NewEventID - myLastEventID;
			//In our eventsList cache, find out the starting index of the events
			//the requesting client is waiting for
			int startingEventIndex = Global.EventsList.Count - eventCount;	

			int j = 0;
			EventObject[] eventsArray = new EventObject[eventCount];
			for (int i = startingEventIndex; i < Global.EventsList.Count; i++)
			{
				eventsArray[j] = Global.EventsList[i];
				// EventID is the 1-based list position; these writes change the cached objects
				// themselves.
				eventsArray[j].EventID = i + 1;
				eventsArray[j].EventsListResetID = Global.EventsListResetId;
				j++;
			}
			return eventsArray;
		}
	}
}
