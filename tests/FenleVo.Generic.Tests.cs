/*
 * Checks the library's public behaviour with xUnit. It covers singleton construction, how an
 * event's type name and permanence are resolved, and the static registry of dispatchers. It also
 * covers listener ordering and removal, cleanUp, the logging switches, and the order of state
 * lifecycle calls. Walker and GaitState form a three-state machine that records every lifecycle
 * call as state.method in the model's calls list, so a test can compare a whole sequence at once.
 * Each dispatcher test creates its own named dispatcher and destroys it at the end, so the static
 * count returns to where it began.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenleVo.Generic;
using Xunit;

// EventsDispatcher keeps a static registry and static log settings, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenleVo.Generic.Tests
{
	public class Single : BaseSingleton<Single>					{ private Single() {} }
	public class PublicSingle : BaseSingleton<PublicSingle>		{ public PublicSingle() {} }

	[EventType("Ping")]
	public class Ping : EventDataBase		{ public int value; public Ping():base(false){} }
	public class PingChild : Ping			{}
	public class Plain : EventDataBase		{ public Plain():base(false){} }
	[EventType("Keep")]
	public class Keep : EventDataBase		{ public Keep():base(true){} }

	public enum Gait { Idle, Walk, Run }
	/// <summary>
	/// calls lives on the model, so it keeps the history across the GaitState objects that the
	/// controller replaces.
	/// </summary>
	public class GaitModel : BaseFSMModel	{ public List<string> calls = new List<string> (); }
	public class Walker : BaseFSMController<GaitModel,Walker,Gait>
	{
		/// <summary>
		/// Every Gait maps to the same class. The base constructor is handed only statePrevious, so
		/// GaitState keeps its own value in _state.
		/// </summary>
		protected override BaseFSMState<GaitModel,Walker,Gait> _stateChange(Gait stateCurrent, Gait statePrevious)	{ return new GaitState (this, stateCurrent, statePrevious); }
	}
	// Idle changes to Walk from update, Walk to Run from start, Run to Idle from update; each awake is refused a change.
	public class GaitState : BaseFSMState<GaitModel,Walker,Gait>
	{
		private Gait _state;
		public GaitState(Walker controller, Gait state, Gait statePrevious):base(controller, statePrevious)	{ _state = state; }
		private void _call(string name)		{ controller.model.calls.Add (_state + "." + name); }
		public override void awake()
		{
			_call ("awake");
			// Assert.Throws fails the test from inside the state if the change is allowed.
			Assert.Throws<Exception> (() => controller.stateChange (Gait.Idle));
		}
		public override void start()		{ _call ("start"); if (_state == Gait.Walk) controller.stateChange (Gait.Run); }
		public override void update()		{ _call ("update"); if (_state != Gait.Walk) controller.stateChange (_state == Gait.Idle ? Gait.Walk : Gait.Idle); }
		public override void destroy()		{ _call ("destroy"); }
	}

	public class FenleVoGenericTests
	{
		[Fact]
		public void singletonIsBuiltOnceThroughItsPrivateConstructor()
		{
			Assert.NotNull (Single.instance);
			Assert.Same (Single.instance, Single.instance);
			// PublicSingle has a public constructor, and the instance getter is expected to refuse
			// it with TypeLoadException rather than build it.
			Assert.Throws<TypeLoadException> (() => PublicSingle.instance);
		}

		[Fact]
		public void eventTypeComesFromTheNearestAttribute()
		{
			Assert.Equal ("Ping", EventDataBase.EventType<Ping> ());
			// PingChild has no attribute of its own and picks up Ping's name from its base class.
			Assert.Equal ("Ping", new PingChild ().eventType);
			// Without any EventType attribute, the name falls back to BaseEvents.
			Assert.Equal ("BaseEvents", EventDataBase.EventType<Plain> ());
			Assert.True (new Keep ().isPermanent);
			Assert.False (new Ping ().isPermanent);
		}

		[Fact]
		public void registryCountsCreatedDispatchersUntilDestroyed()
		{
			EventsDispatcher first 		= EventsDispatcher.eventsDispatcherCreate ("first");
			// count is taken after first exists, so destroying both dispatchers must end one below
			// it.
			int count 					= EventsDispatcher.eventDispatchersCount;
			EventsDispatcher second 	= EventsDispatcher.eventsDispatcherCreate ("second");
			Assert.True (second.id > first.id);
			Assert.Equal (count + 1, EventsDispatcher.eventDispatchersCount);
			EventsDispatcher.eventsDispatcherDestroy (second);
			EventsDispatcher.eventsDispatcherDestroy (first);
			// Destroying null is expected to leave the count alone, and the count - 1 check below
			// confirms it.
			EventsDispatcher.eventsDispatcherDestroy (null);
			Assert.Equal (count - 1, EventsDispatcher.eventDispatchersCount);
			// A dispatcher that is already destroyed cannot be destroyed again; the second call
			// throws.
			Assert.Throws<Exception> (() => EventsDispatcher.eventsDispatcherDestroy (first));
		}

		[Fact]
		public void listenersHearDispatchesInOrderUntilRemoved()
		{
			EventsDispatcher dispatcher 			= EventsDispatcher.eventsDispatcherCreate ("listeners");
			List<string> heard 						= new List<string> ();
			EventsDispatcher.Callback<Ping> first 	= data => heard.Add ("first" + data.value);
			EventsDispatcher.Callback<Ping> second 	= data => heard.Add ("second" + data.value);
			// Removing a callback that was never added throws ArgumentException instead of being
			// ignored.
			Assert.Throws<ArgumentException> (() => dispatcher.listenerRemove (first));
			dispatcher.listenerAdd (first);
			dispatcher.listenerAdd (second);
			Assert.Equal (2, dispatcher.eventListenersCount<Ping> ());
			// PingChild resolves to the same Ping event type, yet a listener typed on the subclass
			// is refused with ArgumentException.
			Assert.Throws<ArgumentException> (() => dispatcher.listenerAdd<PingChild> (data => {}));
			dispatcher.dispatch (new Ping { value = 1 });
			dispatcher.listenerRemove (first);
			dispatcher.dispatch (new Ping { value = 2 });
			// Value 1 reached both listeners in the order they were added. Value 2 reached only
			// second, because first had been removed.
			Assert.Equal (new[] { "first1", "second1", "second2" }, heard);
			dispatcher.listenerRemove (second);
			// Removing the last listener of a type drops the type itself, so eventsCount falls to
			// zero.
			Assert.Equal (0, dispatcher.eventsCount);
			EventsDispatcher.eventsDispatcherDestroy (dispatcher);
		}

		[Fact]
		public void cleanUpKeepsPermanentTypesUnlessAllAreAsked()
		{
			EventsDispatcher dispatcher 	= EventsDispatcher.eventsDispatcherCreate ("cleanUp");
			dispatcher.listenerAdd<Ping> (data => {});
			dispatcher.listenerAdd<Keep> (data => {});
			dispatcher.cleanUp ();
			// Ping is not permanent and goes. Keep passes true to its base and survives the plain
			// cleanUp.
			Assert.Equal (1, dispatcher.eventsCount);
			Assert.Equal (1, dispatcher.eventListenersCount<Keep> ());
			dispatcher.cleanUp (true);
			Assert.Equal (0, dispatcher.eventsCount);
			EventsDispatcher.eventsDispatcherDestroy (dispatcher);
		}

		[Fact]
		public void logWritesAskedLinesOnlyWhenLoggingIsOn()
		{
			List<string> log 				= new List<string> ();
			EventsDispatcher dispatcher 	= EventsDispatcher.eventsDispatcherCreate ("log");
			dispatcher.listenerAdd<Ping> (data => {});
			// This is called before the test installs its own callback, so it must not add to log.
			dispatcher.eventsCountLog ();
			EventsDispatcher.callbackLog 	= log.Add;
			try
			{
				dispatcher.dispatch (new Ping ());
				// With logMessagesLocal and logMessagesAll both off, dispatching writes nothing.
				Assert.Empty (log);
				dispatcher.eventsCountLog ();
				dispatcher.eventsLog ();
				dispatcher.eventListenersLog<Ping> ();
				// The three explicit log calls write even with the switches off. Separator and
				// per-listener lines are filtered out, so only each call's heading is compared.
				Assert.Equal (new[] { "Event Count [1]", "Log events", "Log event" }, log.Where (line => !line.StartsWith ("----") && !line.StartsWith ("Listener[")));
				log.Clear ();
				dispatcher.logMessagesLocal 	= true;
				dispatcher.dispatch (new Ping ());
				Assert.Contains ("Dispatching eventType[Ping]", log);
				dispatcher.logMessagesLocal 	= false;
				EventsDispatcher.logMessagesAll = true;
				EventsDispatcher created 		= EventsDispatcher.eventsDispatcherCreate ("counted");
				// With logMessagesAll on, creating a dispatcher writes its id and the new total as
				// the last log line.
				Assert.Equal ("Created new [EventsDispatcher] of ID [" + created.id + "] total count is [" + EventsDispatcher.eventDispatchersCount + "]", log.Last ());
				EventsDispatcher.eventsDispatcherDestroy (created);
			}
			finally
			{
				// The static switches are reset even on failure, so later tests do not inherit
				// logging.
				EventsDispatcher.logMessagesAll = false;
				EventsDispatcher.callbackLog 	= null;
			}
			EventsDispatcher.eventsDispatcherDestroy (dispatcher);
		}

		[Fact]
		public void stateRunsAwakeThenStartThenUpdate()
		{
			Walker walker = new Walker ();
			walker.stateChange (Gait.Idle);
			walker.update ();
			// After stateChange and one update, only awake has run; start waits for a later
			// update.
			Assert.Equal (new[] { "Idle.awake" }, walker.model.calls);
			walker.update ();
			walker.update ();
			// Idle's update asked for Walk, so after the third update Walk is current and Idle is
			// its previous state.
			Assert.Equal (Gait.Walk, walker.stateCurrent);
			Assert.Equal (Gait.Idle, walker.stateClass<GaitState> ().statePrevious);
			walker.update ();
			walker.update ();
			Assert.Equal (Gait.Run, walker.stateCurrent);
			// Idle is destroyed before Walk wakes. Walk asks for Run from start, so Walk never
			// reaches update, and by the fifth update Run has only woken.
			Assert.Equal (new[] { "Idle.awake", "Idle.start", "Idle.update", "Idle.destroy", "Walk.awake", "Walk.start", "Walk.destroy", "Run.awake" }, walker.model.calls);
		}

		[Fact]
		public void observersHearEachChangeAfterAwakeUntilRemoved()
		{
			Walker walker 			= new Walker ();
			// The observer writes into the same calls list, so its position shows when each change
			// is announced relative to the lifecycle calls.
			EventsDispatcher.Callback<BaseFSMControllerEventStateChanged<Gait>> observer = data => walker.model.calls.Add ("heard " + data.statePrevious + ">" + data.stateCurrent);
			walker.observerAdd (observer);
			walker.stateChange (Gait.Walk);
			walker.update ();
			walker.update ();
			walker.observersRemove (observer);
			walker.update ();
			walker.update ();
			walker.update ();
			Assert.Equal (Gait.Idle, walker.stateCurrent);
			// Each heard entry follows the new state's awake. The Run to Idle change comes after
			// removal, so it is not heard.
			Assert.Equal (new[] { "Walk.awake", "heard Idle>Walk", "Walk.start", "Walk.destroy", "Run.awake", "heard Walk>Run", "Run.start", "Run.update", "Run.destroy", "Idle.awake" }, walker.model.calls);
		}

		[Fact]
		public void destroyEndsTheStateAndTheControllersDispatcher()
		{
			Walker walker 	= new Walker ();
			int count 		= EventsDispatcher.eventDispatchersCount;
			walker.stateChange (Gait.Idle);
			walker.destroy ();
			// count was read after new Walker, so it includes the controller's dispatcher; destroy
			// removes that dispatcher and also ends the current state.
			Assert.Equal (count - 1, EventsDispatcher.eventDispatchersCount);
			Assert.Equal ("Idle.destroy", walker.model.calls.Last ());
		}
	}
}
