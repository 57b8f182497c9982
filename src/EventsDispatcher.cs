/*
 * Keeps a static registry of dispatchers keyed by an increasing id, and within each dispatcher
 * maps event type strings to one combined delegate of listeners. Adding, removing and dispatching
 * each build a throwaway event instance through its parameterless constructor only to read its
 * type key and permanence. All listeners for a key must share one delegate type. Removing the last
 * listener drops the key, and cleanUp drops keys that aren't permanent unless told to drop
 * everything. Logging goes through one static callback, gated by a global switch and a
 * per-dispatcher switch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
namespace FenleVo.Generic
{
	public class EventsDispatcher 
	{				
		public delegate void Callback();
    	public delegate void Callback<TEventData>( TEventData data) where TEventData : EventDataBase;
		private static Action<string> 							_callbackLog 				= null;
		/// <summary>
		/// Only ever incremented, so ids of destroyed dispatchers are not reused.
		/// </summary>
		private static int 										_eventDispatcherIDInc 		= 0;
		private static bool 									_logMessagesAll 			= false;
		/// <summary>
		/// Created by the first eventsDispatcherCreate call.
		/// </summary>
		private static SortedList<int,EventsDispatcher> 		_eventDispatchers 			= null;

		private bool 						_logMessagesLocal 		= false;
		private int 						_id 					= 0;
		private string 						_name 					= string.Empty;
		/// <summary>
		/// Each value is a multicast delegate holding every listener for that key; it is null only
		/// between a key being added and its first listener being combined in.
		/// </summary>
		private SortedList<string, Delegate> 	_events 			= null;
		/// <summary>
		/// Keys that survive cleanUp(false); filled from isPermanent of the event built in
		/// listenerAdd and cleared only by _destroy.
		/// </summary>
		private List<string>				_eventsPemanent 		= null;
		private EventsDispatcher(int id,string name)
		{
			_id 							= id;
			_name 							= "[" + name  + "]EventsDispatcher";
			_events 						= new SortedList<string, Delegate> ();
			_eventsPemanent 				= new List<string> ();
		}
		public 	static Action<string> 			callbackLog 									{ get { return _callbackLog; } 			set { _callbackLog = value; 			} }
		/// <summary>
		/// Static messages need both a callback and the global switch; the per-dispatcher switch
		/// doesn't apply here.
		/// </summary>
		private static void _logStatic(string log){ 			if(_callbackLog != null && _logMessagesAll){	_callbackLog (log);}	}
		public 	static Boolean 					logMessagesAll 									{ get { return _logMessagesAll; } 		set { _logMessagesAll = value; 			} }
		public  static int						eventDispatchersCount							{ get { return _eventDispatchers.Count; } }
		public 	bool 							logMessagesLocal 								{ get { return _logMessagesLocal; } 			set { _logMessagesLocal = value; 			} }
		public 	int 							id 												{ get { return _id; } }
		public 	string 							name 											{ get { return _name; } }
		public 	int								eventsCount										{ get { return _events.Count; }}
		public 	int								eventListenersCount<TEventData>()	where TEventData:EventDataBase
		{
			TEventData eventData 		= (TEventData)Activator.CreateInstance (typeof(TEventData));	
			// Throws for an event type that never got a listener or whose last listener was
			// removed, since removal drops the key.
			if(_events.ContainsKey(eventData.eventType) == false)	{	throw new Exception ("["+typeof(EventsDispatcher).Name+"] of ID ["+this.id+"] does not have eventType ["+typeof(TEventData).Name+"]");	}
			return _events[eventData.eventType].GetInvocationList ().Length;
		}
		//static methods-
		public static EventsDispatcher eventsDispatcherCreate ( string name )
		{
			EventsDispatcher newEventDispatcher 	= new EventsDispatcher (_eventDispatcherIDInc, name);

			if (_eventDispatchers == null)	{	_eventDispatchers = new SortedList<int, EventsDispatcher> ();	}

			// SortedList.Add throws on a duplicate id, which the increment below prevents.
			_eventDispatchers.Add (newEventDispatcher.id, newEventDispatcher);

			_logStatic ("----["+typeof(EventsDispatcher).Name+"]----");
			_logStatic ("Created new ["+typeof(EventsDispatcher).Name+"] of ID ["+newEventDispatcher.id+"] total count is ["+_eventDispatchers.Count+"]");

			_eventDispatcherIDInc++;

			return newEventDispatcher;
		}
		public static void eventsDispatcherDestroy ( EventsDispatcher eventsDispatcher )
		{
			// A null dispatcher is ignored; one not in the registry, such as one already
			// destroyed, throws.
			if (eventsDispatcher == null)	{	return;	}

			if (_eventDispatchers.ContainsKey (eventsDispatcher.id) == false)
			{
				throw new Exception (typeof(EventsDispatcher).Name + " ["+eventsDispatcher.id+"] is unknown");
			}

			_logStatic ("----["+typeof(EventsDispatcher).Name+"]----");
			_logStatic ("Destroying ["+typeof(EventsDispatcher).Name+"] of ID ["+eventsDispatcher.id+"] total count is now ["+(_eventDispatchers.Count - 1)+"]");

			eventsDispatcher._destroy ();
			_eventDispatchers.Remove (eventsDispatcher.id);
		}

		//local methods--------------------
		private void _logLocal(string log,bool forceLog=false)
		{
			if(_callbackLog != null)
			{
				// forceLog lets the log methods print with both switches off, as long as a
				// callback is set.
				if (forceLog == true || _logMessagesAll == true || _logMessagesLocal == true) 
				{
					if (_callbackLog == null)
					{ 
						throw new Exception ("["+typeof(EventsDispatcher).Name+"] of ID ["+this.id+"] Unable to log message as there no log call back as assigned. To Assing a log callback add it to ["+typeof(EventsDispatcher).Name+"."+callbackLog.Method+"");
					}
					_callbackLog (log); 
				}	
			}
		}
		private void _listenerAddErrorCheck (string eventType, Delegate listenerToAdd)
		{
			if (!_events.ContainsKey (eventType)) 
			{
				// The key is first registered with a null value, so the lookup below and the
				// Combine in listenerAdd both find an entry.
				_events.Add (eventType, null);
			}

			Delegate d = _events [eventType];

			// Keys come from the attribute, so two event classes sharing one attribute value but
			// differing in type cannot both listen on one dispatcher.
			if ((d != null) && (d.GetType () != listenerToAdd.GetType()))
			{
				throw new ArgumentException (string.Format ("["+typeof(EventsDispatcher).Name+"] of ID ["+this.id+"] Attempting to add listener with inconsistent signature for event type [{0}]. Current listeners have type [{1}] and listener being added has type [{2}]", eventType, d.GetType ().Name, listenerToAdd.GetType ().Name));
			}
		}
		public void	listenerAdd<TData>( Callback<TData> listenerToAdd) where TData: EventDataBase
		{
			TData eventData = (TData)Activator.CreateInstance (typeof(TData));
			_listenerAddErrorCheck (eventData.eventType, listenerToAdd);

			_logLocal ("----["+typeof(EventsDispatcher).Name+"] of ID ["+_id+"]---");
			_logLocal ("Adding event type ["+eventData.eventType+"] method ["+listenerToAdd.Target+"->"+listenerToAdd.Method+"]");

			// A key becomes permanent when an event added under it reports isPermanent, and stays
			// so until _destroy.
			if (_eventsPemanent.Contains (eventData.eventType) == false && eventData.isPermanent == true) {	_eventsPemanent.Add (eventData.eventType);	}

			// Combine with a null current value returns the listener alone, so the first add needs
			// no special case; adding the same listener twice puts it in the list twice.
			_events [eventData.eventType] = (Callback<TData>)Delegate.Combine( (Callback<TData>)_events [eventData.eventType], listenerToAdd);
		}
		private void  _listenerRemoveErrorCheck ( string eventType, Delegate listenerBeingRemoved) 
		{
			if (_events.ContainsKey (eventType))
			{
				Delegate d = _events [eventType];

				if (d == null)
				{
					throw new ArgumentException (string.Format ("["+typeof(EventsDispatcher).Name+"] of ID ["+this.id+"] Attempting to remove listener with for event type \"{0}\" but current listener is null.", eventType));
				} 
				else if (d.GetType () != listenerBeingRemoved.GetType ()) 
				{
					throw new ArgumentException (string.Format ("["+typeof(EventsDispatcher).Name+"] of ID ["+this.id+"] Attempting to remove listener with inconsistent signature for event type {0}. Current listeners have type {1} and listener being removed has type {2}", eventType, d.GetType ().Name, listenerBeingRemoved.GetType ().Name));
				}
			} 
			else 
			{
				throw new ArgumentException (string.Format ("["+typeof(EventsDispatcher).Name+"] of ID ["+this.id+"] Attempting to remove listener for type \"{0}\" but Messenger doesn't know about this event type.", eventType));
			}
		}
		private void _listenerRemoveCleanUp( string eventType)
		{
			// If there are no listeners left for this event type, remove the event type entry.
			if (_events[eventType] == null) 
			{
				_events.Remove (eventType);
			}
		}
		public void	listenerRemove<TEventData>( Callback<TEventData> listenerToRemove) where TEventData : EventDataBase
		{
			TEventData eventData 		= (TEventData)Activator.CreateInstance (typeof(TEventData));
			_listenerRemoveErrorCheck (eventData.eventType, listenerToRemove);

			if (_events.ContainsKey (eventData.eventType)) 
			{
				_logLocal ("----["+typeof(EventsDispatcher).Name+"] of ID ["+this._id+"]---");
				_logLocal ("Removing event type ["+eventData.eventType+"] method ["+listenerToRemove.Target+"->"+listenerToRemove.Method+"]");
		
				// Delegate.Remove takes out the last matching occurrence and yields null once none
				// remain, which the cleanup below relies on.
				_events [eventData.eventType] 							= (Callback<TEventData>) Delegate.Remove( (Callback<TEventData>)_events [eventData.eventType], listenerToRemove);

				_listenerRemoveCleanUp (eventData.eventType);
			} 
		}

		public void	dispatch<TEventData>( TEventData data) where TEventData : EventDataBase
		{
			TEventData eventData 		= (TEventData)Activator.CreateInstance (typeof(TEventData));

			_logLocal ("----["+typeof(EventsDispatcher).Name+"] of ID ["+this._id+"]---");
			_logLocal ("Dispatching eventType[" + eventData.eventType + "]");

			Delegate del;
			// An event type with no listeners is not an error; dispatch then does nothing.
			if (_events.TryGetValue (eventData.eventType, out del))
			{
				// If the stored delegate has another type, the cast yields null and no listener
				// runs.
				Callback<TEventData > callback 	= del as Callback<TEventData>;
				if (callback != null)
				{
					// Listeners run synchronously, in the order they were added.
					callback (data);
				}
			}
		}
		public void cleanUp(bool removePemanentEvents=false)
		{
			_logLocal ("----["+typeof(EventsDispatcher).Name+"] of ID ["+this._id+"]---");
			_logLocal ("cleaning up events");
			// Keys are collected first because removing from _events while enumerating it would
			// throw.
			List<string> keysToRemove = new List<string> ();

			foreach (var kvp in _events) 
			{
				bool keepKey	= false;
				foreach (string dontRemoveKey in _eventsPemanent) 
				{
					if (kvp.Key == dontRemoveKey)
					{
						keepKey = true;
						break;
					}
				}

				// Example: with permanent list [A] and keys A and B, cleanUp() removes only B,
				// while cleanUp(true) removes both; the permanent list itself stays intact.
				if (keepKey == false || removePemanentEvents == true) 
				{
					keysToRemove.Add (kvp.Key);
				}
			}

			foreach (string removeKey in keysToRemove)
			{
				_events.Remove (removeKey);
			}
		}
		public void eventsCountLog()
		{
			_logLocal ("----["+typeof(EventsDispatcher).Name+"] of ID ["+this._id+"]---",true);
			_logLocal ("Event Count ["+_events.Count+"]",true);
		}

		public void eventsLog()
		{
			_logLocal ("----["+typeof(EventsDispatcher).Name+"] of ID ["+this._id+"]---",true);
			_logLocal ("Log events",true);

			foreach (var kvp in _events) 
			{
				_eventListenersLog (kvp.Key,true);
			}
		}
		public void eventListenersLog <TEventData>() where TEventData : EventDataBase
		{
			TEventData eventData 		= (TEventData)Activator.CreateInstance (typeof(TEventData));
			_eventListenersLog (eventData.eventType, false);
		}
		public void _eventListenersLog (string eventType,bool ommitHeaderLog)
		{
			if (!_events.ContainsKey (eventType)) 
			{
				throw new Exception ("["+typeof(EventsDispatcher).Name+"] of ID ["+this._id+"] does not contain eventType ["+eventType+"]");
			}
			if (ommitHeaderLog == false) 
			{
				_logLocal ("----["+typeof(EventsDispatcher).Name+"] of ID ["+this._id+"]---",true);
				_logLocal("Log event",true);
			}

			Delegate del = _events[eventType];
			// Only the header and the listener lines are forced; these two lines print only when a
			// logging switch is on.
			_logLocal ("EventType["+eventType+"]");
			_logLocal ("Event["+del+"] listeners count ["+ del.GetInvocationList().Length+"]");

			Delegate[] listeners = del.GetInvocationList();
			int alListenersCount = listeners.Length;

			for(int i=0; i < alListenersCount; ++i) 
			{
				Delegate eventHandler = listeners[i];
				_logLocal ("Listener["+eventHandler.Target+"->"+eventHandler.Method+"]",true);
			}
		}
		private void _destroy()
		{
			// cleanUp(true) already removes every key, but the permanent list still needs its own
			// clear.
			cleanUp (true);
			_events.Clear ();
			_eventsPemanent.Clear ();
		}
	}	
}
