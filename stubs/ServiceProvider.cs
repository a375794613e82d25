// Stands in for the CRM platform that hosts the plug-in: the service provider it hands to Execute.
using System;
using System.Linq;

namespace VATCalculationPlugin.Stubs
{
	/// <summary>
	/// Hands out the execution context, the organization service factory and the tracing service by type.
	/// </summary>
	public class ServiceProvider : IServiceProvider
	{
		readonly object[] services;

		/// <summary>
		/// Takes the services to hand out.
		/// </summary>
		public ServiceProvider(params object[] services)
		{
			this.services = services;
		}

		/// <summary>
		/// Returns the first service of the asked type, or null.
		/// </summary>
		public object GetService(Type serviceType)
		{
			return services.FirstOrDefault(serviceType.IsInstanceOfType);
		}
	}
}
