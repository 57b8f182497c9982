/*
 * Runs a finite state machine whose states are enum values, each backed by a state object that the
 * concrete controller builds in _stateChange. A caller invokes stateChange, which destroys the old
 * state object, builds and awakens the new one, then notifies observers through the controller's
 * own EventsDispatcher. The owner must then call update every frame; update holds back the new
 * state's start by one frame and forwards later calls to the state's update. The controller also
 * owns a model built with its parameterless constructor, and destroy releases the dispatcher and
 * the active state.
 */
using System;

namespace FenleVo.Generic
{
	public class BaseFSMModel
	{
		public BaseFSMModel() {}
	}
	/// <summary>
	/// Base for one state: it keeps the controller that built it and the state it replaced. The
	/// controller calls awake when the state is created, start and update from its own update, and
	/// destroy when leaving the state or on teardown.
	/// </summary>
	public abstract class BaseFSMState<TParentControllerModel,TParentController,TParentControllerStatesEnum> 
		where TParentControllerModel 			: BaseFSMModel,new ()
		where TParentController 			: BaseFSMController<TParentControllerModel,TParentController,TParentControllerStatesEnum>
		where TParentControllerStatesEnum 	: struct, IFormattable, IComparable, IConvertible
	{
		public BaseFSMState (TParentController controller,TParentControllerStatesEnum statePrevious)
		{
			_controller 		= controller;
			_statePrevious 		= statePrevious;
		}
		private TParentController 				_controller 		= null;
		private TParentControllerStatesEnum 	_statePrevious;
		public TParentController 				controller 			{ get { return _controller; } }
		public TParentControllerStatesEnum 		statePrevious 		{ get { return _statePrevious; } }
		//state functions start
		public abstract void 	awake();
		public abstract void 	start();
		public abstract void 	update();
		public abstract void 	destroy();
		//state functions end
	}
	/// <summary>
	/// TController names the derived controller itself, so state objects can hold a reference typed
	/// to the concrete controller rather than to this base.
	/// </summary>
	public abstract class BaseFSMController<TModel,TController,TStatesEnum> 
		where TModel				: BaseFSMModel, new()
		where TController 			: BaseFSMController<TModel,TController,TStatesEnum>
		where TStatesEnum 			: struct, IFormattable, IComparable, IConvertible
	{
		/// <summary>
		/// Keeps the enum name as a string, parsed back on each read of stateCurrent; it starts as
		/// the name of the enum's zero value, which becomes statePrevious on the first change.
		/// </summary>
		private string 						_stateCurrent;
		private BaseFSMState<TModel,TController,TStatesEnum> 		_stateClass;
		private EventsDispatcher 			_eventsDispatcher;
		private bool 						_stateStartCalled;
		private int							_frameCount;
		/// <summary>
		/// True until the first stateChange, which lets the initial change pass the awake guard
		/// even though no update has run yet.
		/// </summary>
		private bool						_stateChangeFirstTime;
		private TModel 						_model;
		public BaseFSMController()
		{
			_model 						= new TModel ();
			_stateCurrent 				= ((TStatesEnum)Enum.ToObject (typeof(TStatesEnum), 0)).ToString();
			_stateClass 				= null;
			// Each controller gets its own dispatcher, named after its runtime class, so observers
			// of one controller don't receive another controller's events.
			_eventsDispatcher 			= EventsDispatcher.eventsDispatcherCreate(this.GetType ().Name);
			_stateStartCalled 			= false;
			_frameCount 				= 0;
			_stateChangeFirstTime		= true;
		}
		public 		TStatesEnum 			stateCurrent 			{ get { return (TStatesEnum)Enum.Parse (typeof(TStatesEnum), _stateCurrent, true); } }
		/// <summary>
		/// Returns null when no state is active or the active state isn't a TStateClass.
		/// </summary>
		public 		TStateClass 			stateClass<TStateClass>() 	where TStateClass:BaseFSMState <TModel,TController,TStatesEnum>	{ return _stateClass as TStateClass; }
		public 		TModel 					model 					{ get { return  _model; } }

		//state functions-----------------
		public void stateChange(TStatesEnum state)
		{
			// The generic constraints also admit structs such as int, so the enum requirement is
			// checked here at run time.
			if (typeof(TStatesEnum).IsEnum == false)
			{
				throw new ArgumentException ("Parameter type ["+typeof(TStatesEnum).Name+"] must be an enum.");
			}
			// Blocks changes from inside a state's awake: both the start flag and frame count are
			// reset before awake and stay zero until update runs. Only the very first change is exempt.
			if (_stateStartCalled == false && _frameCount == 0 && !_stateChangeFirstTime) 
			{
				// The same test also rejects a call from outside made after one change but before
				// the next update, because the counters are still zero then.
				throw new Exception ("Sate cannot be changed in awake, states can only change on start and update of state class");
			}

			_stateChangeFirstTime = false;

			// The old state is destroyed before the new one is built, so two state objects are
			// never live at once.
			if (_stateClass != null) 
			{
				_stateClass.destroy ();
				_stateClass 	= null;
			}
	
			string 	statePrevious 			= _stateCurrent;
			_stateCurrent 					= state.ToString();
			// Both names are parsed back to enum values; for example, moving from Idle to Run
			// passes (Run, Idle).
			_stateClass 					= _stateChange (_parseEnum(_stateCurrent),_parseEnum(statePrevious));
			if (_stateClass == null)
			{
				throw new NullReferenceException ("State cannot be null!");
			}
			// Reset before awake, so awake cannot change the state, and start runs on the second
			// update following this change, not the first.
			_stateStartCalled								= false;
			_frameCount										= 0;
			//start front end class
			_stateClass.awake ();
			// Observers learn of the change only after the new state's awake has run.
			_observersNotify(_parseEnum(_stateCurrent),_parseEnum(statePrevious));
		}
		abstract protected BaseFSMState<TModel,TController,TStatesEnum>	_stateChange(TStatesEnum stateCurrent, TStatesEnum statePrevious);
		protected 	static TStatesEnum 									_parseEnum(string value)
		{
			if (value == string.Empty) 
			{
				throw new NullReferenceException("Enum string is null");
			}

			return (TStatesEnum)Enum.Parse (typeof(TStatesEnum), value,true);
		}


		/// <summary>
		/// Trace after a change: the first call raises _frameCount from 0 to 1, the second sets the
		/// flag and calls start, and every later call forwards to the state's update.
		/// </summary>
		public void update()
		{
			//call states start after update has been called (does not call start and update at the same time)
			if (!_stateStartCalled)
			{
				//call start from state class after the first frame has been added
				if (_frameCount > 0) 
				{
					// The flag is set before start runs, so a stateChange made inside start passes
					// the awake guard.
					_stateStartCalled = true; 
					//call start from state class
					_stateClass.start ();
				}
				else
				{
					_frameCount++;
				}
			} 
			else
			{
				if (_stateClass != null) 		_stateClass.update ();
			
			
			}
		}
		//observers-
		public void  							observerAdd(EventsDispatcher.Callback<BaseFSMControllerEventStateChanged<TStatesEnum>> listener)		{	_eventsDispatcher.listenerAdd<BaseFSMControllerEventStateChanged<TStatesEnum>> (listener);	}
		public void 							observersRemove(EventsDispatcher.Callback<BaseFSMControllerEventStateChanged<TStatesEnum>> listener)	{	_eventsDispatcher.listenerRemove<BaseFSMControllerEventStateChanged<TStatesEnum>> (listener);}
		private void  							_observersRemoveAll()																						{	_eventsDispatcher.cleanUp (true);	} 
		private void _observersNotify(TStatesEnum stateCurrent, TStatesEnum statePrevious) 
		{
			_eventsDispatcher.dispatch (new BaseFSMControllerEventStateChanged<TStatesEnum>(stateCurrent,statePrevious));
		}
		/// <summary>
		/// The dispatcher is released before the state's destroy runs, so observers are already
		/// gone by then.
		/// </summary>
		public void destroy()
		{
			EventsDispatcher.eventsDispatcherDestroy (_eventsDispatcher);
			_eventsDispatcher			= null;
			//destroy front end class
			if (_stateClass != null) 
			{
				_stateClass.destroy ();
			}

		}
	}

	/// <summary>
	/// Every closed form of this generic shares this one event type key.
	/// </summary>
	[EventType("FSMControllerEventStateChanged")]
	public class BaseFSMControllerEventStateChanged<TControllerStatesEnum> : EventDataBase where TControllerStatesEnum : struct, IFormattable, IComparable, IConvertible
	{
		public TControllerStatesEnum 		stateCurrent;
		public TControllerStatesEnum 		statePrevious;
		/// <summary>
		/// The dispatcher builds a throwaway instance through Activator to read the key, which
		/// needs this parameterless constructor.
		/// </summary>
		public BaseFSMControllerEventStateChanged():base(true){}
		public BaseFSMControllerEventStateChanged(TControllerStatesEnum stateCurrent, TControllerStatesEnum statePrevious):base(true)
		{
			this.stateCurrent 			= stateCurrent;
			this.statePrevious 			= statePrevious;
		}
	}
}
