using System;
using System.Collections.Generic;

namespace BelraVel
{
	/// <summary>
	/// Holds one instance per type; the device layer registers its services before the first screen
	/// starts, and registering a type again replaces the earlier instance.
	/// </summary>
	public static class ServiceContainer
	{
		static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

		public static void Register(Type type, object service)
		{
			lock (services)
			{
				services[type] = service;
			}
		}

		public static void Register<T>(T service)
		{
			Register(typeof(T), service);
		}

		public static T Resolve<T>()
		{
			lock (services)
			{
				object service;
				return services.TryGetValue(typeof(T), out service) ? (T)service : default(T);
			}
		}
	}
}
