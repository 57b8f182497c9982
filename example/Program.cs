/*
 * Runs the library's three parts on the console. First it reads a lazily built singleton. Next it
 * uses a named events dispatcher that delivers one Greeting to a typed listener. Last it drives a
 * traffic-light state machine. The Light controller turns each requested LightStates value into a
 * new state object through _stateChange, and the two states drive each other: green asks for red
 * from update, and red counts a cycle and asks for green from start. Main routes library logging
 * to Console.WriteLine, then steps the light through eight update frames and destroys it.
 */
using System;
using FenleVo.Generic;

namespace FenleVo.Generic.Example
{
	public enum LightStates { Off, Green, Red }
	public class LightModel : BaseFSMModel		{ public int cycles = 0; }
	public class Light : BaseFSMController<LightModel,Light,LightStates>
	{
		protected override BaseFSMState<LightModel,Light,LightStates> _stateChange(LightStates stateCurrent, LightStates statePrevious)
		{
			// Off and Red both fall through to LightRed; only Green gets its own state class.
			if (stateCurrent == LightStates.Green)	{ return new LightGreen (this, statePrevious); }
			return new LightRed (this, statePrevious);
		}
	}
	public class LightGreen : BaseFSMState<LightModel,Light,LightStates>
	{
		public LightGreen(Light controller, LightStates statePrevious):base(controller, statePrevious){}
		public override void awake()	{ Console.WriteLine ("Green awake"); }
		public override void start()	{ Console.WriteLine ("Green start"); }
		public override void update()	{ Console.WriteLine ("Green update"); controller.stateChange (LightStates.Red); }
		public override void destroy()	{ Console.WriteLine ("Green destroy"); }
	}
	public class LightRed : BaseFSMState<LightModel,Light,LightStates>
	{
		public LightRed(Light controller, LightStates statePrevious):base(controller, statePrevious){}
		public override void awake()	{ Console.WriteLine ("Red awake"); }
		/// <summary>
		/// The pre-increment counts before printing, so the first red reports cycle 1. The count
		/// lives on the controller's model, so it survives each new LightRed that replaces the
		/// last.
		/// </summary>
		public override void start()	{ Console.WriteLine ("Red start, cycle " + ++controller.model.cycles); controller.stateChange (LightStates.Green); }
		public override void update()	{}
		public override void destroy()	{ Console.WriteLine ("Red destroy"); }
	}

	[EventType("Greeting")]
	public class Greeting : EventDataBase
	{
		public string text;
		/// <summary>
		/// Passing false leaves Greeting non-permanent, so a plain cleanUp would drop its
		/// listeners.
		/// </summary>
		public Greeting():base(false){}
	}

	public class Settings : BaseSingleton<Settings>
	{
		public string name = "example";
		/// <summary>
		/// The tests expect BaseSingleton to build through a private constructor; a public one
		/// makes instance throw TypeLoadException.
		/// </summary>
		private Settings(){}
	}

	public class Program
	{
		public static void Main()
		{
			EventsDispatcher.callbackLog 	= Console.WriteLine;
			Console.WriteLine ("Singleton [" + Settings.instance.name + "] same every time: " + (Settings.instance == Settings.instance));

			EventsDispatcher dispatcher 	= EventsDispatcher.eventsDispatcherCreate ("Example");
			EventsDispatcher.Callback<Greeting> listener = data => Console.WriteLine ("Heard: " + data.text);
			dispatcher.logMessagesLocal 	= true;
			dispatcher.listenerAdd (listener);
			dispatcher.dispatch (new Greeting { text = "hello" });
			// The listener is removed before eventsCountLog, so the logged count reflects a
			// dispatcher with no Greeting listeners left.
			dispatcher.listenerRemove (listener);
			dispatcher.eventsCountLog ();
			EventsDispatcher.eventsDispatcherDestroy (dispatcher);

			Light light 					= new Light ();
			// The observer receives each change's previous and current LightStates.
			light.observerAdd (data => Console.WriteLine ("Changed " + data.statePrevious + " -> " + data.stateCurrent));
			light.stateChange (LightStates.Green);
			for (int frame = 0; frame < 8; frame++)
			{
				Console.WriteLine ("Frame " + frame);
				light.update ();
			}
			light.destroy ();
		}
	}
}
