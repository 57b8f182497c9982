/*
 * Ties each event class to a string key read from its EventTypeAttribute, which dispatchers use to
 * file listeners, and records whether its events are permanent.
 */
using System;

namespace FenleVo.Generic
{	
	[AttributeUsage(AttributeTargets.Class,Inherited =true)]
	public class EventTypeAttribute:Attribute
	{
		private string _eventType = null;
		public EventTypeAttribute(string eventType){	_eventType = eventType;}
		public 	string			eventType	{get{return _eventType;}}
	}

	[EventType("BaseEvents")]
	public abstract class EventDataBase
	{
		private bool _isPermanent;
		public EventDataBase(bool isPermanent){ this._isPermanent = isPermanent;}
		public bool		isPermanent			{get{return _isPermanent;}}

		public static string EventType<TEventData>() where TEventData : EventDataBase
		{
			// Needs a public parameterless constructor; the instance exists only to read the key.
			TEventData eventData 		= (TEventData)Activator.CreateInstance (typeof(TEventData));
			return eventData.eventType;
		}

		public string eventType						
		{
			get
			{
				// The lookup also searches base classes, so a subclass without its own attribute
				// reports its nearest ancestor's key, down to BaseEvents.
				EventTypeAttribute attribute=(EventTypeAttribute)Attribute.GetCustomAttribute (this.GetType(), typeof(EventTypeAttribute));
				return attribute.eventType;
			}
		}
	}
}
