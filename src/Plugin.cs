using System;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Xrm.Sdk;
using System.ServiceModel;

namespace VATCalculationPlugin.Plugins
{
	/// <summary>
	/// Plugin development guide: https://docs.microsoft.com/powerapps/developer/common-data-service/plug-ins
	/// Best practices and guidance: https://docs.microsoft.com/powerapps/developer/common-data-service/best-practices/business-logic/
	/// </summary>
	public class Plugin : IPlugin
	{
		/// <summary>
		/// Bundles the services for one invocation. Execute builds a new one on every call, so the
		/// cached plugin instance carries no per-call state.
		/// </summary>
		protected class LocalPluginContext
		{
			internal IServiceProvider ServiceProvider
			{
				get;
				private set;
			}

			internal IOrganizationService OrganizationService
			{
				get;
				private set;
			}

			internal IPluginExecutionContext PluginExecutionContext
			{
				get;
				private set;
			}

			internal ITracingService TracingService
			{
				get;
				private set;
			}

			/// <summary>
			/// Blocks creating a context without a service provider.
			/// </summary>
			private LocalPluginContext()
			{
			}

			/// <summary>
			/// The organization service is created for the context's UserId, so every Retrieve and
			/// Update made through it runs under that user's rights.
			/// </summary>
			internal LocalPluginContext(IServiceProvider serviceProvider)
			{
				if (serviceProvider == null)
				{
					throw new ArgumentNullException("serviceProvider");
				}

				// Obtain the execution context from the service provider.
				PluginExecutionContext = (IPluginExecutionContext)
					serviceProvider.GetService(typeof(IPluginExecutionContext));

				// Obtain the tracing service from the service provider.
				TracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));

				// Obtain the Organization Service factory service from the service provider
				IOrganizationServiceFactory factory = (IOrganizationServiceFactory)
					serviceProvider.GetService(typeof(IOrganizationServiceFactory));

				// Use the factory to generate the Organization Service.
				OrganizationService = factory.CreateOrganizationService(
					PluginExecutionContext.UserId);
			}

			/// <summary>
			/// Writes a trace message to the trace log.
			/// </summary>
			/// <param name="message">Message name to trace.</param>
			internal void Trace(string message)
			{
				// Blank messages and a missing tracing service are dropped, so Trace never throws
				// for them.
				if (string.IsNullOrWhiteSpace(message) || TracingService == null)
				{
					return;
				}

				if (PluginExecutionContext == null)
				{
					TracingService.Trace(message);
				}
				else
				{
					// Adds the correlation id and initiating user so trace lines from concurrent
					// invocations can be told apart.
					TracingService.Trace(
						"{0}, Correlation Id: {1}, Initiating User: {2}",
						message,
						PluginExecutionContext.CorrelationId,
						PluginExecutionContext.InitiatingUserId);
				}
			}
		}

		/// <summary>
		/// Gets a collection of the events that this plug-in should fire for.
		/// Each tuple is defined as Pipeline Stage, Message Name, Primary Entity name, Action to execute.
		/// </summary>
		protected Collection<Tuple<int, string, string, Action<LocalPluginContext>>> RegisteredEvents
		{
			// Created on first access. Derived constructors add their entries here before any
			// Execute call reads it.
			get
			{
				if (registeredEvents == null)
				{
					registeredEvents = new Collection<Tuple<int, string, string, Action<LocalPluginContext>>>();
				}

				return registeredEvents;
			}
		}
		Collection<Tuple<int, string, string, Action<LocalPluginContext>>> registeredEvents;

		/// <summary>
		/// Gets or sets the name of the child class.
		/// </summary>
		/// <value>The name of the child class.</value>
		protected string ChildClassName
		{
			get;
			private set;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Plugin"/> class.
		/// </summary>
		/// <param name="childClassName">The <see cref="Type"/> of the derived class.</param>
		internal Plugin(Type childClassName)
		{
			// childClassName must not be null. Its full type name appears in the entry and exit
			// trace lines.
			ChildClassName = childClassName.ToString();
		}

		/// <summary>
		/// Executes the plug-in.
		/// </summary>
		/// <param name="serviceProvider">The service provider.</param>
		/// <remarks>
		/// For improved performance, Microsoft Dynamics CRM caches plug-in instances.
		/// The plug-in's Execute method should be written to be stateless as the constructor
		/// is not called for every invocation of the plug-in. Also, multiple system threads
		/// could execute the plug-in at the same time. All per invocation state information
		/// is stored in the context. This means that you should not use global variables in plug-ins.
		/// </remarks>
		public void Execute(IServiceProvider serviceProvider)
		{
			if (serviceProvider == null)
			{
				throw new ArgumentNullException("serviceProvider");
			}

			// Construct the Local plug-in context.
			LocalPluginContext localcontext = new LocalPluginContext(serviceProvider);

			localcontext.Trace(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Entered {0}.Execute()", ChildClassName));

			// The first registration matching stage and message wins. An empty or whitespace
			// entity name matches any primary entity. If nothing matches, Execute only traces
			// entry and exit.
			try
			{
				// Iterate over all of the expected registered events to ensure that the plugin
				// has been invoked by an expected event
				// For any given plug-in event at an instance in time, we would expect at most 1 result to match.
				var entityAction = RegisteredEvents
					.Where(a => a.Item1 == localcontext.PluginExecutionContext.Stage
						&& a.Item2 == localcontext.PluginExecutionContext.MessageName
						&& (string.IsNullOrWhiteSpace(a.Item3) || a.Item3 == localcontext.PluginExecutionContext.PrimaryEntityName))
				.Select(a => a.Item4).FirstOrDefault();

				if (entityAction != null)
				{
					localcontext.Trace(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} is firing for Entity: {1}, Message: {2}",
						ChildClassName, localcontext.PluginExecutionContext.PrimaryEntityName, localcontext.PluginExecutionContext.MessageName));

					entityAction.Invoke(localcontext);
					// now exit - if the derived plug-in has incorrectly registered overlapping event registrations,
					// guard against multiple executions.
					return;
				}
			}
			catch (FaultException<OrganizationServiceFault> e)
			{
				// Only organization service faults are traced here. The bare throw keeps the
				// original stack trace, and other exception types pass through untraced.
				localcontext.Trace(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Exception: {0}", e.ToString()));

				// Handle the exception.
				throw;
			}
			finally
			{
				// Runs on every path, including no match and rethrown faults.
				localcontext.Trace(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Exiting {0}.Execute()", ChildClassName));
			}
		}

		protected string _secureConfig = null;
		protected string _unsecureConfig = null;
		/// <summary>
		/// Holds the step's unsecure and secure configuration strings. This constructor leaves
		/// ChildClassName null, which string.Format renders as empty in trace lines.
		/// </summary>
		public Plugin(string unsecureConfig, string secureConfig)
		{
			_secureConfig = secureConfig;
			_unsecureConfig = unsecureConfig;
		}
	}
}
