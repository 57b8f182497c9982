/*
 * Gives each class that derives from it one lazily built, shared instance, created by reflection
 * through a non-public parameterless constructor.
 */
using System;
using System.Globalization;
namespace FenleVo.Generic
{
	public abstract class BaseSingleton<TSingletonClass> where TSingletonClass : class
	{
		private static volatile TSingletonClass _instance;
		private static object _syncRoot = new Object();

		public static TSingletonClass instance
		{
			get
			{
				// Double-checked locking: the outer test skips the lock once the instance exists,
				// and the inner test stops a thread that waited on the lock from building a second
				// one.
				if (_instance == null)
				{
					lock (_syncRoot)
					{
						var type = typeof(TSingletonClass);
						if (_instance == null)
						{
							try
							{
								_instance 			= (TSingletonClass)type.InvokeMember(type.Name, System.Reflection.BindingFlags.Instance |System.Reflection.BindingFlags.NonPublic |System.Reflection.BindingFlags.CreateInstance, null, null, null, CultureInfo.InvariantCulture);
							}
							catch (MissingMethodException exception)
							{
								// Make sure we have a lovely message for the developer.
								string message = string.Format(CultureInfo.CurrentCulture, "Singleton class [{0}] constructor MUST be private.", type.Name);
								// A class with only a public constructor isn't found by the
								// NonPublic lookup, so that failure is rethrown as a type load
								// error naming the class.
								throw new TypeLoadException(message, exception);
							}

						}
					}
				}

				return _instance;
			}
		}
	}

}
